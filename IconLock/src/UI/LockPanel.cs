/*
 * Builds the main panel's widgets on a canvas and wires each one to engine and controller state
 * through lambdas, so widgets read live values whenever they evaluate them rather than copies
 * taken here. Layout then stacks the widgets in one column and returns the bottom y, so
 * construction must come before Layout.
 */
using System.Drawing;
using IconLock.Core;
using IconLock.Engine;

namespace IconLock.UI;

// View composition for the main panel.
// Makes no IPlatform/Win32 calls.
internal sealed class LockPanel
{
    private readonly AppController _app;

    public readonly HeaderWidget Header;
    public readonly ScreenWidget Screen;
    public readonly SwitchWidget Switch;
    public readonly Lbl Hint;
    public readonly TileWidget[] Tiles;
    public readonly ActionBtn Save, Restore;
    public readonly ToastWidget Toast;

    // c.FindForm() runs at click time, by which point the canvas is parented.
    public LockPanel(Canvas c, AppController app)
    {
        _app = app;
        var e = app.Engine;

        Header = c.Add(new HeaderWidget
        {
            Logo = app.Logo,
            Sig = () => UiState.Sig(e),
            Version = AppController.Version,
        });
        Screen = c.Add(new ScreenWidget
        {
            Monitors = () => e.Monitors,
            Snapshot = () => e.LastSnapshot,
            Layout = () => e.CurrentLayout,
            Status = () => UiState.StatusText(e),
            Tag = () => UiState.Tag(e),
            Sig = () => UiState.Sig(e),
            Busy = () => UiState.Busy(e),
        });
        Switch = c.Add(new SwitchWidget
        {
            Checked = () => e.Settings.LockEnabled,
            Busy = () => e.State == LockState.Restoring,
            Sig = () => UiState.Sig(e),
            SigDeep = () => UiState.SigDeep(e),
            Toggle = app.ToggleLock,
            AccessibleName = "Desktop Lock",
        });
        Hint = c.Add(new Lbl(
            () => e.Settings.LockEnabled ? Strings.T("hint.on") : Strings.T("hint.off"),
            LabelStyle.Hint)
        { Align = StringAlignment.Center });

        Tiles = new[]
        {
            c.Add(new TileWidget(
                () => (e.LiveIconCount > 0 ? e.LiveIconCount : e.CurrentLayout?.Icons.Count ?? 0).ToString(),
                () => Strings.T("tile.icons"))),
            c.Add(new TileWidget(
                () => e.Monitors.Count.ToString(),
                () => Strings.T("tile.monitors"))),
            c.Add(new TileWidget(
                () => e.RestoredCount.ToString(),
                () => Strings.T("tile.restored"))),
        };

        Save = c.Add(new ActionBtn(() => Strings.T("btn.save"), "\uE74E", BtnKind.Primary,
                () => app.SaveAsync(c.FindForm(), Toast))
        { Sig = () => UiState.Sig(e), Busy = () => app.Busy == "save" });
        Restore = c.Add(new ActionBtn(() => Strings.T("btn.restore"), "\uE777", BtnKind.Outline,
                () => app.RestoreAsync(c.FindForm(), Toast))
        { Sig = () => UiState.Sig(e), Busy = () => app.Busy == "restore" });
        // Toast is assigned after the button lambdas are built, but those lambdas read the Toast
        // field at click time, so they receive this instance.
        Toast = new ToastWidget { Sig = () => UiState.Sig(e) };
    }

    // Manual vertical layout: buttons live in the same column as the cards, not on
    // a separate bottom bar — keeps the window height to one content block.
    public float Layout(float x, float y, float w, bool compact)
    {
        // The header stops 76 units short of the full width, and y then advances past its 40-unit
        // height plus a 16-unit gap.
        Header.Bounds = new RectangleF(x, y, w - 76f, 40f);
        y += 56f;

        Screen.MapHeight = compact ? 96 : 128;
        // The card height is the map height plus 61 units of fixed padding and text rows, giving
        // 157 in compact mode (96) and 189 otherwise (128).
        Screen.Bounds = new RectangleF(x, y, w, Screen.MapHeight + 14f + 12f + 21f + 14f);
        y = Screen.Bounds.Bottom + 14f;

        Switch.Bounds = new RectangleF(x, y, w, 76f);
        y += 85f;
        Hint.Bounds = new RectangleF(x, y, w, 16f);
        y += 30f;

        const float tilegap = 8;
        // Three tiles with two gaps share the width; at w = 300 each tile is (300 − 16) / 3 ≈ 94.7
        // wide.
        float tw = (w - 2 * tilegap) / 3;
        for (int i = 0; i < 3; i++)
            Tiles[i].Bounds = new RectangleF(x + i * (tw + tilegap), y, tw, 58f);
        y += 72f;

        const float btngap = 10;
        // At w = 300 each button is (300 − 10) / 2 = 145 wide.
        float bw = (w - btngap) / 2;
        Save.Bounds = new RectangleF(x, y, bw, 44f);
        Restore.Bounds = new RectangleF(x + bw + btngap, y, bw, 44f);
        // The return value is the bottom edge of the button row.
        return y + 44f;
    }
}
