/*
 * Keeps desktop icons at the positions saved for the current monitor configuration, and moves them
 * back when they drift. Layouts live in profiles, keyed by a configuration key computed from the
 * enumerated monitors, and CurrentLayout selects the one matching ConfigKey. Several sources can
 * trigger a check: a WinEvent hook on Explorer's desktop list view, a low-level mouse hook, a 2 s
 * safety timer, and display or session notifications. Most of them funnel into ScheduleCheck,
 * which arms one one-shot timer whose tick runs CheckAsync. A check reads a snapshot through
 * ShellWorker, plans moves with LayoutLogic, updates the layout for stale, new or user-moved
 * icons, waits for stable positions plus RestoreDelaySeconds, and then ApplyAsync moves the icons
 * and VerifyAsync feeds LoopGuard. The fields _previous, _deviationSince and _settleUntil carry
 * this progress between checks, and Settle, saves and restores reset them.
 */
using System.Runtime.InteropServices;
using IconLock.Core;
using IconLock.Native;

namespace IconLock.Engine;

/// <summary>
/// Dispose must run to remove the global mouse hook and the WinEvent hook and to stop both timers.
/// </summary>
internal sealed class LockEngine : IDisposable
{
    private readonly DataStore _store;
    /// <summary>
    /// Every desktop read and move runs as a lambda through _worker.Run; ResetAsync drops its
    /// connection after Explorer restarts.
    /// </summary>
    private readonly ShellWorker _worker = new();
    /// <summary>
    /// Supplies the Blocked set used in planning, records per-icon verify results, and throttles
    /// restores through TryRegisterRestore; it is reset on enable, save, profile change, manual
    /// restore and resume.
    /// </summary>
    private readonly LoopGuard _guard = new();
    /// <summary>
    /// Both callbacks are held in fields so the delegates stay reachable while native code holds
    /// pointers to them; a temporary delegate could be collected while the hook is still installed.
    /// </summary>
    private readonly Win32.WinEventDelegate _winEventProc;
    private readonly Win32.LowLevelMouseProc _mouseProc;
    /// <summary>
    /// Used as a one-shot: its tick stops it before running CheckAsync, and ScheduleCheck re-arms
    /// it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _checkTimer = new();
    /// <summary>
    /// Polls every 2 s while the lock is on, so checks still happen when no hook event arrives or
    /// the WinEvent hook could not be installed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _safetyTimer = new() { Interval = 2000 };

    private IntPtr _winEventHook;
    private IntPtr _mouseHook;
    /// <summary>
    /// Together with _hookedListView, this identifies the process and window the WinEvent hook
    /// watches, so EnsureWinEventHookAsync can skip reinstalling it when nothing changed.
    /// </summary>
    private uint _hookedPid;
    private IntPtr _hookedListView;

    /// <summary>
    /// _checking prevents overlapping checks; _checkQueued remembers a request that arrived during
    /// a check and becomes a 300 ms reschedule in CheckAsync's finally block.
    /// </summary>
    private bool _checking;
    private bool _checkQueued;
    /// <summary>
    /// Time of the first stable reading that still needed moves; the restore delay counts from
    /// here, and the field is null again after any unstable reading, settle, save or restore.
    /// </summary>
    private DateTime? _deviationSince;
    /// <summary>
    /// Checks before this time only reschedule themselves; Settle only ever moves it later.
    /// </summary>
    private DateTime _settleUntil = DateTime.MinValue;
    /// <summary>
    /// The last configuration written to the store, so each new key is recorded once rather than on
    /// every check.
    /// </summary>
    private string _lastConfigKey = "";
    /// <summary>
    /// Baseline snapshot for stability comparisons; while it is null, the next check cannot treat
    /// positions as stable and only stores its own read here.
    /// </summary>
    private DesktopSnapshot? _previous;
    /// <summary>
    /// Stamped by the mouse hook and handed to UserMovedKeys with an 8 s window.
    /// </summary>
    private DateTime? _lastDesktopRelease;
    private bool _disposed;

    public AppSettings Settings { get; }
    public List<LayoutProfile> Profiles { get; private set; }
    public LayoutProfile ActiveProfile { get; private set; }
    public LockState State { get; private set; } = LockState.Off;
    public int RestoredCount { get; private set; }
    public int LiveIconCount { get; private set; }
    public List<MonitorInfo> Monitors { get; private set; } = [];
    public string ConfigKey { get; private set; } = "";
    public string Detail { get; private set; } = "";
    public DateTime? LastRestoreUtc { get; private set; }
    public DesktopSnapshot? LastSnapshot => _previous;

    /// <summary>
    /// Automatic layout edits request a backup at most once per 10 minutes; the two paths that edit
    /// layouts automatically share this timestamp.
    /// </summary>
    private DateTime _lastAutoBackup = DateTime.MinValue;
    // Number of consecutive checks each layout icon has been missing from the desktop
    private readonly Dictionary<string, int> _missingCounter = new(StringComparer.Ordinal);

    public event Action? Changed;
    public event Action<string>? Notify;

    /// <summary>
    /// Loads the profiles, creating and saving a default one when none exist, so Profiles is never
    /// empty afterwards; hooks and timers start only in Start or Enable.
    /// </summary>
    public LockEngine(DataStore store, AppSettings settings)
    {
        _store = store;
        Settings = settings;
        Profiles = store.LoadProfiles();
        if (Profiles.Count == 0)
        {
            var p = new LayoutProfile { Id = DataStore.NewProfileId(), Name = Strings.T("profile.default"), CreatedUtc = DateTime.UtcNow };
            store.SaveProfile(p, backup: false);
            Profiles.Add(p);
        }
        // If the stored id matches no profile, the first profile is used, and the next line writes
        // its id back so the settings agree.
        ActiveProfile = Profiles.FirstOrDefault(p => p.Id == settings.ActiveProfileId) ?? Profiles[0];
        settings.ActiveProfileId = ActiveProfile.Id;

        _winEventProc = OnWinEvent;
        _mouseProc = OnMouse;
        // CheckAsync is not awaited here; it catches and logs its own failures.
        _checkTimer.Tick += (_, _) => { _checkTimer.Stop(); CheckAsync(); };
        // Calls CheckAsync directly instead of going through ScheduleCheck; if a check is already
        // running, this only sets _checkQueued.
        _safetyTimer.Tick += (_, _) => { if (Settings.LockEnabled) CheckAsync(); };

        // Fills Monitors and ConfigKey so CurrentLayout is valid before Start runs.
        RefreshMonitors(true);
    }

    /// <summary>
    /// Null when the active profile has no layout for the current monitor configuration key.
    /// </summary>
    public DesktopLayout? CurrentLayout =>
        ActiveProfile.Layouts.TryGetValue(ConfigKey, out var l) ? l : null;

    /// <summary>
    /// After autostart, checks are held back for 6 s; Enable is called with persist false because
    /// the flag was just read from the stored settings.
    /// </summary>
    public void Start(bool fromAutostart)
    {
        if (fromAutostart) Settle(TimeSpan.FromSeconds(6)); // Explorer usually needs a moment to build the desktop
        if (Settings.LockEnabled) { Enable(true, persist: false); }
        else SetState(LockState.Off);
    }

    /// <summary>
    /// Turning the lock on installs the mouse hook, starts the safety poll and runs a first check
    /// after 200 ms; turning it off removes both hooks and stops both timers.
    /// </summary>
    public void Enable(bool on, bool persist = true)
    {
        Settings.LockEnabled = on;
        if (persist) SaveSettings();
        // Clears pause and blocked-icon history, so an earlier loop does not carry over into the
        // new session.
        _guard.Reset();
        _deviationSince = null;
        if (on)
        {
            InstallMouseHook();
            _safetyTimer.Start();
            SetState(LockState.Waiting);
            ScheduleCheck(TimeSpan.FromMilliseconds(200));
        }
        else
        {
            RemoveHooks();
            _safetyTimer.Stop();
            _checkTimer.Stop();
            SetState(LockState.Off);
        }
        Log.Write("Lock " + (on ? "enabled" : "disabled"));
    }

    public void SaveSettings()
    {
        try { _store.SaveSettings(Settings); }
        catch (Exception ex) { Log.Write("Saving settings failed: " + ex.Message); }
    }

    // Events that tell us what happened to the desktop
    public void NotifyDisplayChanged(string reason)
    {
        Log.Write("Display/environment change: " + reason);
        Settle(TimeSpan.FromSeconds(3)); // Explorer needs a moment to settle on resolution/DPI changes
    }

    /// <summary>
    /// SafeReset runs without being awaited, and its failures are only logged; the WinEvent hook is
    /// recreated by the next successful check.
    /// </summary>
    public void NotifyExplorerRestarted()
    {
        Log.Write("Explorer restarted (TaskbarCreated)");
        RemoveWinEventHook();          // the old hook died or points at a dead process
        _ = SafeReset();               // drop the COM connection and session hook
        Settle(TimeSpan.FromSeconds(6)); // the desktop takes a moment to rebuild
    }

    public void NotifyResumeOrUnlock(string reason)
    {
        Log.Write("Session event: " + reason);
        Settle(TimeSpan.FromSeconds(5)); // monitors wake up late and re-announce after the first settings change
    }

    private async Task SafeReset()
    {
        try { await _worker.ResetAsync(); }
        catch (Exception ex) { Log.Write("Reset failed: " + ex.Message); }
    }

    // Leave the desktop alone for a while (monitor transition ringing, Explorer still rebuilding, layout just changed)
    private void Settle(TimeSpan span)
    {
        var until = DateTime.UtcNow + span;
        if (until > _settleUntil) _settleUntil = until;
        // Clearing the baseline forces fresh readings to agree before anything counts as stable.
        _previous = null;
        _deviationSince = null;
        if (Settings.LockEnabled)
        {
            SetState(LockState.Waiting);
            ScheduleCheck(span + TimeSpan.FromMilliseconds(100));
        }
    }

    // Profiles and layouts
    public void SelectProfile(LayoutProfile profile)
    {
        ActiveProfile = profile;
        Settings.ActiveProfileId = profile.Id;
        SaveSettings();
        _guard.Reset();
        _previous = null;
        Changed?.Invoke();
        if (Settings.LockEnabled) ScheduleCheck(TimeSpan.FromMilliseconds(300));
    }

    /// <summary>
    /// The new profile is saved empty without a backup and becomes active immediately.
    /// </summary>
    public LayoutProfile AddProfile(string name)
    {
        var p = new LayoutProfile { Id = DataStore.NewProfileId(), Name = name, CreatedUtc = DateTime.UtcNow };
        _store.SaveProfile(p, backup: false);
        Profiles.Add(p);
        SelectProfile(p);
        return p;
    }

    public void RenameProfile(LayoutProfile p, string name)
    {
        p.Name = name;
        _store.SaveProfile(p, backup: true);
        Changed?.Invoke();
    }

    /// <summary>
    /// Refuses to delete the last profile and returns false; deleting the active one switches to
    /// the first remaining profile, so Changed can fire twice.
    /// </summary>
    public bool DeleteProfile(LayoutProfile p)
    {
        if (Profiles.Count <= 1) return false;
        _store.DeleteProfile(p);
        Profiles.Remove(p);
        if (ReferenceEquals(ActiveProfile, p)) SelectProfile(Profiles[0]);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Prefers the reloaded profile with the same id, then the first loaded one, then the passed
    /// object itself, which is added to the list so the selection always lives in Profiles.
    /// </summary>
    public void ReloadAfterBackupRestore(LayoutProfile restored)
    {
        Profiles = _store.LoadProfiles();
        var match = Profiles.FirstOrDefault(x => x.Id == restored.Id) ?? Profiles.FirstOrDefault() ?? restored;
        if (!Profiles.Contains(match)) Profiles.Add(match);
        SelectProfile(match);
    }

    /// <summary>
    /// Saves with a backup and notifies only when a layout for that key actually existed.
    /// </summary>
    public void DeleteConfigLayout(string configKey)
    {
        if (ActiveProfile.Layouts.Remove(configKey))
        {
            _store.SaveProfile(ActiveProfile, backup: true);
            Changed?.Invoke();
        }
    }

    // Save current layout
    // Returns the captured layout together with a verdict; the UI decides how to proceed
    public async Task<(OperationResult, DesktopLayout, SaveVerdict)> PrepareSaveAsync()
    {
        RefreshMonitors(true);
        DesktopSnapshot snap;
        try { snap = await _worker.Run(s => s.ReadSnapshot()); }
        catch (Exception ex) { return (new OperationResult(false, Strings.F("msg.explorer", ex.Message), 0), null, SaveVerdict.Empty); }

        var layout = LayoutLogic.BuildLayout(snap, Monitors, "manual");
        var verdict = SaveGuard.Evaluate(CurrentLayout, layout.Icons.Count);
        return (new OperationResult(true, ""), layout, verdict);
    }

    /// <summary>
    /// Stores the layout under its own ConfigKey, which was taken when it was captured, writes a
    /// last-good copy, and clears the guard, the deviation timer and the baseline so the next check
    /// starts fresh.
    /// </summary>
    public OperationResult CommitSave(DesktopLayout layout)
    {
        ActiveProfile.Layouts[layout.ConfigKey] = layout;
        _store.SaveProfile(ActiveProfile, backup: true);
        _store.SaveLastGood(ActiveProfile.Id, layout);
        _guard.Reset();
        _deviationSince = null;
        _previous = null;
        Log.Write($"Layout saved: {layout.Icons.Count} icons, config {layout.ConfigKey} ({layout.ConfigLabel})");
        Changed?.Invoke();
        if (Settings.LockEnabled) ScheduleCheck(TimeSpan.FromMilliseconds(500));
        return new OperationResult(true, Strings.F("msg.saved", layout.Icons.Count, layout.Monitors.Count), layout.Icons.Count);
    }

    /// <summary>
    /// partialPlan is returned only when no layout fits the current configuration and allowPartial
    /// is false, so the caller can ask first and then use ApplyPartialAsync.
    /// </summary>
    public async Task<(OperationResult result, RestorePlan partialPlan, int partialMatch)> RestoreNowAsync(bool allowPartial)
    {
        RefreshMonitors(true);
        DesktopSnapshot snap;
        try { snap = await _worker.Run(s => s.ReadSnapshot()); }
        catch (Exception ex) { return (new OperationResult(false, Strings.F("msg.explorer", ex.Message), 0), null, 0); }

        // Restoring is refused while Explorer auto-arranges, since it would place the icons
        // itself.
        if (snap.AutoArrange)
            return (new OperationResult(false, Strings.T("msg.autoArrange")), null, 0);

        var layout = CurrentLayout;
        if (layout == null)
        {
            // Unknown configuration: instead of doing nothing, offer the best match
            var best = ActiveProfile.Layouts.Values
                .Select(l => (l, match: l.Monitors.Count(sm => Monitors.Any(m => m.Signature == sm.Signature))))
                .Where(x => x.match > 0)
                .OrderByDescending(x => x.match).ThenByDescending(x => x.l.SavedUtc)
                .FirstOrDefault();
            // When no layout scores above zero, the default tuple has a null layout, so nothing is
            // offered.
            if (best.l == null) return (new OperationResult(false, Strings.T("msg.unknownNone")), null, 0);
            var partial = LayoutLogic.Plan(best.l, snap, Monitors, new LayoutLogic.PlanOptions { AllowPartial = true });
            if (!allowPartial)
                return (new OperationResult(false, ""), partial, best.match);
            var r = await ApplyAsync(partial, "manual-partial");
            return (r, null, best.match);
        }

        // Manual restores clear blocked icons and plan without the Blocked option, so every
        // deviating icon is tried again.
        _guard.Reset();
        var plan = LayoutLogic.Plan(layout, snap, Monitors);
        if (plan.Moves.Count == 0)
            return (new OperationResult(true, Strings.T("msg.nothing")), null, 0);
        var res = await ApplyAsync(plan, "manual");
        return (res, null, 0);
    }

    public async Task<OperationResult> ApplyPartialAsync(RestorePlan plan) => await ApplyAsync(plan, "manual-partial");

    /// <summary>
    /// The result message adds offscreen and blocked skips; icons with no monitor are only logged.
    /// </summary>
    private async Task<OperationResult> ApplyAsync(RestorePlan plan, string reason)
    {
        var prev = State;
        SetState(LockState.Restoring);
        try
        {
            var moved = await _worker.Run(s => s.ApplyMoves(plan.Moves));
            RestoredCount += moved;
            LastRestoreUtc = DateTime.UtcNow;
            Log.Write($"Restore ({reason}): {moved} icon(s) moved; skipped offscreen {plan.SkippedOffscreen.Count}, no monitor {plan.SkippedNoMonitor.Count}, blocked {plan.SkippedBlocked.Count}");
            // Pause before the independent verify read.
            await Task.Delay(450);
            await VerifyAsync(plan);
            var msg = Strings.F("msg.restored", moved);
            var skipped = plan.SkippedOffscreen.Count + plan.SkippedBlocked.Count;
            if (skipped > 0) msg += " " + Strings.F("msg.skipped", skipped);
            return new OperationResult(true, msg, moved);
        }
        catch (Exception ex)
        {
            Log.Write("Restore failed: " + ex.Message);
            return new OperationResult(false, Strings.F("msg.explorer", ex.Message), 0);
        }
        finally
        {
            // Whatever happened, the deviation timer and baseline are cleared, a lingering
            // Restoring state falls back to Waiting or Off, and with the lock on a follow-up check
            // runs after 1 s.
            _deviationSince = null;
            _previous = null;
            if (State == LockState.Restoring)
                SetState(Settings.LockEnabled ? LockState.Waiting : LockState.Off);
            else if (prev == LockState.Off && !Settings.LockEnabled) SetState(LockState.Off);
            if (Settings.LockEnabled) ScheduleCheck(TimeSpan.FromSeconds(1));
        }
    }

    // Verify against an independent fresh read; failures feed the loop guard
    private async Task VerifyAsync(RestorePlan plan)
    {
        // Captured before the await, so a last-good save uses the layout as it was when
        // verification began.
        var layout = CurrentLayout;
        DesktopSnapshot snap;
        try { snap = await _worker.Run(s => s.ReadSnapshot()); } catch { return; }
        var byKey = snap.Icons.ToDictionary(i => i.Key, StringComparer.Ordinal);
        int stillOff = 0;
        foreach (var mv in plan.Moves)
        {
            if (byKey.TryGetValue(mv.Key, out var l) &&
                Math.Abs(l.X - mv.ToX) <= 3 && Math.Abs(l.Y - mv.ToY) <= 3)
            { _guard.RecordSuccess(mv.Key); continue; }
            _guard.RecordFailure(mv.Key);
            stillOff++;
        }
        if (stillOff > 0)
            Log.Write($"Verify: {stillOff} icon(s) did not reach their target (grid snap, occupied cell or Explorer override)");
        // Last-good is written only when every move landed and the plan was made for the matching
        // configuration.
        if (stillOff == 0 && layout != null && plan.ConfigMatches)
            _store.SaveLastGood(ActiveProfile.Id, layout);
        _previous = snap;
    }

    // Automatic restore right after sign-in: wait until the desktop is stable, then restore
    public async Task AutoRestoreAfterLogonAsync()
    {
        Log.Write("Auto-restore after sign-in: waiting for a stable desktop");
        SetState(LockState.Waiting);
        var deadline = DateTime.UtcNow.AddMinutes(3);
        DesktopSnapshot last = null;
        string lastKey = "";
        int stableReads = 0;
        await Task.Delay(4000);
        while (DateTime.UtcNow < deadline && !_disposed)
        {
            RefreshMonitors(false);
            DesktopSnapshot snap = null;
            try { snap = await _worker.Run(s => s.ReadSnapshot()); }
            catch (Exception ex) { Log.Write("Waiting for Explorer: " + ex.Message); }
            // A reading counts as stable only if it is non-empty, the configuration key is
            // unchanged, the icon count is the same, and every position is within 1 of the
            // previous read; a failed read resets the count and clears the comparison base.
            if (snap != null && snap.Icons.Count > 0 && last != null && ConfigKey == lastKey
                && snap.Icons.Count == last.Icons.Count
                && LayoutLogic.PositionsStable(last, snap, snap.Icons.Select(i => i.Key), 1))
                stableReads++;
            else
                stableReads = 0;
            // Two stable reads mean three consecutive matching snapshots, about 4 s apart from
            // first to last.
            if (stableReads >= 2) break;
            last = snap;
            lastKey = ConfigKey;
            await Task.Delay(2000);
        }
        RefreshMonitors(true);
        if (CurrentLayout == null)
        {
            Log.Write("Auto-restore: no layout for configuration " + ConfigKey + " - nothing moved");
            UpdateIdleState();
            return;
        }
        var result = await RestoreNowAsync(false);
        Log.Write("Auto-restore after sign-in: " + result.result.Message);
        UpdateIdleState();
    }

    /// <summary>
    /// Sets the fields directly without raising Changed.
    /// </summary>
    internal void SetPreview(DesktopSnapshot? snap, LockState state, int restored)
    {
        _previous = snap;
        LiveIconCount = snap?.Icons.Count ?? 0;
        RestoredCount = restored;
        State = state;
    }

    /// <summary>
    /// While the lock is off, the read always replaces the baseline; while it is on, the read only
    /// fills an empty baseline so a running stability comparison is not disturbed. Off is forced so
    /// Changed still fires.
    /// </summary>
    public async Task RefreshViewAsync()
    {
        RefreshMonitors(true);
        try
        {
            var snap = await _worker.Run(s => s.ReadSnapshot());
            LiveIconCount = snap.Icons.Count;
            if (!Settings.LockEnabled || _previous == null) _previous = snap;
            if (!Settings.LockEnabled) SetState(LockState.Off, true); else Changed?.Invoke();
        }
        catch (Exception ex) { Log.Write("View refresh failed: " + ex.Message); }
    }

    // Called once when an empty profile sees its first desktop (first start or new monitor setup)
    public async Task<OperationResult?> InitialCaptureAsync()
    {
        if (ActiveProfile.Layouts.Count > 0) return null;
        var (res, layout, verdict) = await PrepareSaveAsync();
        if (!res.Success || layout == null || verdict != SaveVerdict.Ok) return null;
        return CommitSave(layout);
    }

    // Check loop
    private void ScheduleCheck(TimeSpan delay)
    {
        if (_disposed) return;
        int ms = (int)Math.Clamp(delay.TotalMilliseconds, 50, 60000);
        if (_checkTimer.Enabled && _checkTimer.Interval <= ms) return;
        _checkTimer.Stop();
        _checkTimer.Interval = ms;
        _checkTimer.Start();
    }

    /// <summary>
    /// With recordChange false, monitors and key still update but nothing is written or logged; an
    /// empty key is never recorded, and on failure the previous values stay.
    /// </summary>
    private void RefreshMonitors(bool recordChange)
    {
        try
        {
            Monitors = MonitorService.GetMonitors();
            ConfigKey = MonitorConfiguration.ComputeKey(Monitors);
            if (recordChange && ConfigKey != _lastConfigKey && ConfigKey.Length > 0)
            {
                _lastConfigKey = ConfigKey;
                _store.RecordConfiguration(Monitors, DateTime.UtcNow);
                Log.Write("Monitor configuration " + ConfigKey + ": " +
                          string.Join(" | ", Monitors.Select(m => $"{m.Name} {m.Bounds.Width}x{m.Bounds.Height} @({m.Bounds.Left},{m.Bounds.Top}) {m.ScalePercent}% rot{m.Rotation}{(m.Primary ? " primary" : "")}")));
            }
        }
        catch (Exception ex) { Log.Write("Monitor enumeration failed: " + ex.Message); }
    }

    /// <summary>
    /// NoLayout means the profile has no layouts at all; UnknownConfig means it has some, but none
    /// for this key.
    /// </summary>
    private void UpdateIdleState()
    {
        if (!Settings.LockEnabled) { SetState(LockState.Off); return; }
        if (ActiveProfile.Layouts.Count == 0) SetState(LockState.NoLayout);
        else if (CurrentLayout == null) SetState(LockState.UnknownConfig);
        else SetState(LockState.Locked);
    }

    // One check cycle
    public async Task CheckAsync()
    {
        if (!Settings.LockEnabled || _disposed) return;
        if (_checking) { _checkQueued = true; return; }
        // Paused is left only through ResumeFromPause; safety ticks return here without restoring.
        if (State == LockState.Paused) return;
        _checking = true;
        try
        {
            var now = DateTime.UtcNow;
            if (now < _settleUntil)
            {
                SetState(LockState.Waiting);
                ScheduleCheck(_settleUntil - now + TimeSpan.FromMilliseconds(50));
                return;
            }
            // Any pressed button postpones the check by 600 ms and reads nothing.
            if (Win32.MouseButtonDown()) // user is dragging - leave it alone completely
            {
                SetState(LockState.Dragging);
                ScheduleCheck(TimeSpan.FromMilliseconds(600));
                return;
            }

            var prevConfig = ConfigKey;
            RefreshMonitors(true);
            // The new configuration has already been recorded; settling discards the old baseline.
            if (ConfigKey != prevConfig)
            {
                Settle(TimeSpan.FromSeconds(3)); // resolution change: let the desktop settle
                return;
            }
            var layout = CurrentLayout;

            DesktopSnapshot snap;
            try { snap = await _worker.Run(s => s.ReadSnapshot()); }
            catch (Exception ex)
            {
                Detail = ex.Message;
                SetState(LockState.ExplorerUnavailable);
                Log.Write("Desktop read failed: " + ex.Message);
                // A failed read drops the hook; a later successful check installs a new one
                // through EnsureWinEventHookAsync.
                RemoveWinEventHook();              // the old process is gone or restarting
                ScheduleCheck(TimeSpan.FromSeconds(5));
                return;
            }
            LiveIconCount = snap.Icons.Count;
            await EnsureWinEventHookAsync();

            // With no layout, the read still becomes the baseline so later adoption and stability
            // checks have one.
            if (layout == null) { _previous = snap; UpdateIdleState(); return; }
            if (snap.AutoArrange)
            {
                _previous = snap;
                SetState(LockState.AutoArrange); // auto-arrange sets its own positions; do not fight it
                return;
            }

            // Icons the guard has blocked after failed verifies are left out of the planned moves.
            var plan = LayoutLogic.Plan(layout, snap, Monitors, new LayoutLogic.PlanOptions { Blocked = _guard.Blocked });

            // Icons that are gone from the desktop (monitor removed, icon deleted) for several checks in a row are deleted from the layout
            var stale = LayoutLogic.StaleKeys(plan, layout.Icons.Count, _missingCounter);
            if (stale.Count > 0)
            {
                var removedNames = layout.Icons.Where(i => stale.Contains(i.Key)).Select(i => i.Name).ToList();
                layout = LayoutLogic.RemoveIcons(layout, stale, DateTime.UtcNow);
                ActiveProfile.Layouts[layout.ConfigKey] = layout;
                bool backup = DateTime.UtcNow - _lastAutoBackup > TimeSpan.FromMinutes(10);
                if (backup) _lastAutoBackup = DateTime.UtcNow;
                _store.SaveProfile(ActiveProfile, backup);
                foreach (var k in stale) _missingCounter.Remove(k);
                Log.Write("Deleted icon(s) removed from layout: " + string.Join(", ", removedNames));
                Changed?.Invoke();
                plan = LayoutLogic.Plan(layout, snap, Monitors, new LayoutLogic.PlanOptions { Blocked = _guard.Blocked });
            }

            // Adoption: icons that are new on the desktop (after the first stable check, e.g. after an install)
            if (Settings.AdoptNewIcons && plan.NotInLayout.Count > 0 && _previous != null &&
                LayoutLogic.PositionsStable(_previous, snap, plan.NotInLayout.Select(i => i.Key), tolerance: 1))
            {
                layout = AdoptInto(layout, snap, plan.NotInLayout, "auto-new");
                Log.Write("New icon(s) added to layout: " + string.Join(", ", plan.NotInLayout.Select(i => i.Name)));
                plan = LayoutLogic.Plan(layout, snap, Monitors, new LayoutLogic.PlanOptions { Blocked = _guard.Blocked });
            }

            // Icons the user deliberately moved where they stayed - only on a fresh mouse-up signal, never on Explorer rearrangements
            if (Settings.AdoptUserMoves && plan.Moves.Count > 0)
            {
                var userKeys = LayoutLogic.UserMovedKeys(plan.Moves, snap.Icons,
                    lastDesktopReleaseUtc: _lastDesktopRelease, now, TimeSpan.FromSeconds(8));
                if (userKeys.Count > 0)
                {
                    var moved = snap.Icons.Where(i => userKeys.Contains(i.Key)).ToList();
                    layout = AdoptInto(layout, snap, moved, "auto-user");
                    Log.Write("User moved icon(s) adopted: " + string.Join(", ", moved.Select(i => i.Name)));
                    plan = LayoutLogic.Plan(layout, snap, Monitors, new LayoutLogic.PlanOptions { Blocked = _guard.Blocked });
                }
            }

            // Nothing deviates: the deviation timer clears, the read becomes the baseline and the
            // state is Locked.
            if (plan.Moves.Count == 0)
            {
                _deviationSince = null;
                _previous = snap;
                SetState(LockState.Locked);
                return;
            }

            // Stability compares only the icons that would move, using the default tolerance; the
            // baseline is replaced right after the comparison.
            bool stable = _previous != null &&
                          LayoutLogic.PositionsStable(_previous, snap, plan.Moves.Select(m => m.Key));
            _previous = snap;
            if (!stable)
            {
                // Still animating / Explorer is rearranging: measure the delay from a stable reading
                _deviationSince = null;
                SetPending();
                ScheduleCheck(TimeSpan.FromMilliseconds(900));
                return;
            }

            // ??= keeps the first stable time across checks. Example: with RestoreDelaySeconds 5
            // and a first stable deviating read at t=10, the check is rescheduled for t=15 and
            // restores then if the read is still stable.
            _deviationSince ??= now;
            var deadline = _deviationSince.Value.AddSeconds(Settings.RestoreDelaySeconds);
            if (now < deadline)
            {
                SetPending();
                ScheduleCheck(deadline - now);
                return;
            }

            // Once the guard refuses, the lock stays Paused and checks stop restoring until
            // ResumeFromPause.
            if (!_guard.TryRegisterRestore(now))
            {
                SetState(LockState.Paused);
                Log.Write("Restore loop prevented: too many restores in a short time. Lock paused.");
                Notify?.Invoke(Strings.T("msg.paused"));
                return;
            }

            Log.Write($"Unwanted change: {plan.Moves.Count} icon(s) moved ({string.Join(", ", plan.Moves.Take(8).Select(m => m.Name))}{(plan.Moves.Count > 8 ? ", …" : "")})");
            await ApplyAsync(plan, "lock");
        }
        catch (Exception ex)
        {
            Log.Write("Check failed: " + ex);
            ScheduleCheck(TimeSpan.FromSeconds(5));
        }
        finally
        {
            _checking = false;
            if (_checkQueued) { _checkQueued = false; ScheduleCheck(TimeSpan.FromMilliseconds(300)); }
        }
    }

    /// <summary>
    /// Seconds left are rounded up; for example, a 5 s delay that started 3.2 s ago shows ceil(1.8)
    /// = 2. Without a start time, the full delay is shown. The state is forced so the countdown
    /// raises Changed each time.
    /// </summary>
    private void SetPending()
    {
        int left = _deviationSince == null ? Settings.RestoreDelaySeconds :
            Math.Max(0, (int)Math.Ceiling((_deviationSince.Value.AddSeconds(Settings.RestoreDelaySeconds) - DateTime.UtcNow).TotalSeconds));
        Detail = left.ToString();
        SetState(LockState.Pending, true);
    }

    /// <summary>
    /// Returns the updated layout so the caller can re-plan; the backup is throttled the same way
    /// as stale removal.
    /// </summary>
    private DesktopLayout AdoptInto(DesktopLayout layout, DesktopSnapshot snap, IEnumerable<LiveIcon> icons, string source)
    {
        var updated = LayoutLogic.Adopt(layout, snap, Monitors, icons, source, DateTime.UtcNow);
        ActiveProfile.Layouts[updated.ConfigKey] = updated;
        bool backup = DateTime.UtcNow - _lastAutoBackup > TimeSpan.FromMinutes(10);
        if (backup) _lastAutoBackup = DateTime.UtcNow;
        _store.SaveProfile(ActiveProfile, backup);
        Changed?.Invoke();
        return updated;
    }

    /// <summary>
    /// force raises Changed even when the state is unchanged, for example when only Detail changed.
    /// </summary>
    private void SetState(LockState state, bool force = false)
    {
        if (State == state && !force) return;
        State = state;
        Changed?.Invoke();
    }

    /// <summary>
    /// Does nothing unless the lock is paused; clears the restore history and checks again after
    /// 200 ms.
    /// </summary>
    public void ResumeFromPause()
    {
        if (State != LockState.Paused) return;
        _guard.Reset();
        SetState(LockState.Waiting);
        ScheduleCheck(TimeSpan.FromMilliseconds(200));
    }

    // WinEvent hook on the Explorer process; only events from the desktop list view count
    private async Task EnsureWinEventHookAsync()
    {
        (IntPtr listView, uint pid) info;
        try { info = await _worker.Run(s => (s.ListView, s.ExplorerPid)); }
        catch { return; }
        if (info.listView == IntPtr.Zero || info.pid == 0) return;
        if (_winEventHook != IntPtr.Zero && info.pid == _hookedPid && info.listView == _hookedListView) return;
        RemoveWinEventHook();
        _winEventHook = Win32.SetWinEventHook(Win32.EVENT_OBJECT_CREATE, Win32.EVENT_OBJECT_REORDER,
            IntPtr.Zero, _winEventProc, info.pid, 0, Win32.WINEVENT_OUTOFCONTEXT | Win32.WINEVENT_SKIPOWNPROCESS);
        _hookedPid = info.pid;
        _hookedListView = info.listView;
        Log.Write(_winEventHook != IntPtr.Zero
            ? $"WinEvent hook on desktop list view 0x{info.listView.ToInt64():X} (pid {info.pid})"
            : "WinEvent hook failed; safety check only");
    }

    /// <summary>
    /// Events from any other window of the Explorer process are ignored.
    /// </summary>
    private void OnWinEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (hwnd != _hookedListView || !Settings.LockEnabled) return; // other icon lists are not the desktop
        ScheduleCheck(TimeSpan.FromMilliseconds(350)); // icons sit mid-animation right after a drop
    }

    /// <summary>
    /// A system-wide low-level mouse hook, installed at most once.
    /// </summary>
    private void InstallMouseHook()
    {
        if (_mouseHook != IntPtr.Zero) return;
        _mouseHook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, _mouseProc, Win32.GetModuleHandle(null), 0);
    }

    // A mouse-up while the desktop is in the foreground marks a deliberate user move
    private IntPtr OnMouse(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            int msg = (int)wParam;
            if (msg == Win32.WM_LBUTTONUP || msg == Win32.WM_RBUTTONUP)
            {
                if (_hookedListView != IntPtr.Zero)
                {
                    var desktop = Win32.GetAncestor(_hookedListView, Win32.GA_ROOT);
                    if (Win32.GetForegroundWindow() == desktop) // only deliberate actions while the desktop is focused
                    {
                        _lastDesktopRelease = DateTime.UtcNow;
                        ScheduleCheck(TimeSpan.FromMilliseconds(400));
                    }
                }
            }
        }
        return Win32.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// _hookedListView is kept, so OnMouse and OnWinEvent still use the last known window; clearing
    /// the handle and pid forces a fresh install on the next check.
    /// </summary>
    private void RemoveWinEventHook()
    {
        if (_winEventHook != IntPtr.Zero) Win32.UnhookWinEvent(_winEventHook);
        _winEventHook = IntPtr.Zero;
        _hookedPid = 0;
    }

    private void RemoveHooks()
    {
        RemoveWinEventHook();
        if (_mouseHook != IntPtr.Zero) Win32.UnhookWindowsHookEx(_mouseHook);
        _mouseHook = IntPtr.Zero;
    }

    /// <summary>
    /// _disposed stops ScheduleCheck, CheckAsync and the sign-in wait loop from continuing.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        RemoveHooks();
        _checkTimer.Dispose();
        _safetyTimer.Dispose();
        _worker.Dispose();
    }
}
