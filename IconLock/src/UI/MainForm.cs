using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using IconLock.Core;
using IconLock.Native;

namespace IconLock.UI;

/// <summary>Main window: the lock panel on the left, tabs Layout/Settings/Info on the right, sizes that follow
/// the OS zoom.</summary>
internal sealed class MainForm : Form
{
    private const int LogicalW = 1000, LogicalH = 660;

    private readonly AppController _app;
    private readonly IconLock.Engine.LockEngine _e;

    public readonly Canvas Canvas;
    private readonly LockPanel _panel;

    // Tabs
    private readonly TabsWidget _tabs;

    // Layout tab
    private readonly Lbl _secProfile, _secConfigs, _secMonitors, _noConfigs;
    private readonly ActionBtn _profilePick, _profileNew, _profileRename, _profileDelete;
    /// <summary>
    /// Fixed pools of rows, built once. The count of rows actually shown is decided in DoLayout (up
    /// to 3 configs, and monitors only while they fit), so more data than slots is silently not
    /// displayed.
    /// </summary>
    private readonly RowWidget[] _configRows = new RowWidget[5];
    private readonly RowWidget[] _monitorRows = new RowWidget[6];

    // Settings tab
    private readonly Lbl _secLock, _secStartup, _secLook, _secData;
    private readonly Lbl _delayTitle, _delayDesc, _themeTitle, _langTitle;
    private readonly Segmented _delay, _theme, _lang;
    private readonly ToggleRow _adoptUser, _adoptNew, _startWin, _startMin, _autoRestore;
    private readonly ActionBtn _openFolder, _backups, _openLog;

    // Info tab
    private readonly Lbl _howTitle, _how, _limitsTitle, _limits, _dataPath;
    private readonly LinkWidget _siteLink;

    /// <summary>
    /// Per-tab widget lists. All widgets live on the single Canvas, and DoLayout shows or hides
    /// them by tab, so every widget added through L must land in exactly one list.
    /// </summary>
    private readonly List<Widget> _layoutTab = new(), _settingsTab = new(), _infoTab = new();

    public void ShowToast(string text, bool error = false) => _panel.Toast.Show(text, error);

    public MainForm(AppController app)
    {
        _app = app;
        _e = app.Engine;
        Text = "(icon)lock — WELDEBEX Desktop Lock";
        Icon = app.AppIcon;
        // Automatic scaling is off because the Canvas draws in logical units and scales by itself;
        // sizes here are multiplied by DeviceDpi / 96 instead. At 144 DPI the 1000×660 window
        // becomes 1500×990, clamped to the primary working area and centred in it.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        KeyPreview = true;

        var wa = Screen.PrimaryScreen!.WorkingArea;
#if MONO
        float dpiScale = 1f;
#else
        float dpiScale = DeviceDpi / 96f;
#endif
        var wanted = new Size((int)(LogicalW * dpiScale), (int)(LogicalH * dpiScale));
        wanted = new Size(Math.Min(wanted.Width, wa.Width), Math.Min(wanted.Height, wa.Height));
        Bounds = new Rectangle(wa.X + (wa.Width - wanted.Width) / 2, wa.Y + (wa.Height - wanted.Height) / 2, wanted.Width, wanted.Height);
        MinimumSize = new Size((int)(880 * dpiScale), (int)(600 * dpiScale));

        Canvas = new Canvas { Dock = DockStyle.Fill, SignalColor = () => UiState.Sig(_e) };
        Controls.Add(Canvas);
        Func<Color>? sig = () => UiState.Sig(_e);

        _panel = new LockPanel(Canvas, app);

        _tabs = Canvas.Add(new TabsWidget { Keys = ["tab.layout", "tab.settings", "tab.info"], Sig = sig });
        _tabs.Changed = _ => Canvas.Relayout();

        // ----- Layout tab -----
        _secProfile = L(_layoutTab, new Lbl(() => Strings.T("sec.profile"), LabelStyle.Section));
        _profilePick = L(_layoutTab, new ActionBtn(() => _e.ActiveProfile.Name + "   ▾", "\uE81C", BtnKind.Outline, ShowProfileMenu) { Sig = sig });
        _profileNew = L(_layoutTab, new ActionBtn(() => "", "\uE710", BtnKind.Outline, () => app.NewProfile(this, ShowToast)) { Sig = sig, AccessibleName = Strings.T("btn.new") });
        _profileRename = L(_layoutTab, new ActionBtn(() => "", "\uE70F", BtnKind.Outline, () => app.RenameProfile(this, ShowToast)) { Sig = sig, AccessibleName = Strings.T("btn.rename") });
        _profileDelete = L(_layoutTab, new ActionBtn(() => "", "\uE74D", BtnKind.Outline, () => app.DeleteProfile(this, ShowToast)) { Sig = sig, AccessibleName = Strings.T("btn.delete") });
        _secConfigs = L(_layoutTab, new Lbl(() => Strings.T("sec.configs"), LabelStyle.Section));
        _noConfigs = L(_layoutTab, new Lbl(() => Strings.T("config.none"), LabelStyle.Muted) { Wrap = true, VAlign = StringAlignment.Near });
        for (int i = 0; i < _configRows.Length; i++)
        {
            int idx = i;
            // idx is copied per iteration so each lambda reads its own slot; the row looks up its
            // layout lazily, and an empty slot yields empty text.
            _configRows[i] = L(_layoutTab, new RowWidget(() => ConfigAt(idx)?.ConfigLabel ?? "", () => ConfigSub(idx))
            {
                Glyph = "\uE7F4",
                Active = () => ConfigAt(idx)?.ConfigKey == _e.ConfigKey,
                Badge = () => ConfigAt(idx)?.ConfigKey == _e.ConfigKey ? Strings.T("config.current") : null,
                ActionGlyph = "\uE74D",
                Action = () => { var c = ConfigAt(idx); if (c != null) app.DeleteConfig(this, c, ShowToast); },
                ActionName = Strings.T("btn.delete"),
                Sig = sig,
            });
        }
        _secMonitors = L(_layoutTab, new Lbl(() => Strings.T("sec.monitors"), LabelStyle.Section));
        for (int i = 0; i < _monitorRows.Length; i++)
        {
            int idx = i;
            _monitorRows[i] = L(_layoutTab, new RowWidget(() => MonitorAt(idx)?.Name ?? "", () => MonitorSub(idx))
            {
                Glyph = "\uE7F4",
                Badge = () => MonitorAt(idx)?.Primary == true ? Strings.T("mon.primary") : null,
                Sig = sig,
            });
        }

        // ----- Settings tab -----
        _secLock = L(_settingsTab, new Lbl(() => Strings.T("sec.lock"), LabelStyle.Section));
        _delayTitle = L(_settingsTab, new Lbl(() => Strings.T("set.delay"), LabelStyle.Body) { ColorFn = () => Theme.P.Ink });
        _delayDesc = L(_settingsTab, new Lbl(() => Strings.T("set.delay.desc"), LabelStyle.Small) { Wrap = true, VAlign = StringAlignment.Near });
        _delay = L(_settingsTab, new Segmented
        {
            Options = () => AppSettings.AllowedDelays.Select(d => d + " s").ToArray(),
            Selected = () => Array.IndexOf(AppSettings.AllowedDelays, _e.Settings.RestoreDelaySeconds),
            Changed = i => app.SetDelay(AppSettings.AllowedDelays[i]),
            Sig = sig,
        });
        _adoptUser = L(_settingsTab, new ToggleRow(() => Strings.T("set.adoptUser"), () => Strings.T("set.adoptUser.desc"),
            () => _e.Settings.AdoptUserMoves, v => app.SetSetting(s => s.AdoptUserMoves = v)) { Sig = sig });
        _adoptNew = L(_settingsTab, new ToggleRow(() => Strings.T("set.adoptNew"), () => Strings.T("set.adoptNew.desc"),
            () => _e.Settings.AdoptNewIcons, v => app.SetSetting(s => s.AdoptNewIcons = v)) { Sig = sig });
        _secStartup = L(_settingsTab, new Lbl(() => Strings.T("sec.startup"), LabelStyle.Section));
        _startWin = L(_settingsTab, new ToggleRow(() => Strings.T("set.startWin"), () => Strings.T("set.startWin.desc"),
            () => app.StartWithWindows, v => app.SetStartWithWindows(v, ShowToast)) { Sig = sig });
        _startMin = L(_settingsTab, new ToggleRow(() => Strings.T("set.startMin"), () => Strings.T("set.startMin.desc"),
            () => _e.Settings.StartMinimized, v => app.SetSetting(s => s.StartMinimized = v)) { Sig = sig });
        _autoRestore = L(_settingsTab, new ToggleRow(() => Strings.T("set.autoRestore"), () => Strings.T("set.autoRestore.desc"),
            () => _e.Settings.RestoreAfterLogon, v => app.SetSetting(s => s.RestoreAfterLogon = v)) { Sig = sig });
        _secLook = L(_settingsTab, new Lbl(() => Strings.T("sec.look"), LabelStyle.Section));
        _themeTitle = L(_settingsTab, new Lbl(() => Strings.T("set.theme"), LabelStyle.Body) { ColorFn = () => Theme.P.Ink });
        _theme = L(_settingsTab, new Segmented
        {
            Options = () => [Strings.T("set.theme.dark"), Strings.T("set.theme.light"), Strings.T("set.theme.system")],
            Selected = () => Array.IndexOf(new[] { "dark", "light", "system" }, _e.Settings.Theme),
            Changed = i => app.SetTheme(new[] { "dark", "light", "system" }[i]),
            Sig = sig,
        });
        _langTitle = L(_settingsTab, new Lbl(() => Strings.T("set.lang"), LabelStyle.Body) { ColorFn = () => Theme.P.Ink });
        _lang = L(_settingsTab, new Segmented
        {
            Options = () => ["Nederlands", "English"],
            Selected = () => Strings.Language == "en" ? 1 : 0,
            Changed = i => app.SetLanguage(i == 1 ? "en" : "nl"),
            Sig = sig,
        });
        _secData = L(_settingsTab, new Lbl(() => Strings.T("sec.data"), LabelStyle.Section));
        _openFolder = L(_settingsTab, new ActionBtn(() => Strings.T("btn.openFolder"), "\uE838", BtnKind.Outline, app.OpenDataFolder) { Sig = sig });
        _backups = L(_settingsTab, new ActionBtn(() => Strings.T("btn.backups"), "\uE81C", BtnKind.Outline, () => app.ShowBackups(this, ShowToast)) { Sig = sig });
        _openLog = L(_settingsTab, new ActionBtn(() => Strings.T("btn.log"), "\uE8A5", BtnKind.Outline, app.OpenLog) { Sig = sig });

        // ----- Info tab -----
        _howTitle = L(_infoTab, new Lbl(() => Strings.T("info.how.title"), LabelStyle.Title));
        _how = L(_infoTab, new Lbl(() => Strings.T("info.how"), LabelStyle.Muted) { Wrap = true, VAlign = StringAlignment.Near });
        _limitsTitle = L(_infoTab, new Lbl(() => Strings.T("info.limits.title"), LabelStyle.Title));
        _limits = L(_infoTab, new Lbl(() => Strings.T("info.limits"), LabelStyle.Muted) { Wrap = true, VAlign = StringAlignment.Near });
        // Built per paint, so the path follows the store root and the current language.
        _dataPath = L(_infoTab, new Lbl(() => Strings.F("info.data", app.Store.Root) + "   ·   v" + AppController.Version, LabelStyle.Small));
        _siteLink = L(_infoTab, new LinkWidget(() => "weldebex.nl/(icon)lock", () => AppController.OpenUrl("https://weldebex.nl/(icon)lock/")) { Accent = true, Sig = sig });

        Canvas.Add(_panel.Toast);
        Canvas.LayoutWidgets = DoLayout;
    }

    /// <summary>
    /// Registers a widget with its tab and with the Canvas in one step, returning it so the field
    /// assignment stays a single expression.
    /// </summary>
    private T L<T>(List<Widget> tab, T w) where T : Widget { tab.Add(w); return Canvas.Add(w); }

    public void SelectTab(int i)
    {
        // Keeps the index within the three tabs, since DoLayout treats any value other than 0 or 1
        // as the Info tab.
        _tabs.Selected = Math.Clamp(i, 0, 2);
        Canvas.Relayout();
    }

    // ----- data helpers -----
    private List<DesktopLayout> Configs => _e.ActiveProfile.Layouts.Values
        .OrderByDescending(l => l.ConfigKey == _e.ConfigKey).ThenByDescending(l => l.SavedUtc).ToList();

    private DesktopLayout? ConfigAt(int i) { var c = Configs; return i < c.Count ? c[i] : null; }

    private string ConfigSub(int i)
    {
        var c = ConfigAt(i);
        return c == null ? "" : Strings.F("config.icons", c.Icons.Count) + " · " + c.SavedUtc.ToLocalTime().ToString("d MMM yyyy HH:mm");
    }

    private MonitorInfo? MonitorAt(int i) => i < _e.Monitors.Count ? _e.Monitors[i] : null;

    private string MonitorSub(int i)
    {
        var m = MonitorAt(i);
        if (m == null) return "";
        // GdiName has its "\\.\" device prefix stripped for display.
        return $"{m.Bounds.Width} × {m.Bounds.Height} · {(m.Portrait ? Strings.T("mon.portrait") : Strings.T("mon.landscape"))} · {m.ScalePercent}% · ({m.Bounds.Left}, {m.Bounds.Top}) · {m.GdiName.Replace(@"\\.\", "")}";
    }

    private void ShowProfileMenu()
    {
        var menu = AppController.CreateMenu();
        foreach (var p in _e.Profiles)
        {
            var item = new ToolStripMenuItem(p.Name) { Checked = ReferenceEquals(p, _e.ActiveProfile) };
            var prof = p;
            // prof is captured per item so each click selects its own profile; Invalidate repaints
            // the name on the picker button.
            item.Click += (_, _) => { _e.SelectProfile(prof); Canvas.Invalidate(); };
            menu.Items.Add(item);
        }
        var b = _profilePick.Bounds;
        float s = Canvas.S;
        // Widget bounds are logical, while the menu is placed in Canvas pixels, so both
        // coordinates are multiplied by the Canvas scale; the 4 px gap is applied after scaling.
        menu.Show(Canvas, new Point((int)(b.X * s), (int)(b.Bottom * s) + 4));
        // Disposal is posted with BeginInvoke so the menu is not disposed inside its own Closed
        // event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
    }

    // ----- layout (logical coordinates; the Canvas scales everything) -----
    private void DoLayout(float w, float h)
    {
        // The lock panel takes a fixed 360-unit column; the tabs start 32 units to its right. The
        // toast sits 16 below the panel's bottom but never lower than 44 above the window's bottom
        // edge.
        const float margin = 24, left = 360;
        float ls = _panel.Layout(margin, margin, left, false);
        _panel.Toast.Bounds = new RectangleF(margin, Math.Min(h - 44, ls + 16), left, 32);

        float rx = margin + left + 32;
        float rw = w - rx - margin;
        _tabs.Bounds = new RectangleF(rx - 12, margin + 2, rw, 36);
        float y = margin + 56;
        int tab = _tabs.Selected;
        foreach (var wgt in _layoutTab) wgt.Visible = tab == 0;
        foreach (var wgt in _settingsTab) wgt.Visible = tab == 1;
        foreach (var wgt in _infoTab) wgt.Visible = tab == 2;

        // One Graphics object for all text measurements in this pass, disposed at the end of the
        // method.
        using var g = Canvas.CreateGraphics();

        if (tab == 0)
        {
            _secProfile.Bounds = new RectangleF(rx, y, rw, 16); y += 24;
            // Leaves 144 units for three 40-wide square buttons with 8-unit gaps (8+40+8+40+8+40).
            float pickW = rw - 144;
            _profilePick.Bounds = new RectangleF(rx, y, pickW, 40);
            _profileNew.Bounds = new RectangleF(rx + pickW + 8, y, 40, 40);
            _profileRename.Bounds = new RectangleF(rx + pickW + 56, y, 40, 40);
            _profileDelete.Bounds = new RectangleF(rx + pickW + 104, y, 40, 40);
            y += 66;

            _secConfigs.Bounds = new RectangleF(rx, y, rw, 16); y += 24;
            var configs = Configs;
            _noConfigs.Visible = configs.Count == 0;
            if (configs.Count == 0)
            {
                _noConfigs.Bounds = new RectangleF(rx, y, rw, 40);
                y += 48;
            }
            for (int i = 0; i < _configRows.Length; i++)
            {
                // At most 3 configuration rows are shown even though 5 slots exist.
                _configRows[i].Visible = i < Math.Min(configs.Count, 3);
                if (_configRows[i].Visible) { _configRows[i].Bounds = new RectangleF(rx, y, rw, 48); y += 54; }
            }
            y += 18;

            _secMonitors.Bounds = new RectangleF(rx, y, rw, 16); y += 24;
            for (int i = 0; i < _monitorRows.Length; i++)
            {
                // A monitor row is shown only if its 48-unit height still ends at least 8 units
                // above the bottom, so a short window drops trailing monitors instead of clipping
                // them.
                _monitorRows[i].Visible = i < _e.Monitors.Count && y + 48 < h - 8;
                if (_monitorRows[i].Visible) { _monitorRows[i].Bounds = new RectangleF(rx, y, rw, 48); y += 54; }
            }
        }
        else if (tab == 1)
        {
            // Two columns of equal width with a 28-unit gutter. With rw = 548, each column is 260
            // and the right column starts 288 units after rx.
            float cw = (rw - 28) / 2, x2 = rx + cw + 28;
            float yl = y, yr = y;

            _secLock.Bounds = new RectangleF(rx, yl, cw, 16); yl += 26;
            _delayTitle.Bounds = new RectangleF(rx, yl, cw, 20); yl += 22;
            // Wrapping text is measured against the column width so the following widgets move
            // down when a translation runs longer.
            float dh = _delayDesc.MeasureHeight(g, cw);
            _delayDesc.Bounds = new RectangleF(rx, yl, cw, dh); yl += dh + 8;
            _delay.Bounds = new RectangleF(rx, yl, cw, 38); yl += 52;
            foreach (var t in new ToggleRow[] { _adoptUser, _adoptNew })
            { float th = t.Measure(g, cw); t.Bounds = new RectangleF(rx, yl, cw, th); yl += th + 8; }
            yl += 14;
            _secLook.Bounds = new RectangleF(rx, yl, cw, 16); yl += 26;
            _themeTitle.Bounds = new RectangleF(rx, yl, cw, 20); yl += 24;
            _theme.Bounds = new RectangleF(rx, yl, cw, 38); yl += 50;
            _langTitle.Bounds = new RectangleF(rx, yl, cw, 20); yl += 24;
            _lang.Bounds = new RectangleF(rx, yl, cw, 38);

            _secStartup.Bounds = new RectangleF(x2, yr, cw, 16); yr += 26;
            foreach (var t in new ToggleRow[] { _startWin, _startMin, _autoRestore })
            { float th = t.Measure(g, cw); t.Bounds = new RectangleF(x2, yr, cw, th); yr += th + 8; }
            yr += 14;
            _secData.Bounds = new RectangleF(x2, yr, cw, 16); yr += 26;
            foreach (var b in new ActionBtn[] { _openFolder, _backups, _openLog })
            { b.Bounds = new RectangleF(x2, yr, cw, 40); yr += 48; }
        }
        else
        {
            float yy = y;
            _howTitle.Bounds = new RectangleF(rx, yy, rw, 24); yy += 30;
            float h1 = _how.MeasureHeight(g, rw); _how.Bounds = new RectangleF(rx, yy, rw, h1); yy += h1 + 18;
            _limitsTitle.Bounds = new RectangleF(rx, yy, rw, 24); yy += 30;
            float h2 = _limits.MeasureHeight(g, rw); _limits.Bounds = new RectangleF(rx, yy, rw, h2); yy += h2 + 18;
            _dataPath.Bounds = new RectangleF(rx, yy, rw, 18); yy += 26;
            _siteLink.Bounds = new RectangleF(rx - 8, yy, 180, 30);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyTitleBar();
    }

    /// <summary>Styles the caption strip to match the current theme.</summary>
    public void ApplyTitleBar() => Win32.StyleTitleBar(Handle, Theme.P.Dark,
        Theme.ToBgr(Theme.P.BgTop), Theme.ToBgr(Theme.P.Ink));

#if !MONO
    /// <summary>
    /// Only the minimum size is recomputed on a DPI change; the new bounds come from the base
    /// handler. At 120 DPI the minimum is 1100×750.
    /// </summary>
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        float dpiScale = e.DeviceDpiNew / 96f;
        MinimumSize = new Size((int)(880 * dpiScale), (int)(600 * dpiScale));
        Canvas.Relayout();
    }
#endif

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing && !_app.Exiting)
        {
            e.Cancel = true;
            Hide();
            _app.TrimMemory();
        }
        base.OnFormClosing(e);
    }
}
