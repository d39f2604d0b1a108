/*
 * Runs the tray application for one process. The constructor loads settings, language, theme and
 * embedded images, then creates the lock engine and tray icon; outside preview mode it also starts
 * the hidden message window, the named-event listener thread and the startup sequence. Engine
 * changes, saves and restores all pass through OnEngineChanged, which refreshes the tray icon,
 * tooltip and the open canvases. Tray menu, flyout and main window call the public actions here,
 * which share the Busy guard and report through Report. ExitApp tears everything down once,
 * guarded by Exiting.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IconLock.Core;
using IconLock.Engine;
using IconLock.Native;
using IconLock.UI;

namespace IconLock;

/// <summary>Ties the engine to the tray icon, the flyout and the main window. Exactly one per process.</summary>
internal sealed class AppController : ApplicationContext
{
    public const string SiteUrl = "https://weldebex.example/(icon)lock/";
    /// <summary>
    /// The Local\ prefix keeps both event names within the current logon session, so only processes
    /// in that session share them.
    /// </summary>
    public const string ExitEventName = @"Local\WELDEBEX.IconLock.Exit";
    public const string ShowEventName = @"Local\WELDEBEX.IconLock.Show";

    /// <summary>
    /// Icons for the active and inactive lock state; each falls back to AppIcon when its resource
    /// is missing, which is why UpdateTray compares icons by reference.
    /// </summary>
    private readonly Icon _trayOn, _trayOff;
    private readonly NotifyIcon _tray;
    private readonly SystemEventsWindow _sysWindow;
    private FlyoutForm? _flyout;
    private MainForm? _main;
    private readonly EventWaitHandle _exitEvent, _showEvent;
    private readonly Thread _eventThread;
    /// <summary>
    /// Hidden control whose handle belongs to the UI thread; the signal thread posts ExitApp and
    /// OpenMain through its BeginInvoke.
    /// </summary>
    private readonly Control _invoker = new();
    /// <summary>
    /// Starts at MinValue so the first balloon is never held back by the 20-second throttle in
    /// Balloon.
    /// </summary>
    private DateTime _lastBalloonUtc = DateTime.MinValue;
    /// <summary>
    /// Count of open modal dialogs, raised by DialogOpening and lowered by DialogClosed; DialogOpen
    /// reads it.
    /// </summary>
    private int _dialogs;
    private ToolStripMenuItem? _miToggle;

    public static AppController Current { get; private set; } = null!;
    public DataStore Store { get; }
    public LockEngine Engine { get; }
    public Image Logo { get; }
    public Icon AppIcon { get; }
    /// <summary>
    /// Name of the running action, "save" or "restore", or null when idle; SaveAsync and
    /// RestoreAsync return at once while it is set.
    /// </summary>
    public string? Busy { get; private set; }
    public bool Exiting { get; private set; }
    public bool DialogOpen => _dialogs > 0;
    /// <summary>
    /// Keeps the informational version up to the first '+', e.g. "2.3.1+build" becomes "2.3.1";
    /// without the attribute the value is "1.0.0".
    /// </summary>
    public static string Version { get; } =
        typeof(AppController).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "1.0.0";

    public AppController(bool autostart, string dataRoot, bool preview = false)
    {
        // Set first, so anything called during construction can already reach this instance
        // through Current.
        Current = this;
        // Forcing handle creation here binds _invoker to the UI thread; BeginInvoke throws on a
        // control without a handle.
        _invoker.CreateControl();

        // ----- data & engine ---------------------------------------------
        Store = new DataStore(dataRoot);
        // Logging starts before Store gets its Log callback, so store messages from this point on
        // reach the log file.
        Log.Init(Store.LogsDir);
        Store.Log = Log.Write;
        Log.Write($"(icon)lock {Version} starting{(autostart ? " (autostart)" : "")}; data {Store.Root}");

        var settings = Store.LoadSettings();
        // The installer's language choice seeds the app language exactly once.
        var installer = StartupManager.InstallerLanguage();
        // Applied only when the installer value differs from the one last recorded, so a language
        // picked later in the app survives until the installer reports a new choice; preview never
        // writes settings.
        if (installer != null && installer != settings.LastInstallerLanguage && !preview)
        {
            settings.Language = installer;
            settings.LastInstallerLanguage = installer;
            Store.SaveSettings(settings);
            Log.Write("Language taken from installer: " + installer);
        }
        // Only "nl" and "en" are taken from settings; anything else falls back to the installer
        // language, then "nl". Example: stored "de" with no installer value gives "nl".
        Strings.Language = settings.Language is "nl" or "en" ? settings.Language : (installer ?? "nl");
        Theme.Apply(settings.Theme);

        // Missing resources never throw here: the logo becomes a 1×1 bitmap and the icons fall
        // back to AppIcon or the system application icon.
        Logo = LoadImage("logo-256.png") ?? new Bitmap(1, 1);
        AppIcon = LoadIcon("app.ico", 32) ?? SystemIcons.Application;
        // Loaded at the system small-icon width, so the .ico image closest to the tray size is
        // chosen.
        _trayOn = LoadIcon("tray-on.ico", SystemInformation.SmallIconSize.Width) ?? AppIcon;
        _trayOff = LoadIcon("tray-off.ico", SystemInformation.SmallIconSize.Width) ?? AppIcon;

        Engine = new LockEngine(Store, settings);
        Engine.Changed += OnEngineChanged;
        // Engine notifications share Balloon's 20-second throttle with every other balloon.
        Engine.Notify += msg => Balloon(msg, ToolTipIcon.Warning);
        Theme.Changed += OnThemeChanged;

        // ----- tray --------------------------------------------------------
        _tray = new NotifyIcon { Icon = _trayOff, Text = "(icon)lock", Visible = !preview };
        _tray.MouseClick += OnTrayClick;
        // Hides any flyout the preceding single click toggled before the main window opens.
        _tray.MouseDoubleClick += (_, e) => { if (e.Button == MouseButtons.Left) { _flyout?.HideFlyout(); OpenMain(0); } };
        _tray.BalloonTipClicked += (_, _) => OpenMain(0);
        BuildTrayMenu();

        // Preview stops here: no system window, startup repair, named events, signal thread or
        // engine start.
        if (preview) return;

        _sysWindow = new SystemEventsWindow(this);

        // Keep the logon task pointed at this copy (no-op otherwise).
        StartupManager.RepairPathIfOwned();

        // Second launch / explorer shell command / installer re-run.
        _exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // A background thread, so its blocked WaitAny never keeps the process alive after the
        // message loop ends.
        _eventThread = new Thread(WaitForSignals) { IsBackground = true, Name = "IconLock signals" };
        _eventThread.Start();

        Engine.Start(autostart);
        // Brings the tray up to date with the started engine; the startup sequence below runs
        // without being awaited.
        OnEngineChanged();
        _ = StartupSequenceAsync(autostart);
    }

    /// <summary>
    /// The main window opens unless this is an autostart with StartMinimized set; a first run
    /// forces it open and captures the current desktop once. FirstRunDone is saved before that
    /// capture, so a failed capture is not retried on the next start. After logon with
    /// RestoreAfterLogon the engine restores; otherwise it only refreshes its view, and a check
    /// follows when the lock is on.
    /// </summary>
    private async Task StartupSequenceAsync(bool autostart)
    {
        bool showWindow = !autostart || !Engine.Settings.StartMinimized;
        if (!Engine.Settings.FirstRunDone)
        {
            Engine.Settings.FirstRunDone = true;
            Engine.SaveSettings();
            showWindow = true;
            if (await Engine.InitialCaptureAsync() != null)
                Log.Write("First run: current arrangement captured as starting layout.");
        }
        if (showWindow) OpenMain(0);
        if (autostart && Engine.Settings.RestoreAfterLogon)
            await Engine.AutoRestoreAfterLogonAsync();
        else
            await Engine.RefreshViewAsync();
        if (Engine.Settings.LockEnabled) Engine.CheckAsync();
    }

    // ----- resources ---------------------------------------------------------

    private static Stream? Resource(string name)
        => typeof(AppController).Assembly.GetManifestResourceStream("IconLock.Assets." + name);

    /// <summary>
    /// Returns null when the resource is missing. GDI+ needs the source stream for the lifetime of
    /// an Image made by FromStream, so the image is copied into a new Bitmap before the stream is
    /// disposed.
    /// </summary>
    private static Image? LoadImage(string name)
    {
        using var s = Resource(name);
        if (s == null) return null;
        using var img = Image.FromStream(s);
        return new Bitmap(img);
    }

    /// <summary>
    /// Returns null when the resource is missing; the size picks the closest image in the .ico.
    /// </summary>
    private static Icon? LoadIcon(string name, int size)
    {
        using var s = Resource(name);
        return s == null ? null : new Icon(s, size, size);
    }

    // ----- tray --------------------------------------------------------------

    /// <summary>Menu style shared with the flyout: custom renderer, own font.</summary>
    public static ContextMenuStrip CreateMenu()
    {
        var m = new ContextMenuStrip();
        m.Renderer = new TrayRenderer();
        m.ShowImageMargin = false;
        m.ShowCheckMargin = true;
        m.Font = new Font(Fonts.UiFamily, 9.5f);
        return m;
    }

    /// <summary>
    /// Builds a fresh menu from the current Strings and Theme, so it runs again after language or
    /// theme changes; the old menu is disposed only after the new one is attached.
    /// </summary>
    private void BuildTrayMenu()
    {
        var old = _tray.ContextMenuStrip;
        var m = CreateMenu();

        _miToggle = new ToolStripMenuItem(Strings.T("tray.toggle"), null, (_, _) => ToggleLock())
        { Checked = Engine.Settings.LockEnabled };
        m.Items.Add(_miToggle);
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(new ToolStripMenuItem(Strings.T("tray.save"), null, (_, _) => _ = SaveAsync(null, (ToastWidget?)null)));
        m.Items.Add(new ToolStripMenuItem(Strings.T("tray.restore"), null, (_, _) => _ = RestoreAsync(null, (ToastWidget?)null)));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(new ToolStripMenuItem(Strings.T("tray.open"), null, (_, _) => OpenMain(0))
        { Font = new Font(m.Font, FontStyle.Bold) });
        m.Items.Add(new ToolStripMenuItem(Strings.T("tray.settings"), null, (_, _) => OpenMain(1)));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(new ToolStripMenuItem(Strings.T("tray.exit"), null, (_, _) => ExitApp()));

        // Re-reads LockEnabled on every opening so the check mark matches even if the state
        // changed since the last UpdateTray.
        m.Opening += (_, _) => _miToggle!.Checked = Engine.Settings.LockEnabled;

        _tray.ContextMenuStrip = m;
        old?.Dispose();
    }

    /// <summary>
    /// A left click toggles the flyout. If it was hidden less than 300 ms ago the click does
    /// nothing, e.g. hidden at t and clicked at t+200 ms, so a click arriving right after a hide
    /// does not reopen it at once.
    /// </summary>
    private void OnTrayClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _flyout ??= new FlyoutForm(this);
        if (_flyout.Visible) _flyout.HideFlyout();
        else if ((DateTime.UtcNow - _flyout.HiddenAt).TotalMilliseconds >= 300)
            _flyout.ShowNearTray();
    }

    private void UpdateTray()
    {
        bool on = Engine.Settings.LockEnabled;
        // The on icon shows only when the lock is enabled and not paused, so a paused lock looks
        // off.
        var ico = on && Engine.State != LockState.Paused ? _trayOn : _trayOff;
        if (!ReferenceEquals(_tray.Icon, ico)) _tray.Icon = ico;
        var text = "(icon)lock — " + UiState.StatusText(Engine);
        // Cut to 120 characters so the NotifyIcon text setter never receives text over its length
        // limit; a 130-character status keeps its first 120.
        _tray.Text = text.Length > 120 ? text[..120] : text;
        if (_miToggle != null) _miToggle.Checked = on;
    }

    /// <summary>
    /// Drops any balloon within 20 seconds of the last one shown, without queuing it: balloons at 0
    /// s and 15 s show only the first, one at 25 s shows again.
    /// </summary>
    private void Balloon(string text, ToolTipIcon icon)
    {
        if ((DateTime.UtcNow - _lastBalloonUtc).TotalSeconds < 20) return;
        _lastBalloonUtc = DateTime.UtcNow;
        _tray.ShowBalloonTip(6000, "(icon)lock", text, icon);
    }

    // ----- engine events -----------------------------------------------------

    private void OnEngineChanged()
    {
        UpdateTray();
        _flyout?.Canvas.Invalidate();
        if (_main is { Visible: true })
            _main.Canvas.Relayout();
    }

    private void OnThemeChanged()
    {
        if (_main != null) { _main.ApplyTitleBar(); _main.Canvas.Invalidate(); }
        _flyout?.Canvas.Invalidate();
        // Rebuilding gives the tray menu a new renderer and colour table under the new theme.
        BuildTrayMenu();
    }

    // ----- actions -------------------------------------------------------------

    public void ToggleLock()
    {
        // When enabled but paused, the toggle turns the lock off instead of on: enabled and paused
        // becomes disabled. Otherwise it flips LockEnabled.
        if (Engine.State == LockState.Paused && Engine.Settings.LockEnabled)
            Engine.Enable(false);   // clears pause
        else
            Engine.Enable(!Engine.Settings.LockEnabled);
    }

    /// <summary>
    /// Sends a message to the first available target: the explicit callback, a visible flyout, a
    /// visible main window, otherwise a tray balloon. Empty messages are dropped.
    /// </summary>
    private void Report(Action<string, bool>? toast, string message, bool error)
    {
        if (string.IsNullOrEmpty(message)) return;
        if (toast != null) toast(message, error);
        else if (_flyout is { Visible: true }) _flyout.ShowToast(message, error);
        else if (_main is { Visible: true }) _main.ShowToast(message, error);
        else Balloon(message, error ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    /// <summary>
    /// A null widget becomes a null callback, so Report falls back to its other targets.
    /// </summary>
    public Task SaveAsync(Form? owner, ToastWidget? toast)
        => SaveAsync(owner, toast == null ? null : (Action<string, bool>)((m, e) => toast.Show(m, e)));

    public async Task SaveAsync(Form? owner, Action<string, bool>? toast)
    {
        // A second call while a save or restore runs returns at once, with no message.
        // OnEngineChanged runs on entry and in finally so views redraw as Busy is set and cleared.
        if (Busy != null) return;
        Busy = "save";
        OnEngineChanged();
        try
        {
            var (result, layout, verdict) = await Engine.PrepareSaveAsync();
            // Each early return skips CommitSave; finally still clears Busy.
            if (!result.Success || layout == null)
            {
                Report(toast, result.Message, true);
                return;
            }
            if (verdict == SaveVerdict.Empty)
            {
                Report(toast, Strings.T("msg.saveEmpty"), true);
                return;
            }
            // Only a SuspiciousDrop verdict asks for confirmation. The message shows the new icon count
            // against the current layout's count, which is 0 when no current layout exists.
            if (verdict == SaveVerdict.SuspiciousDrop &&
                !XDialog.Confirm(owner, Strings.F("msg.saveDrop", layout.Icons.Count, Engine.CurrentLayout?.Icons.Count ?? 0), null))
                return;

            var done = Engine.CommitSave(layout);
            Report(toast, done.Message, false);
        }
        finally
        {
            Busy = null;
            OnEngineChanged();
        }
    }

    public Task RestoreAsync(Form? owner, ToastWidget? toast)
        => RestoreAsync(owner, toast == null ? null : (Action<string, bool>)((m, e) => toast.Show(m, e)));

    public async Task RestoreAsync(Form? owner, Action<string, bool>? toast)
    {
        if (Busy != null) return;
        Busy = "restore";
        OnEngineChanged();
        try
        {
            // The confirmed partial apply replaces RestoreNowAsync's result, and a declined prompt
            // reports nothing.
            var (result, plan, unknown) = await Engine.RestoreNowAsync(false);
            if (plan != null)   // positions unverified: confirm, then apply partially
            {
                if (plan.Moves.Count == 0) { Report(toast, Strings.T("msg.nothing"), false); return; }
                if (!XDialog.Confirm(owner, Strings.F("msg.unknownRestore", unknown), null)) return;
                result = await Engine.ApplyPartialAsync(plan);
            }
            // Success is shown as information, failure as an error.
            Report(toast, result.Message, !result.Success);
        }
        finally
        {
            Busy = null;
            OnEngineChanged();
        }
    }

    /// <summary>
    /// Created on first use and reused afterwards; the tray passes 0, or 1 from its settings item.
    /// Each call also starts an engine view refresh without awaiting it.
    /// </summary>
    public void OpenMain(int tab)
    {
        _main ??= new MainForm(this);
        _main.SelectTab(tab);
        if (!_main.Visible) _main.Show();
        if (_main.WindowState == FormWindowState.Minimized)
            _main.WindowState = FormWindowState.Normal;
        _main.Activate();
        _ = Engine.RefreshViewAsync();
    }

    public bool StartWithWindows
    {
        // Any failure while reading the startup state reads as false.
        get { try { return StartupManager.IsEnabled(); } catch { return false; } }
    }

    public void SetStartWithWindows(bool on, Action<string, bool> toast)
    {
        // Failures go to the toast; the canvas repaints either way so StartWithWindows is read
        // again.
        try { StartupManager.SetEnabled(on); }
        catch (Exception e) { toast.Invoke(Strings.F("msg.startupFailed", e.Message), true); }
        _main?.Canvas.Invalidate();
    }

    /// <summary>
    /// Changes the live settings object and saves immediately; the setters below all go through
    /// here.
    /// </summary>
    public void SetSetting(Action<AppSettings> change)
    {
        change(Engine.Settings);
        Engine.SaveSettings();
        _main?.Canvas.Invalidate();
    }

    public void SetDelay(int seconds)
        => SetSetting(s => s.RestoreDelaySeconds = seconds);

    public void SetTheme(string mode)
    {
        SetSetting(s => s.Theme = mode);
        // The saved mode is applied to the running UI as well.
        Theme.Apply(mode);
    }

    public void SetLanguage(string lang)
    {
        SetSetting(s => s.Language = lang);
        Strings.Language = lang;
        // Menu, tooltip and both canvases are rebuilt because all their text comes from Strings.
        BuildTrayMenu();
        UpdateTray();
        _main?.Canvas.Relayout();
        _flyout?.Canvas.Relayout();
    }

    public void NewProfile(Form? owner, Action<string, bool>? toast)
    {
        var name = XDialog.Ask(owner, Strings.T("profile.nameTitle"), Strings.T("profile.newName"));
        // Null from Ask means the prompt was cancelled, and nothing changes.
        if (name == null) return;
        Engine.AddProfile(name);
        _main?.Canvas.Relayout();
    }

    public void RenameProfile(Form? owner, Action<string, bool>? toast)
    {
        // The prompt is pre-filled with the active profile's current name.
        var name = XDialog.Ask(owner, Strings.T("profile.nameTitle"), Engine.ActiveProfile.Name);
        if (name == null) return;
        Engine.RenameProfile(Engine.ActiveProfile, name);
    }

    public void DeleteProfile(Form? owner, Action<string, bool> toast)
    {
        // The last profile cannot be deleted: with one profile the toast shows an error and no
        // prompt appears.
        if (Engine.Profiles.Count <= 1) { toast.Invoke(Strings.T("profile.lastOne"), true); return; }
        if (!XDialog.Confirm(owner, Strings.F("profile.deleteConfirm", Engine.ActiveProfile.Name), null)) return;
        Engine.DeleteProfile(Engine.ActiveProfile);
        _main?.Canvas.Relayout();
    }

    public void DeleteConfig(Form? owner, DesktopLayout layout, Action<string, bool>? toast)
    {
        // The confirmation shows the layout label, its icon count and the localized delete
        // question.
        if (!XDialog.Confirm(owner, layout.ConfigLabel + "\n" +
                             Strings.F("config.icons", layout.Icons.Count) + " — " + Strings.T("btn.delete") + "?", null))
            return;
        Engine.DeleteConfigLayout(layout.ConfigKey);
        _main?.Canvas.Relayout();
    }

    public void ShowBackups(Form? owner, Action<string, bool> toast)
    {
        // The dialog is disposed only when the method ends, so Chosen can still be read after the
        // try block. DialogOpen is true just while it is modal; a null from RestoreBackup ends
        // without a message.
        using var dlg = new BackupsDialog(Store.ListBackups());
        DialogOpening();
        try
        {
            if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Chosen == null) return;
        }
        finally { DialogClosed(); }
        var restored = Store.RestoreBackup(dlg.Chosen);
        if (restored == null) return;
        Engine.ReloadAfterBackupRestore(restored);
        toast.Invoke(Strings.T("msg.restoredBackup"), false);
        _main?.Canvas.Relayout();
    }

    public void OpenDataFolder() => OpenUrl(Store.Root);

    public void OpenLog()
    {
        var f = Log.FilePath;
        // Opens the current log file when it exists on disk, otherwise the logs folder.
        if (f != null && File.Exists(f)) OpenUrl(f); else OpenUrl(Store.LogsDir);
    }

    public static void OpenUrl(string target)
    {
        // Shell execution opens a folder, file or URL in its default handler; failures are logged,
        // not thrown.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("Open failed: " + e.Message); }
    }

    public void DialogOpening() => _dialogs++;
    /// <summary>
    /// Clamped at zero, so an extra DialogClosed cannot make the count negative.
    /// </summary>
    public void DialogClosed() => _dialogs = Math.Max(0, _dialogs - 1);

    public void TrimMemory()
    {
        // A non-blocking optimized gen-2 collection; then -1 for both sizes asks Windows to trim
        // as much of the working set as it can. Errors are ignored.
        GC.Collect(2, GCCollectionMode.Optimized, blocking: false);
        try { Win32.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); }
        catch { }
    }

    // ----- exit & second instance -------------------------------------------------

    private void WaitForSignals()
    {
        // Index 0 is the exit event and 1 the show event, matching the checks below. An exit
        // signal posts ExitApp and ends the loop; a show signal posts OpenMain(0) and keeps
        // waiting. A WaitAny failure or the Exiting flag also ends the thread.
        var handles = new WaitHandle[] { _exitEvent, _showEvent };
        while (true)
        {
            int which;
            try { which = WaitHandle.WaitAny(handles); }
            catch { break; }
            if (Exiting) return;
            try
            {
                // BeginInvoke only posts to the UI thread, so this thread never blocks on UI work.
                if (which == 0) { _invoker.BeginInvoke(new Action(ExitApp)); break; }
                _invoker.BeginInvoke(new Action(() => OpenMain(0)));
            }
            catch (InvalidOperationException) { break; }   // invoker disposed at shutdown
        }
    }

    /// <summary>
    /// Runs once; later calls return at once. A failed settings save is ignored so teardown always
    /// continues, and the tray is hidden before disposal so the icon leaves the notification area
    /// right away.
    /// </summary>
    public void ExitApp()
    {
        if (Exiting) return;
        Exiting = true;
        Log.Write("Exiting");
        try { Engine.SaveSettings(); } catch { }
        Engine.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        _sysWindow?.DestroyHandle();
        _flyout?.Dispose();
        if (_main != null) { _main.Close(); _main.Dispose(); }
        // Wakes the signal thread, which sees Exiting and returns. After an exit signal that thread
        // has ended already, and a set event would be left for the next copy to consume. Errors are
        // swallowed because the handle may already be closed at this point.
        if (_eventThread?.IsAlive == true) try { _exitEvent?.Set(); } catch { }
        // Ends the message loop that runs this ApplicationContext.
        ExitThread();
    }

    // ----- messages the host window receives ----------------------------------------

    /// <summary>Dedicated, never visible window for window-messages and session notifications.</summary>
    private sealed class SystemEventsWindow : NativeWindow
    {
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same name in every process, so this
        /// matches the message sent when the taskbar is recreated; 0 means registration failed.
        /// </summary>
        public static readonly int TaskbarCreated = (int)Win32.RegisterWindowMessage("TaskbarCreated");
        private readonly AppController _owner;

        public SystemEventsWindow(AppController owner)
        {
            _owner = owner;
            CreateHandle(new CreateParams
            {
                Caption = "IconLock.SystemEvents",
                Style = 0,                       // never visible
                ExStyle = 0x00000080             // WS_EX_TOOLWINDOW
            });
            Win32.WTSRegisterSessionNotification(Handle, 0);   // NOTIFY_FOR_THIS_SESSION
        }

        /// <summary>
        /// Handling errors are logged and swallowed so the message still reaches base.WndProc for
        /// default processing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            try { _owner.OnSystemMessage(ref m); }
            catch (Exception e) { Log.Write("System message handling failed: " + e.Message); }
            base.WndProc(ref m);
        }

        public override void DestroyHandle()
        {
            // Unregisters while the handle still exists, before the base class destroys it.
            if (Handle != IntPtr.Zero) Win32.WTSUnRegisterSessionNotification(Handle);
            base.DestroyHandle();
        }
    }

    /// <summary>
    /// Turns window messages into engine notifications for display and work-area changes, resume
    /// from sleep, session events and taskbar recreation; light/dark switches go to Theme.
    /// </summary>
    internal void OnSystemMessage(ref Message m)
    {
        const int WM_DISPLAYCHANGE = 0x007E, WM_SETTINGCHANGE = 0x001A,
                  WM_POWERBROADCAST = 0x0218, WM_WTSSESSION_CHANGE = 0x02B1;
        switch (m.Msg)
        {
            case WM_DISPLAYCHANGE:
                Engine.NotifyDisplayChanged("WM_DISPLAYCHANGE");
                break;
            case WM_SETTINGCHANGE:
                // For WM_SETTINGCHANGE, wParam carries the changed system parameter and lParam may
                // point to a section name.
                if ((int)m.WParam == Win32.SPI_SETWORKAREA)
                    Engine.NotifyDisplayChanged("work area");
                // Light/dark switch.
                else if (m.LParam != IntPtr.Zero && Marshal.PtrToStringUni(m.LParam) == "ImmersiveColorSet")
                    Theme.SystemThemeMaybeChanged();
                break;
            case WM_POWERBROADCAST when (int)m.WParam is Win32.PBT_APMRESUMEAUTOMATIC or Win32.PBT_APMRESUMESUSPEND:
                Engine.NotifyResumeOrUnlock("resume from sleep");
                break;
            // Only these four session-change codes reach the engine, and the code goes into the
            // reason text, e.g. "session 8".
            case WM_WTSSESSION_CHANGE when (int)m.WParam is 1 or 3 or 5 or 8:
                Engine.NotifyResumeOrUnlock($"session {(int)m.WParam}");
                break;
            default:
                // Explorer shell restart (taskbar recreated).
                if (m.Msg == SystemEventsWindow.TaskbarCreated && m.Msg != 0)
                    Engine.NotifyExplorerRestarted();
                break;
        }
    }

    // ----- context-menu renderer ------------------------------------------------------

    private sealed class TrayRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The colour table reads Theme.P on each access, so colours follow the current theme.
        /// </summary>
        public TrayRenderer() : base(new Colors()) => RoundedEdges = true;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items use the faint colour.
            e.TextColor = e.Item.Enabled ? Theme.P.Ink : Theme.P.Faint;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // A small dot instead of the check mark.
            var g = e.Graphics;
            Draw.Setup(g);
            var r = e.ImageRectangle;
            // An 8×8 box centred in the check area: a 16×16 rectangle at (2,3) gives (6,7,8,8),
            // with a glow 6 px wider on each side. Base is not called, so the standard check mark
            // never draws.
            var bounds = new RectangleF(r.X + r.Width / 2f - 4, r.Y + r.Height / 2f - 4, 8, 8);
            Draw.Glow(g, RectangleF.Inflate(bounds, 6, 6), Theme.P.On, 120);
            Draw.Fill(g, bounds, 4, Theme.P.On);
        }

        private sealed class Colors : ProfessionalColorTable
        {
            /// <summary>
            /// Image-margin and light separator colours reuse this background so the margin blends
            /// in; transparent check backgrounds leave only the dot visible.
            /// </summary>
            public override Color ToolStripDropDownBackground => Theme.P.Dark ? Color.FromArgb(19, 21, 32) : Color.White;
            public override Color ImageMarginGradientBegin => ToolStripDropDownBackground;
            public override Color ImageMarginGradientMiddle => ToolStripDropDownBackground;
            public override Color ImageMarginGradientEnd => ToolStripDropDownBackground;
            public override Color MenuBorder => Theme.P.Dark ? Color.FromArgb(42, 46, 64) : Color.FromArgb(213, 218, 230);
            public override Color MenuItemBorder => Color.Transparent;
            public override Color MenuItemSelected => Theme.P.Dark ? Color.FromArgb(30, 34, 51) : Color.FromArgb(236, 242, 255);
            public override Color SeparatorDark => MenuBorder;
            public override Color SeparatorLight => ToolStripDropDownBackground;
            public override Color CheckBackground => Color.Transparent;
            public override Color CheckSelectedBackground => Color.Transparent;
            public override Color CheckPressedBackground => Color.Transparent;
        }
    }
}
