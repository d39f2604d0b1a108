namespace IconLock.UI;

internal enum LabelStyle { Body, Title, Big, Muted, Small, Section, Hint, MonoTag }

internal enum BtnKind { Primary, Outline, Ghost, Danger }

/// <summary>A widget that follows the pointer inside its own bounds (tabs, segments, row actions).</summary>
internal interface IHitWidget
{
    void OnMouseMove(PointF p);
}

/// <summary>Something the canvas draws and routes input to, in logical units.</summary>
internal abstract class Widget
{
    public RectangleF Bounds;
    public bool Visible = true;
    public bool Enabled = true;
    public bool Hover, Pressed, Focused;
    public string? AccessibleName;
    public Canvas? Owner;

    public virtual bool Focusable => false;
    /// <summary>True while the widget wants animation frames.</summary>
    public virtual bool Animating => false;
    public virtual Cursor? Cursor => Focusable ? Cursors.Hand : null;

    public virtual void OnClick(PointF p) { }
    public virtual void OnMouseMove(PointF p) { }
    public abstract void Paint(Graphics g);
    public void Invalidate() => Owner?.Invalidate();
}

/// <summary>
/// The one double-buffered control of a window. Widgets are laid out and painted in logical units;
/// S scales them to the window's DPI.
/// </summary>
internal sealed class Canvas : Control
{
    private readonly List<Widget> _widgets = new();
    private readonly System.Windows.Forms.Timer _frames = new() { Interval = 16 };
    private Widget? _hover, _pressed, _focused;

    /// <summary>Lays the widgets out for a logical width and height.</summary>
    public Action<float, float>? LayoutWidgets;
    public Func<Color>? SignalColor;

    public Canvas()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        _frames.Tick += (_, _) => Invalidate();
    }

#if MONO
    public float S => 1f;
#else
    public float S => DeviceDpi / 96f;
#endif

    public T Add<T>(T w) where T : Widget
    {
        w.Owner = this;
        _widgets.Add(w);
        return w;
    }

    public void Relayout()
    {
        LayoutWidgets?.Invoke(ClientSize.Width / S, ClientSize.Height / S);
        Invalidate();
    }

    /// <summary>Starts animation frames; they stop once no widget animates.</summary>
    public void Kick()
    {
        if (!_frames.Enabled) _frames.Start();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (ClientSize.Width > 0 && ClientSize.Height > 0) Relayout();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var p = Theme.P;
        using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle.IsEmpty ? new Rectangle(0, 0, 1, 1) : ClientRectangle,
                   p.BgTop, p.Bg, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            g.FillRectangle(bg, ClientRectangle);
        Draw.Setup(g);
        // A faint wash of the signal colour at the top ties the window to the lock state.
        if (SignalColor != null)
            Draw.Glow(g, new RectangleF(-ClientSize.Width * 0.2f, -ClientSize.Height * 0.6f, ClientSize.Width * 0.9f, ClientSize.Height), SignalColor(), p.Dark ? 26 : 16);
        g.ScaleTransform(S, S);
        bool animating = false;
        foreach (var w in _widgets.Where(w => w.Visible))
        {
            w.Paint(g);
            animating |= w.Animating;
        }
        if (animating) _frames.Start(); else _frames.Stop();
    }

    private Widget? HitTest(PointF p)
        => _widgets.LastOrDefault(w => w.Visible && w.Enabled && w.Bounds.Contains(p) && (w.Focusable || w is IHitWidget));

    private PointF Logical(Point pt) => new(pt.X / S, pt.Y / S);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = Logical(e.Location);
        var hit = HitTest(p);
        if (!ReferenceEquals(hit, _hover))
        {
            if (_hover != null) _hover.Hover = false;
            _hover = hit;
            if (hit != null) hit.Hover = true;
            Cursor = hit?.Cursor ?? Cursors.Default;
            Invalidate();
        }
        if (hit is IHitWidget hw) hw.OnMouseMove(p);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover == null) return;
        _hover.Hover = false;
        _hover = null;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _pressed = HitTest(Logical(e.Location));
        if (_pressed != null) { _pressed.Pressed = true; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var pressed = _pressed;
        _pressed = null;
        if (pressed == null) return;
        pressed.Pressed = false;
        var p = Logical(e.Location);
        if (pressed.Visible && pressed.Bounds.Contains(p)) pressed.OnClick(p);
        Kick();
    }

    // ----- keyboard: Tab moves the focus, Enter or Space clicks it ------------------

    protected override bool IsInputKey(Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Tab or Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Tab)
        {
            var order = _widgets.Where(w => w.Visible && w.Enabled && w.Focusable).ToList();
            if (order.Count == 0) return;
            int i = _focused == null ? -1 : order.IndexOf(_focused);
            int next = e.Shift ? (i <= 0 ? order.Count - 1 : i - 1) : (i + 1) % order.Count;
            if (_focused != null) _focused.Focused = false;
            _focused = order[next];
            _focused.Focused = true;
            AccessibleName = _focused.AccessibleName;
            Invalidate();
            e.Handled = true;
        }
        else if (e.KeyCode is Keys.Enter or Keys.Space && _focused is { Visible: true, Enabled: true } f)
        {
            f.OnClick(new PointF(f.Bounds.X + f.Bounds.Width / 2, f.Bounds.Y + f.Bounds.Height / 2));
            Kick();
            e.Handled = true;
        }
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        if (_focused == null) return;
        _focused.Focused = false;
        _focused = null;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _frames.Dispose();
        base.Dispose(disposing);
    }
}
