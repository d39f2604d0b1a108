/*
 * Runs the program's jobs end to end through LockEngine and AppController against a desktop held
 * in a JSON file, which each test copies into its own temp folder and names in ICONLOCK_DESKTOP.
 * Every test body runs on one shared STA thread with a WinForms message loop, because the file
 * watch in Win32 uses a WinForms timer, which ticks only through the message loop of the thread
 * that created it. Desk edits the file as Windows or the user would, DeskIcon reads an icon back,
 * Saved captures and commits a layout, and Locked waits until the lock has settled. Until polls by
 * awaiting, so the loop keeps pumping while a test waits.
 */
using System.Diagnostics;
using System.Windows.Forms;
using IconLock.Core;
using IconLock.Engine;
using IconLock.Native;
using IconLock.UI;
using Xunit;

namespace IconLock.Tests;

/// <summary>The program's jobs through LockEngine and AppController, on the stand-in desktop.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh folder for its desktop file
    /// and its data.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "iconlock-job-" + Guid.NewGuid().ToString("N"));
    private string DataRoot => Path.Combine(_dir, "data");

    public JobTests()
    {
        Directory.CreateDirectory(_dir);
        var desktop = Path.Combine(_dir, "desktop.json");
        // The desktop.json copied into the test output is the starting desktop. Tests change only
        // their own copy.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop.json"), desktop);
        // The variable is process-wide. The assembly attribute in LayoutLogicTests turns off
        // parallel runs, so no two tests set it at once.
        Environment.SetEnvironmentVariable("ICONLOCK_DESKTOP", desktop);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    // ----- helpers ---------------------------------------------------------------

    /// <summary>Runs the body on one long-lived UI thread with a message loop, as the program runs.</summary>
    private static void OnUi(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // Post queues the body on the UI thread's loop. Its awaits resume there through the
        // WindowsFormsSynchronizationContext, as they would in the program.
        UiThread.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        // A body that hangs fails the test after 40 seconds instead of blocking the run.
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(40)), "timed out");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Static, so a single UI thread serves every test in the class. It is started on first use.
    /// </summary>
    private static readonly SynchronizationContext UiThread = StartUiThread();

    private static SynchronizationContext StartUiThread()
    {
        SynchronizationContext? context = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The context has to be created on this thread so that Post delivers to this thread's
            // loop. It is assigned before ready.Set, so the caller reads a non-null value.
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            // Run with no form pumps messages until the process ends. IsBackground lets the test
            // process exit regardless.
            Application.Run();
        }) { IsBackground = true };
        // WinForms requires a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    /// <summary>
    /// Checks every 50 ms and throws after ms milliseconds (10 s by default). Awaiting Task.Delay
    /// hands control back to the message loop, so timer ticks and hook callbacks can run between
    /// checks.
    /// </summary>
    private static async Task Until(Func<bool> condition, int ms = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > ms) throw new TimeoutException("condition not reached");
            await Task.Delay(50);
        }
    }

    private LockEngine Engine(Action<AppSettings>? change = null)
    {
        // Each call opens a new DataStore on the same DataRoot, so a second Engine sees what an
        // earlier one saved, as after a restart.
        var store = new DataStore(DataRoot);
        var settings = store.LoadSettings();
        // change lets a test adjust the loaded settings, such as the restore delay, before the
        // engine is built.
        change?.Invoke(settings);
        return new LockEngine(store, settings);
    }

    /// <summary>
    /// Load, change and save. The Win32 poll then sees the changed file text and raises the reorder
    /// event, as a change made by Explorer would.
    /// </summary>
    private static void Desk(Action<DesktopFile> change)
    {
        var file = DesktopFile.Load();
        change(file);
        file.Save();
    }

    private static LiveIcon DeskIcon(string key) => DesktopFile.Load().Desktop.Icons.Single(i => i.Key == key);

    private static async Task<DesktopLayout> Saved(LockEngine e)
    {
        // Only the middle value of the prepared tuple, the layout, is committed and returned.
        var (_, layout, _) = await e.PrepareSaveAsync();
        e.CommitSave(layout);
        return layout;
    }

    /// <summary>An engine with a saved layout, its lock on and settled, restoring after the delay.</summary>
    private async Task<LockEngine> Locked(int delaySeconds = 1)
    {
        var e = Engine(s => s.RestoreDelaySeconds = delaySeconds);
        await Saved(e);
        e.Enable(true);
        // Enable alone does not make the state Locked at once, so the helper waits for it.
        await Until(() => e.State == LockState.Locked);
        return e;
    }

    /// <summary>A preview AppController, as the save and restore buttons call it, with the toasts it shows.</summary>
    private async Task WithApp(Func<AppController, Action<string, bool>, List<(string, bool)>, Task> body)
    {
        var app = new AppController(false, DataRoot, preview: true);
        // Each toast is recorded as (text, isError) through the callback passed to the body.
        var toasts = new List<(string, bool)>();
        try { await body(app, (text, error) => toasts.Add((text, error)), toasts); }
        finally { app.ExitApp(); }
    }

    // ----- 1. start, 7. monitors ---------------------------------------------------

    [Fact]
    public void FirstStart_CapturesTheDesktop_OnceOnly_AndListsTheMonitors() => OnUi(async () =>
    {
        using var e = Engine();
        var first = await e.InitialCaptureAsync();

        // The desktop file starts with seven icons on two monitors, all taken into the first
        // layout and one known configuration.
        Assert.Equal(7, first!.Count);
        Assert.Equal(7, e.CurrentLayout!.Icons.Count);
        Assert.Equal(["Monitor A", "Monitor B"], e.Monitors.Select(m => m.Name));
        Assert.Single(new DataStore(DataRoot).LoadKnownConfigurations());
        // Once a configuration is known, a second first capture returns null and saves nothing.
        Assert.Null(await e.InitialCaptureAsync());
    });

    [Fact]
    public void AfterSignIn_TheLayoutIsPutBack_OnceTheDesktopIsStable() => OnUi(async () =>
    {
        using var e = Engine();
        await Saved(e);
        // Moves the first icon to Y 800. Its saved Y is 2.
        Desk(f => f.Desktop.Icons[0].Y = 800);

        await e.AutoRestoreAfterLogonAsync();

        Assert.Equal(2, DesktopFile.Load().Desktop.Icons[0].Y);
        // One icon was out of place, so one was restored.
        Assert.Equal(1, e.RestoredCount);
    });

    // ----- 2. save ---------------------------------------------------------------------

    [Fact]
    public void Save_StoresTheLayout_KeepsTheOldFileAsBackup_AndRefusesAnEmptyDesktop() => OnUi(() => WithApp(async (app, toast, toasts) =>
    {
        // The first save takes all seven icons. Removing one and saving again gives the
        // "msg.saved" toast as the second toast.
        await app.SaveAsync(null, toast);
        Desk(f => f.Desktop.Icons.RemoveAt(6));
        await app.SaveAsync(null, toast);

        Assert.Equal((Strings.F("msg.saved", 6, 2), false), toasts[1]);
        using (var restarted = Engine()) Assert.Equal(6, restarted.CurrentLayout!.Icons.Count);
        var backups = new DataStore(DataRoot).ListBackups();
        // The newest backup is the seven-icon file replaced by the second save.
        Assert.Equal(7, backups.First().IconCount);

        Desk(f => f.Desktop.Icons.Clear());
        // An empty desktop is refused with an error toast; the six-icon layout stays stored and no
        // new backup file appears.
        await app.SaveAsync(null, toast);
        Assert.Equal((Strings.T("msg.saveEmpty"), true), toasts[2]);
        using (var restarted = Engine()) Assert.Equal(6, restarted.CurrentLayout!.Icons.Count);
        Assert.Equal(backups.Count, new DataStore(DataRoot).ListBackups().Count);
    }));

    // ----- 3. restore ------------------------------------------------------------------

    [Fact]
    public void Restore_PutsAMovedIconBack_AndSaysSo_ThenFindsEverythingInPlace() => OnUi(() => WithApp(async (app, toast, toasts) =>
    {
        await Saved(app.Engine);
        // Moves Notes.txt away from its saved place (21, 202).
        Desk(f => { var i = f.Desktop.Icons.Single(x => x.Key == "Notes.txt"); i.X = 700; i.Y = 500; });

        await app.RestoreAsync(null, toast);
        Assert.Equal((21, 202), (DeskIcon("Notes.txt").X, DeskIcon("Notes.txt").Y));
        // The second restore finds every icon in place, which gives the "msg.nothing" toast.
        await app.RestoreAsync(null, toast);

        Assert.Equal([(Strings.F("msg.restored", 1), false), (Strings.T("msg.nothing"), false)], toasts);
    }));

    [Fact]
    public void Restore_OnAnUnknownMonitorSet_OnlyMovesIconsOnMatchingMonitors_WhenAllowed() => OnUi(async () =>
    {
        using var e = Engine();
        await Saved(e);
        Desk(f =>
        {
            // Monitor B gets another size, so the monitor set no longer matches the saved one.
            // Every icon is also pushed 300 px down.
            f.Monitors[1].Bounds = RectI.FromSize(1920, 0, 2560, 1440);
            foreach (var i in f.Desktop.Icons) i.Y += 300;
        });

        // With the set changed, no restore is done. Only monitor A still matches, and the plan
        // covers its five icons.
        var (asked, plan, matching) = await e.RestoreNowAsync(false);
        Assert.False(asked.Success);
        Assert.Equal(1, matching);
        Assert.Equal(5, plan.Moves.Count);               // the icons of monitor A
        Assert.Equal(502, DeskIcon("Notes.txt").Y);       // nothing moved before the user agrees

        var done = await e.ApplyPartialAsync(plan);
        Assert.Equal(5, done.Count);
        // Notes.txt on A returns to 202; Budget.xlsx stays at 302, 300 below its start, since its
        // monitor changed.
        Assert.Equal((202, 302), (DeskIcon("Notes.txt").Y, DeskIcon("Budget.xlsx").Y));
    });

    [Fact]
    public void Restore_ReportsAutoArrange_AndAnUnreachableDesktop() => OnUi(async () =>
    {
        using var e = Engine();
        await Saved(e);
        Desk(f => f.Desktop.AutoArrange = true);
        Assert.Equal(Strings.T("msg.autoArrange"), (await e.RestoreNowAsync(false)).result.Message);

        // Invalid JSON makes the desktop file unreadable, which ReadSnapshot meets by throwing.
        // The engine reports this with the "msg.explorer" text, so the test compares only the
        // fixed part before the argument.
        File.WriteAllText(DesktopFile.FilePath, "not json");
        var (unreachable, _, _) = await e.RestoreNowAsync(false);
        Assert.False(unreachable.Success);
        Assert.StartsWith(Strings.F("msg.explorer", "").Trim(), unreachable.Message);
    });

    // ----- 4. the lock -----------------------------------------------------------------

    [Fact]
    public void Lock_PutsAnIconThatWindowsMovedBack_AfterTheDelay() => OnUi(async () =>
    {
        // Five-second delay: three seconds after the move the icon is still pending at 900, and it
        // is put back to 21 only after the full delay.
        using var e = await Locked(delaySeconds: 5);

        // The file change raises the reorder event, and the engine sees the deviation and goes to
        // Pending.
        Desk(f => f.Desktop.Icons[0].X = 900);
        await Until(() => e.State == LockState.Pending);
        await Task.Delay(3000);
        Assert.Equal((LockState.Pending, 900), (e.State, DesktopFile.Load().Desktop.Icons[0].X));

        await Until(() => e.RestoredCount == 1);
        Assert.Equal(21, DesktopFile.Load().Desktop.Icons[0].X);
    });

    [Fact]
    public void Lock_WaitsWhileAButtonIsHeld() => OnUi(async () =>
    {
        using var e = await Locked();

        // With ButtonDown set, Win32.MouseButtonDown reports a held button. The engine goes to
        // Dragging and, 1.5 s later, past the one-second delay, has still not moved the icon.
        Desk(f => { f.ButtonDown = true; f.Desktop.Icons[0].X = 900; });
        await Until(() => e.State == LockState.Dragging);
        await Task.Delay(1500);
        Assert.Equal(900, DesktopFile.Load().Desktop.Icons[0].X);
    });

    [Fact]
    public void Lock_AdoptsTheUsersOwnDrag_AndNewIcons() => OnUi(async () =>
    {
        using var e = await Locked();

        // A selected icon that moved and a newer MouseUpUtc make the poll send WM_LBUTTONUP while
        // the desktop is reported as the foreground window, which the engine treats as the user's
        // own drag. Setup.lnk is an icon not yet in the layout.
        Desk(f =>
        {
            var notes = f.Desktop.Icons.Single(i => i.Key == "Notes.txt");
            notes.X = 600;
            notes.Selected = true;
            f.MouseUpUtc = DateTime.UtcNow;
            f.Desktop.Icons.Add(new LiveIcon { Key = "Setup.lnk", Name = "Setup", X = 96, Y = 102 });
        });
        // Both the new icon and the dragged position are taken into the current layout.
        await Until(() => e.CurrentLayout!.Icons.Any(i => i.Key == "Setup.lnk")
                          && e.CurrentLayout.Icons.Single(i => i.Key == "Notes.txt").X == 600);
        await Task.Delay(1500);
        Assert.Equal(600, DeskIcon("Notes.txt").X);     // adopted, not put back
    });

    [Fact]
    public void Lock_DropsAnIconGoneForThreeChecks_AndSettlesOnAMonitorChange() => OnUi(async () =>
    {
        using var e = Engine();
        await Saved(e);
        Desk(f => f.Desktop.Icons.RemoveAll(i => i.Key == "Photos"));
        // At most six checks. The engine drops an icon only after it has been missing for several
        // checks in a row, three by the test's name.
        for (int n = 0; n < 6 && e.CurrentLayout!.Icons.Any(i => i.Key == "Photos"); n++) await e.CheckAsync();
        Assert.DoesNotContain(e.CurrentLayout!.Icons, i => i.Key == "Photos");

        // Removing monitor B changes the monitor set, so the next check leaves the engine Waiting.
        Desk(f => f.Monitors.RemoveAt(1));
        await e.CheckAsync();
        Assert.Equal(LockState.Waiting, e.State);
    });

    // ----- 5. profiles, 6. saved configurations, 9. backups --------------------------------

    [Fact]
    public void Profiles_AddRenameSwitchDelete_ButNeverTheLast() => OnUi(async () =>
    {
        using (var e = Engine())
        {
            // The first profile, named "Standaard" as the second engine shows.
            var standard = e.ActiveProfile;
            await Saved(e);
            var work = e.AddProfile("Work");
            Assert.Same(work, e.ActiveProfile);
            // A new profile becomes active and has no layout yet.
            Assert.Null(e.CurrentLayout);
            e.RenameProfile(work, "Office");
            e.SelectProfile(standard);
            Assert.NotNull(e.CurrentLayout);
        }
        using (var again = Engine())
        {
            // A new engine reads the profiles back from disk, with the rename kept.
            Assert.Equal(["Standaard", "Office"], again.Profiles.Select(p => p.Name));
            Assert.True(again.DeleteProfile(again.Profiles[1]));
            // Deleting the one remaining profile is refused and returns false.
            Assert.False(again.DeleteProfile(again.Profiles[0]));
            Assert.Single(again.Profiles);
        }
    });

    [Fact]
    public void DeletingASavedConfiguration_AndRestoringABackup_BringsItBack() => OnUi(async () =>
    {
        var store = new DataStore(DataRoot);
        using var e = new LockEngine(store, store.LoadSettings());
        var layout = await Saved(e);
        e.DeleteConfigLayout(layout.ConfigKey);
        // The profile had only the one layout just saved, so none is left.
        Assert.Empty(e.ActiveProfile.Layouts);

        // Picks a backup that still holds the one layout that was deleted.
        var backup = store.ListBackups(e.ActiveProfile.Id).First(b => b.LayoutCount == 1);
        // RestoreBackup returns the restored profile, which the engine then reloads.
        e.ReloadAfterBackupRestore(store.RestoreBackup(backup)!);
        Assert.Equal(7, e.CurrentLayout!.Icons.Count);
    });

    // ----- 8. settings -------------------------------------------------------------------

    [Fact]
    public void Settings_AreAppliedAtOnce_AndKeptOverARestart() => OnUi(() =>
    {
        var app = new AppController(false, DataRoot, preview: true);
        try
        {
            // Each setter applies its value at once. Theme.P and Strings show the effect before
            // any restart.
            app.SetDelay(5);
            app.SetSetting(s => s.AdoptNewIcons = false);
            app.SetTheme("light");
            app.SetLanguage("en");
            Assert.False(Theme.P.Dark);
            Assert.Equal("Locked", Strings.T("state.locked"));
            // The error callback throws, so any failure to change the Windows start entry fails
            // the test.
            app.SetStartWithWindows(true, (m, _) => throw new Exception(m));
            Assert.True(app.StartWithWindows);
            app.SetStartWithWindows(false, (m, _) => throw new Exception(m));
            Assert.False(app.StartWithWindows);

            // A new store reads the settings file, so the four values were saved to disk.
            var kept = new DataStore(DataRoot).LoadSettings();
            Assert.Equal((5, false, "light", "en"), (kept.RestoreDelaySeconds, kept.AdoptNewIcons, kept.Theme, kept.Language));
        }
        finally
        {
            app.ExitApp();
            // Theme and Strings are static. They are set back to dark and Dutch so later tests
            // start from the same state.
            Theme.Apply("dark");
            Strings.Language = "nl";
        }
        return Task.CompletedTask;
    });
}
