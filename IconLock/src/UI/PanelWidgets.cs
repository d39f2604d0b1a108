using IconLock.Core;

namespace IconLock.UI;

/// <summary>Map of the monitors with the live icons and the saved places, then the status line and tag.</summary>
internal sealed class ScreenWidget : Widget
{
    public Func<IReadOnlyList<MonitorInfo>> Monitors = () => [];
    public Func<DesktopSnapshot?> Snapshot = () => null;
    public Func<DesktopLayout?> Layout = () => null;
    public Func<string> Status = () => "";
    public Func<string> Tag = () => "";
    public Func<Color> Sig = () => Theme.P.On;
    public Func<bool> Busy = () => false;
    public float MapHeight = 128;

    /// <summary>Half an icon cell at the default spacing: icon positions are cell corners, dots mark the centres.</summary>
    private const int HalfCell = 37;

    private float _scan;

    public override bool Animating => Busy();

    public override void Paint(Graphics g)
    {
        Palette palette = Theme.P;
        RectangleF r = Bounds;
        Color sig = Sig();
        Draw.Fill(g, r, 16, palette.Tile);
        Draw.Stroke(g, r, 16, palette.PanelLine);

        var map = new RectangleF(r.X + 14, r.Y + 14, r.Width - 28, MapHeight);
        Draw.Fill(g, map, 10, palette.Well);
        var monitors = Monitors();
        if (monitors.Count > 0)
        {
            // The virtual desktop is fitted into the map, centred, keeping its proportions.
            int left = monitors.Min(m => m.Bounds.Left), top = monitors.Min(m => m.Bounds.Top);
            int right = monitors.Max(m => m.Bounds.Right), bottom = monitors.Max(m => m.Bounds.Bottom);
            float scale = MathF.Min((map.Width - 16) / Math.Max(1, right - left), (map.Height - 16) / Math.Max(1, bottom - top));
            float ox = map.X + (map.Width - (right - left) * scale) / 2, oy = map.Y + (map.Height - (bottom - top) * scale) / 2;
            PointF At(int x, int y) => new(ox + (x - left) * scale, oy + (y - top) * scale);

            foreach (var m in monitors)
            {
                var tl = At(m.Bounds.Left, m.Bounds.Top);
                var screen = new RectangleF(tl.X + 1, tl.Y + 1, m.Bounds.Width * scale - 2, m.Bounds.Height * scale - 2);
                Draw.Fill(g, screen, 4, palette.Bg);
                Draw.Stroke(g, screen, 4, m.Primary ? sig.A(140) : palette.PanelLine);
            }
            // Saved places as rings, live icons as dots on top of them.
            float dot = MathF.Max(3, 40 * scale);
            var layout = Layout();
            if (layout != null)
                using (var pen = new Pen(palette.Faint, 1))
                    foreach (var icon in layout.Icons)
                    {
                        var c = At(icon.X + HalfCell, icon.Y + HalfCell);
                        g.DrawEllipse(pen, c.X - dot / 2, c.Y - dot / 2, dot, dot);
                    }
            if (Snapshot() is { } snap)
                using (var brush = new SolidBrush(sig))
                    foreach (var icon in snap.Icons)
                    {
                        var c = At(snap.OriginX + icon.X + HalfCell, snap.OriginY + icon.Y + HalfCell);
                        g.FillEllipse(brush, c.X - dot / 2 + 1, c.Y - dot / 2 + 1, dot - 2, dot - 2);
                    }
        }
        if (Busy())
        {
            // A bar sweeps over the map while a restore runs.
            _scan = (_scan + 0.02f) % 1;
            var bar = new RectangleF(map.X + _scan * (map.Width - 24), map.Y, 24, map.Height);
            Draw.Fill(g, bar, 6, sig.A(50));
        }

        float y = map.Bottom + 12;
        var tagFont = Fonts.Mono(11, true);
        string tag = Tag();
        float tagW = Draw.SpacedWidth(g, tag, tagFont, 1.2f) + 18;
        var tagRect = new RectangleF(r.Right - 14 - tagW, y, tagW, 21);
        Draw.Fill(g, tagRect, 10.5f, sig.A(36));
        Draw.Stroke(g, tagRect, 10.5f, sig.A(110));
        Draw.Spaced(g, tag, tagFont, sig, tagRect.X, y + (21 - tagFont.Height) / 2f, 1.2f, StringAlignment.Center, tagW);

        Draw.Glow(g, new RectangleF(r.X + 10, y + 2.5f, 16, 16), sig, 110);
        Draw.Fill(g, new RectangleF(r.X + 15, y + 7.5f, 6, 6), 3, sig);
        Draw.Text(g, Status(), Fonts.Semi(13), palette.Ink, new RectangleF(r.X + 30, y, tagRect.X - r.X - 36, 21),
            StringAlignment.Near, StringAlignment.Center, false, true);
    }
}

/// <summary>List row: glyph, title over subtitle, an optional badge and an optional action glyph.</summary>
internal sealed class RowWidget : Widget, IHitWidget
{
    public Func<string> Title;
    public Func<string> Sub;
    public string Glyph = "";
    public Func<bool>? Active;
    public Func<string?>? Badge;
    public string? ActionGlyph;
    public Action? Action;
    public string? ActionName;
    public Func<Color> Sig = () => Theme.P.On;

    private bool _actionHover;

    public RowWidget(Func<string> title, Func<string> sub)
    {
        Title = title;
        Sub = sub;
    }

    private RectangleF ActionRect => new(Bounds.Right - 44, Bounds.Y + (Bounds.Height - 32) / 2, 32, 32);

    public override Cursor? Cursor => Action != null ? Cursors.Hand : null;

    public override void OnMouseMove(PointF p)
    {
        bool over = Action != null && ActionRect.Contains(p);
        if (over == _actionHover) return;
        _actionHover = over;
        Invalidate();
    }

    public override void OnClick(PointF p)
    {
        if (Action != null && ActionRect.Contains(p)) Action();
    }

    public override void Paint(Graphics g)
    {
        Palette palette = Theme.P;
        RectangleF r = Bounds;
        bool active = Active?.Invoke() == true;
        Color sig = Sig();
        Draw.Fill(g, r, 12, palette.Tile);
        Draw.Stroke(g, r, 12, active ? sig.A(130) : palette.PanelLine);
        Draw.Text(g, Glyph, Fonts.Icon(16), active ? sig : palette.Muted, new RectangleF(r.X + 10, r.Y, 28, r.Height));

        float right = Action != null ? ActionRect.X - 8 : r.Right - 12;
        if (Badge?.Invoke() is { Length: > 0 } badge)
        {
            var font = Fonts.Mono(10.5f, true);
            float bw = Draw.SpacedWidth(g, badge.ToUpperInvariant(), font, 1) + 16;
            var br = new RectangleF(right - bw, r.Y + (r.Height - 20) / 2, bw, 20);
            Draw.Fill(g, br, 10, sig.A(34));
            Draw.Spaced(g, badge.ToUpperInvariant(), font, sig, br.X, br.Y + (20 - font.Height) / 2f, 1, StringAlignment.Center, bw);
            right = br.X - 8;
        }
        Draw.Text(g, Title(), Fonts.Semi(13), palette.Ink, new RectangleF(r.X + 44, r.Y + 6, right - r.X - 44, 20),
            StringAlignment.Near, StringAlignment.Center, false, true);
        Draw.Text(g, Sub(), Fonts.Ui(11.5f), palette.Muted, new RectangleF(r.X + 44, r.Y + 25, right - r.X - 44, 17),
            StringAlignment.Near, StringAlignment.Center, false, true);

        if (Action != null && ActionGlyph != null)
        {
            if (Hover && _actionHover) Draw.Fill(g, ActionRect, 9, palette.Hover);
            Draw.Text(g, ActionGlyph, Fonts.Icon(13), Hover && _actionHover ? palette.Danger : palette.Muted, ActionRect);
        }
    }
}

/// <summary>A short message that fades out after a few seconds.</summary>
internal sealed class ToastWidget : Widget
{
    private const int ShowMs = 4000, FadeMs = 400;
    public Func<Color> Sig = () => Theme.P.On;

    private string _text = "";
    private bool _error;
    private long _shownAt = -ShowMs;

    public void Show(string text, bool error = false)
    {
        _text = text;
        _error = error;
        _shownAt = Environment.TickCount64;
        Owner?.Kick();
    }

    private long Age => Environment.TickCount64 - _shownAt;

    public override bool Animating => Age < ShowMs;

    public override void Paint(Graphics g)
    {
        if (Age >= ShowMs || _text.Length == 0) return;
        // Full strength until the last FadeMs, then fading out.
        float alpha = Math.Clamp((ShowMs - Age) / (float)FadeMs, 0, 1);
        Palette palette = Theme.P;
        Color accent = _error ? palette.Danger : Sig();
        Draw.Fill(g, Bounds, 10, palette.Hover.A((int)(245 * alpha)));
        Draw.Stroke(g, Bounds, 10, accent.A((int)(150 * alpha)));
        Draw.Text(g, _error ? "\uE7BA" : "\uE73E", Fonts.Icon(13), accent.A((int)(255 * alpha)),
            new RectangleF(Bounds.X + 6, Bounds.Y, 26, Bounds.Height));
        Draw.Text(g, _text, Fonts.Ui(12), palette.Ink.A((int)(255 * alpha)),
            new RectangleF(Bounds.X + 32, Bounds.Y, Bounds.Width - 40, Bounds.Height),
            StringAlignment.Near, StringAlignment.Center, true, true);
    }
}
