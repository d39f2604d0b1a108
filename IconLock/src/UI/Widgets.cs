/*
 * Paints the app's custom controls: labels, header, buttons, switch, tiles, links, tabs, segmented
 * control and toggle rows. Each Widget subclass draws itself into Bounds through the Draw helpers,
 * the Theme.P palette and Fonts. Text, colours and state are read from Func delegates on every
 * paint, so a widget shows current values without being told they changed. Interactive widgets
 * declare Focusable and handle OnClick, and the animated ones report Animating while a transition
 * or spinner is under way. TabsWidget hit-tests against rectangles recorded during its last Paint,
 * so its clicks depend on a prior paint.
 */
using System.Drawing.Drawing2D;
using IconLock.Core;

namespace IconLock.UI;

/// <summary>Measured text block.</summary>
internal sealed class Lbl : Widget
{
    /// <summary>
    /// Evaluated on every Paint and MeasureHeight, so the label follows language or state changes
    /// without being reassigned.
    /// </summary>
    public Func<string> Text = () => "";
    public LabelStyle Style;
    public System.Drawing.StringAlignment Align = System.Drawing.StringAlignment.Near;
    public System.Drawing.StringAlignment VAlign = System.Drawing.StringAlignment.Center;
    public bool Wrap;
    /// <summary>
    /// When set, this overrides the colour derived from Style.
    /// </summary>
    public Func<Color>? ColorFn;

    public Lbl(Func<string> text, LabelStyle style = LabelStyle.Body)
    {
        Text = text;
        Style = style;
    }

    /// <summary>
    /// Resolved from Style on each access. Section and Hint share one size, and any style not
    /// listed falls back to the 13.5 body font.
    /// </summary>
    public Font Font => Style switch
    {
        LabelStyle.Title => Fonts.Semi(15),
        LabelStyle.MonoTag => Fonts.Mono(11),
        LabelStyle.Section or LabelStyle.Hint => Fonts.Mono(10.5f),
        LabelStyle.Small => Fonts.Ui(11.5f),
        LabelStyle.Muted => Fonts.Ui(12.5f),
        LabelStyle.Big => Fonts.Semi(19),
        _ => Fonts.Ui(13.5f),
    };

    public Color Color => ColorFn?.Invoke() ?? Style switch
    {
        LabelStyle.Section or LabelStyle.Hint => Theme.P.Faint,
        LabelStyle.Muted or LabelStyle.MonoTag or LabelStyle.Small => Theme.P.Muted,
        _ => Theme.P.Ink,
    };

    public override void Paint(Graphics g)
    {
        string text = Text();
        // These three styles are drawn uppercase with letter spacing instead of through the normal
        // text path, so Align applies over the full width and VAlign and Wrap are ignored.
        if (Style is LabelStyle.Section or LabelStyle.Hint or LabelStyle.MonoTag)
        {
            // MonoTag uses tighter tracking (0.7) than Section and Hint (1.3).
            float track = Style == LabelStyle.MonoTag ? 0.7f : 1.3f;
            // Centres the single line by hand: with Bounds.Height 24 and a font height of 14, y is
            // Bounds.Y + 5.
            float y = Bounds.Y + (Bounds.Height - Font.Height) / 2f;
            Draw.Spaced(g, text.ToUpperInvariant(), Font, Color, Bounds.X, y, track, Align, Bounds.Width);
        }
        else
        {
            // The last flag is always the inverse of Wrap, so the two flags are never both set.
            Draw.Text(g, text, Font, Color, Bounds, Align, VAlign, Wrap, !Wrap);
        }
    }

    /// <summary>
    /// Measures plain Text() at the given width plus 2 px. It does not apply the uppercase and
    /// tracking used when painting Section, Hint and MonoTag.
    /// </summary>
    public float MeasureHeight(Graphics g, float width)
        => Draw.Measure(g, Text(), Font, width).Height + 2f;
}

/// <summary>Title block with the app mark.</summary>
internal sealed class HeaderWidget : Widget
{
    /// <summary>
    /// Colour used for the mark's halo and for the "lock" word.
    /// </summary>
    public Func<Color> Sig = () => Theme.P.On;
    public Image? Logo;
    public string Version = "";

    public override void Paint(Graphics g)
    {
        RectangleF r = Bounds;
        // A 38×38 mark sits at the left edge, centred vertically in the header.
        RectangleF mark = new(r.X, r.Y + (r.Height - 38f) / 2f, 38f, 38f);
        Draw.Halo(g, mark, 11, Sig(), 14, Theme.P.Dark ? 70 : 40);
        if (Logo != null)
        {
            using GraphicsPath path = Draw.Round(mark, 11);
            // Clipping to the rounded path gives the logo rounded corners. ResetClip follows so
            // the later text is not clipped.
            g.SetClip(path);
            g.DrawImage(Logo, mark);
            g.ResetClip();
        }
        Draw.Stroke(g, mark, 11, Color.White.A(30));

        float tx = mark.Right + 11;
        var wordFont = Fonts.Ui(15.5f, true);
        // The "(icon)" width places "lock" right after it, so the two parts read as one word in
        // two colours.
        float iconW = Draw.Measure(g, "(icon)", wordFont, float.MaxValue).Width;
        // Both word parts sit in a 20 px box ending 1 px above the vertical centre, and the
        // subtitle line starts 1 px below it.
        Draw.Text(g, "(icon)", wordFont, Theme.P.Ink, new RectangleF(tx, r.Y + r.Height / 2 - 19, 200, 20),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, true);
        Draw.Text(g, "lock", wordFont, Sig(), new RectangleF(tx + iconW, r.Y + r.Height / 2 - 19, 200, 20),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, true);
        Draw.Text(g, Strings.T("app.subtitle") + " · v" + Version, Fonts.Mono(11),
            Theme.P.Muted, new RectangleF(tx, r.Y + r.Height / 2 + 1, 260, 16),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, true);
    }
}

/// <summary>Titlebar glyph button (minimise / close).</summary>
internal sealed class IconBtn : Widget
{
    public string Glyph;
    public Action? Click;
    public bool Large;

    public IconBtn(string glyph, Action click, string name)
    {
        Glyph = glyph;
        Click = click;
        AccessibleName = name;
    }

    public override bool Focusable => true;

    public override void Paint(Graphics g)
    {
        // The backdrop shows for keyboard focus as well as mouse hover.
        if (Hover || Focused)
            Draw.Fill(g, Bounds, 9, Theme.P.Hover);
        // Large selects a 14 glyph size instead of 12.
        Draw.Text(g, Glyph, Fonts.Icon(Large ? 14 : 12), Hover ? Theme.P.Ink : Theme.P.Muted, Bounds);
    }

    public override void OnClick(PointF p) => Click?.Invoke();
}

/// <summary>Accent / outline / ghost / danger push button.</summary>
internal sealed class ActionBtn : Widget
{
    public Func<string> Text;
    public string? Glyph;
    public BtnKind Kind;
    public Action? Click;
    public Func<Color> Sig = () => Theme.P.On;
    public Func<bool>? Busy;

    public ActionBtn(Func<string> text, string? glyph, BtnKind kind, Action click)
    {
        Text = text;
        Glyph = glyph;
        Kind = kind;
        Click = click;
    }

    public override bool Focusable => true;

    /// <summary>
    /// Keeps the widget animating while Busy returns true, so the spinner keeps turning.
    /// </summary>
    public override bool Animating => Busy?.Invoke() == true;
    /// <summary>
    /// Clicks are dropped while busy. Enabled is not checked here.
    /// </summary>
    public override void OnClick(PointF p) { if (Busy?.Invoke() != true) Click?.Invoke(); }

    /// <summary>
    /// Spinner angle, advanced once per paint, so the spin speed follows the repaint rate.
    /// </summary>
    private float _spin;

    public override void Paint(Graphics g)
    {
        Palette palette = Theme.P;
        RectangleF r = Bounds;
        // Radius is capped at 14 or half the height: a 36 px button gets 14, and a 24 px button
        // gets 12, which makes a full pill.
        float radius = MathF.Min(14, r.Height / 2f);
        Color sig = Sig();
        Color ink;
        switch (Kind)
        {
            case BtnKind.Primary:
            {
                Draw.Halo(g, r, radius, sig, 12, Hover ? 90 : 60);
                // Diagonal gradient from the signal colour lightened toward white (more in the
                // dark theme) to the signal colour darkened 15% toward black.
                Color grad = Draw.Mix(sig, Color.White, palette.Dark ? 0.18f : 0.1f);
                using GraphicsPath path = Draw.Round(r, radius);
                using var brush = new LinearGradientBrush(new PointF(r.Left, r.Top), new PointF(r.Right, r.Bottom), grad, Draw.Mix(sig, Color.Black, 0.15f));
                g.FillPath(brush, path);
                if (Hover) Draw.Fill(g, r, radius, Color.White.A(22));
                if (Pressed) Draw.Fill(g, r, radius, Color.Black.A(30));
                Draw.Stroke(g, r, radius, Color.White.A(70));
                ink = palette.Dark ? palette.KnobInk : Color.White;
                break;
            }
            case BtnKind.Outline:
            case BtnKind.Danger:
            {
                Draw.Fill(g, r, radius, Hover ? palette.Hover : palette.Tile);
                // Danger uses a fixed danger edge, while Outline's edge is the signal colour with
                // alpha 90, rising to 150 on hover.
                Color edge = Kind == BtnKind.Danger ? palette.Danger.A(120) : sig.A(Hover ? 150 : 90);
                Draw.Stroke(g, r, radius, edge);
                if (Pressed) Draw.Fill(g, r, radius, palette.Hover);
                ink = Kind == BtnKind.Danger ? palette.Danger : palette.Ink;
                break;
            }
            // Any kind other than Primary, Outline or Danger paints as ghost.
            default: // ghost
                if (Hover || Pressed) Draw.Fill(g, r, radius, palette.Hover);
                ink = Hover ? palette.Ink : palette.Muted;
                break;
        }
        // The focus ring is drawn 3 px outside the button with a matching radius.
        if (Focused)
            Draw.Stroke(g, RectangleF.Inflate(r, 3, 3), radius + 3, sig, 1.5f);
        // The disabled veil comes after the focus ring, so it also dims the ring where they
        // overlap.
        if (!Enabled)
            Draw.Fill(g, r, radius, palette.Bg.A(140));

        string text = Text();
        var font = Kind == BtnKind.Ghost ? Fonts.Ui(12.5f) : Fonts.Semi(13.5f);
        // Empty text skips measuring and counts as zero width.
        float tw = text.Length == 0 ? 0 : Draw.Measure(g, text, font, float.MaxValue).Width;
        // Gap is 0 without a glyph, 16 for a glyph alone and 22 for a glyph plus text. Glyph and
        // text are centred as one block: width 200, tw 80 and gap 22 give lx = X + 49.
        float gap = Glyph is null ? 0 : text.Length == 0 ? 16 : 22;
        float lx = r.X + (r.Width - tw - gap) / 2f;
        if (Glyph is { } glyph)
        {
            var glyphRect = new RectangleF(lx, r.Y, 16, r.Height);
            if (Busy?.Invoke() == true)
            {
                // While busy, the glyph is replaced by a 270° arc that turns 9° per paint.
                _spin = (_spin + 9) % 360;
                var c = new PointF(glyphRect.X + 8, r.Y + r.Height / 2f);
                using var pen = new Pen(ink, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawArc(pen, c.X - 6, c.Y - 6, 12, 12, _spin, 270);
            }
            else
                Draw.Text(g, glyph, Fonts.Icon(14), ink, glyphRect);
        }
        // The text box is 4 px wider than the measured width and starts after the gap, with no
        // ellipsis.
        if (text.Length > 0)
            Draw.Text(g, text, font, ink, new RectangleF(lx + gap, r.Y, tw + 4, r.Height),
                System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, false);
    }
}

/// <summary>On/off switch with a spring knob.</summary>
internal sealed class SwitchWidget : Widget
{
    public Func<bool> Checked = () => false;
    public Func<bool> Busy = () => false;
    public Func<Color> Sig = () => Theme.P.On;
    public Func<Color> SigDeep = () => Theme.P.OnDeep;
    public Action? Toggle;

    public override bool Focusable => true;
    public override void OnClick(PointF p) => Toggle?.Invoke();

    /// <summary>
    /// -1 means not painted yet. The first paint snaps to the target without animating.
    /// </summary>
    private float _pos = -1;
    private float _from, _to;
    private long _start;
    private float _spin;

    /// <summary>
    /// Keeps animating for 650 ms after a target change, longer than the 500 ms tween, and for as
    /// long as Busy is true.
    /// </summary>
    public override bool Animating => Environment.TickCount64 - _start < 650 || Busy();

    public override void Paint(Graphics g)
    {
        Palette palette = Theme.P;
        RectangleF r = Bounds;
        // Busy parks the knob in the middle (0.5), between off (0) and on (1).
        float target = Busy() ? 0.5f : Checked() ? 1 : 0;
        if (_pos < 0)
            _pos = _from = _to = target;
        // A new target restarts the tween from the current position, so a reversal mid-flight
        // stays continuous.
        if (MathF.Abs(target - _to) > 0.001f)
        {
            _from = _pos;
            _to = target;
            _start = Environment.TickCount64;
        }
        // Tween progress over 500 ms, clamped to 0..1 before easing: at 250 ms the easing gets
        // 0.5.
        float elapsed = (Environment.TickCount64 - _start) / 500f;
        _pos = _from + (_to - _from) * Anim.BackOut(Math.Clamp(elapsed, 0, 1));

        float r2 = r.Height / 2f;
        Draw.Fill(g, r, r2, palette.Well);
        using (GraphicsPath path = Draw.Round(r, r2))
        using (var inner = new LinearGradientBrush(new PointF(0f, r.Top), new PointF(0f, r.Top + 14), Color.Black.A(palette.Dark ? 110 : 26), Color.FromArgb(0)))
        {
            g.SetClip(path);
            g.FillRectangle(inner, r.X, r.Y, r.Width, 14);
            g.ResetClip();
        }
        Draw.Stroke(g, r, r2, palette.Dark ? Color.White.A(20) : Color.Black.A(22));

        if (Focused)
            Draw.Stroke(g, RectangleF.Inflate(r, 3, 3), r2 + 3, Sig(), 2);

        var labelFont = Fonts.Mono(12);
        string offLabel = Strings.T("switch.off"), onLabel = Strings.T("switch.on");
        float labelY = r.Y + (r.Height - labelFont.Height) / 2f;
        // Labels follow the target, not the knob's current position. OFF (left side) shows when
        // the knob heads right, ON (right side) when it heads left, and both show while busy.
        if (_to > 0.25f)
            Draw.Spaced(g, offLabel, labelFont, palette.Faint, r.X + 26, labelY, 2, System.Drawing.StringAlignment.Near);
        if (_to < 0.75f)
        {
            float w = Draw.SpacedWidth(g, onLabel, labelFont, 2);
            Draw.Spaced(g, onLabel, labelFont, palette.Faint, r.Right - 26 - w, labelY, 2, System.Drawing.StringAlignment.Near);
        }

        const float pad = 7;
        // The knob is half the inner width, and _pos slides it by that amount: width 120 and pad 7
        // give kw = 53, so at _pos 1 the knob starts at X + 60.
        float kw = (r.Width - pad * 2) / 2f;
        float kh = r.Height - pad * 2;
        var knob = new RectangleF(r.X + pad + _pos * kw, r.Y + pad, kw, kh);
        Color sig = Sig();
        Draw.Halo(g, knob, kh / 2, sig, 26, palette.Dark ? 120 : 70);
        using (GraphicsPath path = Draw.Round(knob, kh / 2))
        using (var kb = new LinearGradientBrush(new PointF(knob.Left, knob.Top), new PointF(knob.Right, knob.Bottom), Draw.Mix(sig, Color.White, 0.18f), SigDeep()))
            g.FillPath(kb, path);
        Draw.Stroke(g, RectangleF.Inflate(knob, -0.5f, -0.5f), kh / 2, Color.White.A(76));
        if (Hover) Draw.Fill(g, knob, kh / 2, Color.White.A(16));

        Color symbol = palette.Dark ? palette.KnobInk : Color.White;
        // While busy, the knob shows a 280° arc turning 8° per paint. Otherwise Checked picks
        // between two icon-font glyphs.
        if (Busy())
        {
            _spin = (_spin + 8) % 360;
            var c = new PointF(knob.X + knob.Width / 2, knob.Y + knob.Height / 2);
            using var pen = new Pen(symbol, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(pen, c.X - 12, c.Y - 12, 24, 24, _spin, 280);
        }
        else
            Draw.Text(g, Checked() ? "\uE72E" : "\uE785", Fonts.Icon(24), symbol, knob);
    }
}

/// <summary>Compact stat tile — value over label.</summary>
internal sealed class TileWidget : Widget
{
    public Func<string> Value;
    public Func<string> Label;

    public TileWidget(Func<string> value, Func<string> label)
    {
        Value = value;
        Label = label;
    }

    public override void Paint(Graphics g)
    {
        Palette palette = Theme.P;
        // A rounded panel with radius 12 holds the value in a bold 20 font at the top and the
        // label 35 px below the top edge.
        Draw.Fill(g, Bounds, 12, palette.Tile);
        Draw.Stroke(g, Bounds, 12, palette.PanelLine);
        Draw.Text(g, Value(), Fonts.Ui(20, true), palette.Ink, new RectangleF(Bounds.X + 11, Bounds.Y + 8, Bounds.Width - 16, 26),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, true);
        Draw.Text(g, Label(), Fonts.Semi(11.5f), palette.Muted, new RectangleF(Bounds.X + 11, Bounds.Y + 35, Bounds.Width - 16, 16),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, true);
    }
}

/// <summary>Small text link.</summary>
internal sealed class LinkWidget : Widget
{
    public Func<string> Text;
    public Action Click;
    public Func<Color> Sig = () => Theme.P.On;
    public bool Accent;

    public LinkWidget(Func<string> text, Action click)
    {
        Text = text;
        Click = click;
    }

    public override bool Focusable => true;

    public override void OnClick(PointF p) => Click();

    public override void Paint(Graphics g)
    {
        if (Hover || Focused)
            Draw.Fill(g, Bounds, 8, Theme.P.Hover);
        // An accent link keeps the signal colour regardless of hover. A plain link brightens from
        // Muted to Ink on hover.
        Color c = Accent ? Sig() : (Hover ? Theme.P.Ink : Theme.P.Muted);
        // Text is inset 8 px on each side inside the hover backdrop.
        Draw.Text(g, Text(), Fonts.Semi(12), c, RectangleF.Inflate(Bounds, -8, 0),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Center, false, true);
    }
}

/// <summary>Section strip of tab buttons.</summary>
internal sealed class TabsWidget : Widget, IHitWidget
{
    public string[] Keys = [];
    public int Selected;
    public Action<int>? Changed;
    public Func<Color> Sig = () => Theme.P.On;

    public override Cursor? Cursor => Cursors.Hand;

    /// <summary>
    /// Rebuilt on every Paint. Mouse moves and clicks test against the last painted layout, so
    /// before the first paint nothing hits.
    /// </summary>
    private readonly List<RectangleF> _rects = [];
    private int _hoverIdx = -1;

    public override void OnMouseMove(PointF p)
    {
        // FindIndex gives -1 outside every tab, and a repaint is requested only when the hovered
        // index actually changes.
        int idx = _rects.FindIndex(r => r.Contains(p));
        if (idx != _hoverIdx)
        {
            _hoverIdx = idx;
            Invalidate();
        }
    }

    public override void OnClick(PointF p)
    {
        int idx = _rects.FindIndex(r => r.Contains(p));
        // Clicking the tab that is already selected does nothing, so Changed fires only on a real
        // change.
        if (idx >= 0 && idx != Selected)
        {
            Selected = idx;
            Changed?.Invoke(idx);
            Invalidate();
        }
    }

    public override void Paint(Graphics g)
    {
        _rects.Clear();
        Font tabFont = Fonts.Mono(11.5f, true);
        float x = Bounds.X;
        for (int i = 0; i < Keys.Length; i++)
        {
            string label = Strings.T(Keys[i]);
            // Tab width is the spaced label width plus 24, which is 12 px padding on each side.
            // Tabs are 4 px apart.
            float w = Draw.SpacedWidth(g, label, tabFont, 1.6f) + 24;
            var r = new RectangleF(x, Bounds.Y, w, Bounds.Height);
            _rects.Add(r);
            bool sel = i == Selected;
            // Only unselected tabs get a hover fill. Requiring Hover keeps a stale _hoverIdx from
            // drawing once the pointer has left.
            if (!sel && Hover && i == _hoverIdx)
                Draw.Fill(g, RectangleF.Inflate(r, 0, -4), 9, Theme.P.Hover);
            Draw.Spaced(g, label, tabFont, sel ? Theme.P.Ink : Theme.P.Muted,
                r.X + 12, r.Y + (r.Height - tabFont.Height) / 2f - 1, 1.6f, System.Drawing.StringAlignment.Near);
            if (sel)
            {
                // The underline spans the label, inset 12 px on each side, and sits 3 px above the
                // bottom.
                var bar = new RectangleF(r.X + 12, r.Bottom - 3, w - 24, 2.5f);
                Draw.Halo(g, bar, 1.5f, Sig(), 6, 90);
                Draw.Fill(g, bar, 1.5f, Sig());
            }
            x += w + 4;
        }
    }
}

/// <summary>Two/three-way segmented control.</summary>
internal sealed class Segmented : Widget, IHitWidget
{
    public Func<string[]> Options = () => [];
    public Func<int> Selected = () => 0;
    public Func<Color> Sig = () => Theme.P.On;
    public Action<int>? Changed;

    public override Cursor? Cursor => Cursors.Hand;

    private int _hoverIdx = -1;

    /// <summary>
    /// The width minus a 4 px inset on each side is split equally: width 208 with two options gives
    /// 100 px cells, the second at X + 104.
    /// </summary>
    private RectangleF Cell(int i, int n)
    {
        float w = (Bounds.Width - 8) / n;
        return new RectangleF(Bounds.X + 4 + i * w, Bounds.Y + 4, w, Bounds.Height - 8);
    }

    public override void OnMouseMove(PointF p)
    {
        int n = Options().Length;
        int idx = -1;
        // If cells overlap, the last matching index wins. With no options nothing matches and the
        // index stays -1.
        for (int i = 0; i < n; i++) if (Cell(i, n).Contains(p)) idx = i;
        if (idx != _hoverIdx)
        {
            _hoverIdx = idx;
            Invalidate();
        }
    }

    /// <summary>
    /// Selected is not changed here, because it is read from the delegate, so the Changed handler
    /// must update the backing state. Changed also fires for the cell that is already selected.
    /// </summary>
    public override void OnClick(PointF p)
    {
        string[] options = Options();
        for (int i = 0; i < options.Length; i++)
            if (Cell(i, options.Length).Contains(p))
            {
                Changed?.Invoke(i);
                Invalidate();
            }
    }

    public override void Paint(Graphics g)
    {
        Palette palette = Theme.P;
        float r = Bounds.Height / 2f;
        Draw.Fill(g, Bounds, r, palette.Well);
        Draw.Stroke(g, Bounds, r, palette.PanelLine);
        string[] options = Options();
        // A selected index outside the option range leaves every cell unhighlighted.
        int sel = Selected();
        for (int i = 0; i < options.Length; i++)
        {
            RectangleF c = Cell(i, options.Length);
            if (i == sel)
            {
                Color sig = Sig();
                Draw.Halo(g, c, c.Height / 2, sig, 8, 60);
                using GraphicsPath path = Draw.Round(c, c.Height / 2);
                using var brush = new LinearGradientBrush(new PointF(c.Left, c.Top), new PointF(c.Right, c.Bottom), Draw.Mix(sig, Color.White, 0.15f), Draw.Mix(sig, Color.Black, 0.2f));
                g.FillPath(brush, path);
            }
            else if (Hover && i == _hoverIdx)
                Draw.Fill(g, c, c.Height / 2, palette.Hover);
            Color ink = i == sel ? (palette.Dark ? palette.KnobInk : Color.White) : palette.Muted;
            Draw.Text(g, options[i], Fonts.Semi(12.5f), ink, c);
        }
    }
}

/// <summary>Titled toggle row.</summary>
internal sealed class ToggleRow : Widget
{
    public Func<string> Title;
    public Func<string> Desc;
    public Func<bool> Value;
    public Action<bool> Set;
    public Func<Color> Sig = () => Theme.P.On;
    private float _anim = -1;
    private long _ticks;

    public ToggleRow(Func<string> title, Func<string> desc, Func<bool> value, Action<bool> set)
    {
        Title = title;
        Desc = desc;
        Value = value;
        Set = set;
    }

    public override bool Focusable => true;
    /// <summary>
    /// Animating until _anim is within 0.003 of the current value. Before the first paint (_anim is
    /// -1) it reports false.
    /// </summary>
    public override bool Animating => _anim >= 0 && Math.Abs(_anim - (Value() ? 1 : 0)) > 0.003f;
    public override void OnClick(PointF p)
    {
        // Writes the negation of the current value through Set, then calls Kick on the owner if
        // there is one.
        Set(!Value());
        Owner?.Kick();
    }

    /// <summary>
    /// Title height cached by Measure and read by Paint. It stays 20 until Measure runs, so Measure
    /// must run at the current width for a wrapped title to fit.
    /// </summary>
    private float _titleH = 20;

    /// <summary>
    /// 62 px on the right are reserved for the switch track. The title is never given less than 20
    /// px.
    /// </summary>
    private float TitleHeight(Graphics g, float width)
        => MathF.Max(20, Draw.Measure(g, Title(), Fonts.Semi(13.5f), width - 62).Height + 1);

    public float Measure(Graphics g, float width)
    {
        _titleH = TitleHeight(g, width);
        // Row height is 6 top + title + wrapped description + 10 bottom.
        return 6 + _titleH + Draw.Measure(g, Desc(), Fonts.Ui(12), width - 62).Height + 10;
    }

    public override void Paint(Graphics g)
    {
        Palette palette = Theme.P;
        if (Hover || Focused)
            Draw.Fill(g, RectangleF.Inflate(Bounds, 6, 0), 12, palette.Hover);
        Draw.Text(g, Title(), Fonts.Semi(13.5f), palette.Ink,
            new RectangleF(Bounds.X, Bounds.Y + 4, Bounds.Width - 62, _titleH + 2),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Near, true, false);
        Draw.Text(g, Desc(), Fonts.Ui(12), palette.Muted,
            new RectangleF(Bounds.X, Bounds.Y + 6 + _titleH, Bounds.Width - 62, Bounds.Height - 6 - _titleH),
            System.Drawing.StringAlignment.Near, System.Drawing.StringAlignment.Near, true, false);

        // The first paint snaps _anim to the value, and later paints ease it with Anim.Approach,
        // which keeps its timing in _ticks.
        float target = Value() ? 1 : 0;
        if (_anim < 0)
            _anim = target;
        Anim.Approach(ref _anim, target, ref _ticks, 14f);
        var track = new RectangleF(Bounds.Right - 48, Bounds.Y + 6, 46, 24);
        Color sig = Sig();
        // The track blends from the well colour toward the opaque signal colour, reaching at most
        // 85% when fully on.
        Draw.Fill(g, track, 12, Draw.Mix(palette.Well, sig.A(255), _anim * 0.85f));
        Draw.Stroke(g, track, 12, _anim > 0.5f ? Color.White.A(50) : (palette.Dark ? Color.White.A(26) : Color.Black.A(30)));
        // The knob travels 22 px: a 3 px inset plus 22 plus the 18 px knob ends at 43, leaving 3
        // px inside the 46 px track.
        var knob = new RectangleF(track.X + 3 + _anim * 22, track.Y + 3, 18, 18);
        if (_anim > 0.5f)
            Draw.Halo(g, track, 12, sig, 8, 50);
        // Past halfway the knob is white. Below halfway it is grey in the dark theme, and white
        // with a faint outline in the light theme.
        Draw.Fill(g, knob, 9, _anim > 0.5f ? Color.White : (palette.Dark ? Color.FromArgb(200, 205, 218) : Color.White));
        if (!palette.Dark && _anim <= 0.5f)
            Draw.Stroke(g, knob, 9, Color.Black.A(40));
    }
}
