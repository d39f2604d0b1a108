/*
 * Unit tests for the pure layout rules: how LayoutLogic builds, plans, matches, counts stale
 * icons, adopts icons, spots the user's moves and judges stability, plus SaveGuard, LoopGuard, the
 * monitor configuration key, settings normalization and string fallback. Mon, Two, Icon and Snap
 * build the inputs, and the other classes reuse them. The assembly attribute turns off parallel
 * runs for the whole test assembly, since several tests change process-wide state such as an
 * environment variable, Strings.Language and the theme.
 */
using IconLock.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IconLock.Tests;

public class LayoutLogicTests
{
    /// <summary>
    /// The work area is the bounds minus 40 px at the bottom. For a 1080 px screen, y 1040 and
    /// below lies outside it.
    /// </summary>
    internal static MonitorInfo Mon(string id, int left, int top, int w, int h, int dpi = 96)
        => new() { Id = id, Name = id, Bounds = RectI.FromSize(left, top, w, h), WorkArea = RectI.FromSize(left, top, w, h - 40), Dpi = dpi };

    /// <summary>
    /// Two 1920×1080 screens side by side, with B starting at x 1920.
    /// </summary>
    internal static readonly List<MonitorInfo> Two = [Mon("A", 0, 0, 1920, 1080), Mon("B", 1920, 0, 1920, 1080)];

    internal static LiveIcon Icon(string key, int x, int y, string? name = null, bool selected = false)
        => new() { Key = key, Name = name ?? key, X = x, Y = y, Selected = selected };

    internal static DesktopSnapshot Snap(params LiveIcon[] icons) => new() { Icons = icons.ToList() };

    [Fact]
    public void BuildLayout_StoresEachIconRelativeToTheMonitorHoldingItsCentre()
    {
        // 1900 straddles the bezel, but its cell centre (1937) lies on B; 5000 is off every screen.
        var snap = Snap(Icon("a", 100, 200), Icon("b", 1900, 100), Icon("c", 5000, 100));
        snap.OriginX = 0;
        var layout = LayoutLogic.BuildLayout(snap, Two);

        Assert.Equal(MonitorConfiguration.ComputeKey(Two), layout.ConfigKey);
        var a = layout.Icons[0];
        Assert.Equal(("A", 100, 200), (a.MonitorId, a.RelX, a.RelY));
        var b = layout.Icons[1];
        // RelX is 1900 − 1920 = −20. The icon is stored relative to B's left edge even though that
        // value is negative.
        Assert.Equal(("B", -20, 100), (b.MonitorId, b.RelX, b.RelY));
        // Off screen: the nearest monitor owns it.
        Assert.Equal("B", layout.Icons[2].MonitorId);
    }

    [Fact]
    public void Plan_MovesOnlyDeviatedIcons_AndReportsEverySkip()
    {
        // "low" sits at y 1000 on A. The other four icons lie on A as well.
        var layout = LayoutLogic.BuildLayout(Snap(Icon("ok", 10, 10), Icon("moved", 10, 110), Icon("blocked", 10, 210),
            Icon("gone", 10, 310), Icon("low", 10, 1000)), Two);
        var now = Snap(Icon("ok", 12, 11), Icon("moved", 400, 400), Icon("blocked", 500, 500), Icon("low", 600, 600), Icon("new", 700, 700));

        // Only "blocked" is in the Blocked set. "gone" is absent from now, and "new" is absent
        // from the layout.
        var plan = LayoutLogic.Plan(layout, now, Two, new LayoutLogic.PlanOptions { Blocked = new HashSet<string> { "blocked" } });

        Assert.True(plan.ConfigMatches);
        var move = Assert.Single(plan.Moves);
        // The move runs from the icon's current place to its saved one.
        Assert.Equal(("moved", 400, 400, 10, 110), (move.Key, move.FromX, move.FromY, move.ToX, move.ToY));
        // "ok" is off by 2 px and 1 px, which is close enough to count as in place.
        Assert.Equal(1, plan.InPlace);
        Assert.Equal(["blocked"], plan.SkippedBlocked);
        Assert.Equal(["low"], plan.SkippedOffscreen);      // its place lies under the taskbar
        Assert.Equal(["gone"], plan.MissingOnDesktop);
        Assert.Equal("new", Assert.Single(plan.NotInLayout).Key);
    }

    [Fact]
    public void Plan_OnAnotherMonitorSet_IsEmptyUnlessPartial_ThenMovesOnlyOnMatchingMonitors()
    {
        // "onB" at x 1930 belongs to B.
        var layout = LayoutLogic.BuildLayout(Snap(Icon("onA", 10, 10), Icon("onB", 1930, 10)), Two);
        // B is replaced by a screen of another size; A is unchanged.
        var others = new List<MonitorInfo> { Two[0], Mon("B", 1920, 0, 2560, 1440) };
        var now = Snap(Icon("onA", 300, 300), Icon("onB", 2300, 300));

        // Without options the plan is strict: the configuration key differs, so nothing moves.
        var strict = LayoutLogic.Plan(layout, now, others);
        Assert.False(strict.ConfigMatches);
        Assert.Empty(strict.Moves);

        // With AllowPartial, A still matches in id and size, so "onA" moves; B changed, so "onB"
        // is skipped.
        var partial = LayoutLogic.Plan(layout, now, others, new LayoutLogic.PlanOptions { AllowPartial = true });
        Assert.True(partial.Partial);
        Assert.Equal("onA", Assert.Single(partial.Moves).Key);
        Assert.Equal(["onB"], partial.SkippedNoMonitor);
    }

    [Fact]
    public void MatchIcons_ByKeyFirst_ThenByUniqueName()
    {
        var entries = new List<IconEntry>
        {
            new() { Key = "k1", Name = "Same" },
            new() { Key = "old", Name = "Renamed" },
            new() { Key = "d1", Name = "Twin" },
            new() { Key = "d2", Name = "Twin" },
        };
        var live = new List<LiveIcon> { Icon("k1", 0, 0, "Other"), Icon("new", 0, 0, "renamed"), Icon("t1", 0, 0, "Twin"), Icon("t2", 0, 0, "Twin") };

        // The result maps each live icon to the entry it matched.
        var m = LayoutLogic.MatchIcons(entries, live);

        Assert.Same(entries[0], m[live[0]]);
        Assert.Same(entries[1], m[live[1]]);       // regenerated key, name unique (case-insensitive)
        Assert.False(m.ContainsKey(live[2]));       // two icons named alike are never guessed
        // Only two matches: neither "Twin" entry is paired with either "Twin" icon.
        Assert.Equal(2, m.Count);
    }

    [Fact]
    public void StaleKeys_NeedRepeatedChecks_AndNeverDropHalfTheLayout()
    {
        // The counter persists across calls and holds how many checks in a row each key was
        // missing.
        var counter = new Dictionary<string, int>();
        var plan = new RestorePlan();
        plan.MissingOnDesktop.Add("x");
        Assert.Empty(LayoutLogic.StaleKeys(plan, 10, counter));
        Assert.Empty(LayoutLogic.StaleKeys(plan, 10, counter));
        // "x" is reported on the third consecutive call.
        Assert.Equal(["x"], LayoutLogic.StaleKeys(plan, 10, counter));

        // The icon came back: its count starts over.
        LayoutLogic.StaleKeys(new RestorePlan(), 10, counter);
        // A plan with no missing icons clears the counter.
        Assert.Empty(counter);

        var half = new RestorePlan();
        foreach (var k in new[] { "a", "b", "c", "d", "e" }) half.MissingOnDesktop.Add(k);
        // Five of ten icons missing is half the layout. None are reported, even after four calls.
        for (int i = 0; i < 4; i++) Assert.Empty(LayoutLogic.StaleKeys(half, 10, counter));

        // Most icons return while a few still load: those few are counted from here on.
        var few = new RestorePlan();
        foreach (var k in new[] { "d", "e" }) few.MissingOnDesktop.Add(k);
        // "d" and "e" count from zero again, so one call reports nothing.
        Assert.Empty(LayoutLogic.StaleKeys(few, 10, counter));
    }

    [Fact]
    public void Adopt_UpdatesAnIconWhoseKeyChanged_AndAddsNewOnes()
    {
        var layout = LayoutLogic.BuildLayout(Snap(Icon("old", 10, 10, "Doc"), Icon("keep", 10, 110)), Two);
        var now = Snap(Icon("fresh", 300, 10, "doc"), Icon("keep", 10, 110), Icon("added", 600, 10));

        // The icons taken are "fresh", whose name matches "Doc" without regard to case, and
        // "added".
        var adopted = LayoutLogic.Adopt(layout, now, Two, [now.Icons[0], now.Icons[2]], "auto-new", DateTime.UtcNow);

        // "fresh" takes the place of "old", and "added" comes last.
        Assert.Equal(["fresh", "keep", "added"], adopted.Icons.Select(i => i.Key));
        Assert.Equal(300, adopted.Icons[0].X);
        Assert.Equal("auto-new", adopted.Source);
        Assert.Equal(2, layout.Icons.Count);   // the original is left alone
    }

    [Fact]
    public void UserMovedKeys_OnlySelectedIcons_AfterARecentRelease()
    {
        var moves = new[] { new PlannedMove { Key = "sel" }, new PlannedMove { Key = "other" } };
        var live = new[] { Icon("sel", 0, 0, selected: true), Icon("other", 0, 0) };
        var now = DateTime.UtcNow;
        var window = TimeSpan.FromSeconds(8);

        // A release 2 s ago lies inside the 8 s window, and only the selected icon counts. A
        // release 9 s ago, none at all, or one 5 s in the future gives nothing.
        Assert.Equal(["sel"], LayoutLogic.UserMovedKeys(moves, live, now.AddSeconds(-2), now, window));
        Assert.Empty(LayoutLogic.UserMovedKeys(moves, live, now.AddSeconds(-9), now, window));
        Assert.Empty(LayoutLogic.UserMovedKeys(moves, live, null, now, window));
        Assert.Empty(LayoutLogic.UserMovedKeys(moves, live, now.AddSeconds(5), now, window));
    }

    [Fact]
    public void PositionsStable_WithinTolerance_ButNotWhenTheOriginOrAKeyChanged()
    {
        var a = Snap(Icon("i", 100, 100), Icon("j", 0, 0));
        // Tolerance 1: i is off by one on each axis, so it counts as stable. j is not checked
        // because only i is listed.
        Assert.True(LayoutLogic.PositionsStable(a, Snap(Icon("i", 101, 99), Icon("j", 50, 50)), ["i"], 1));
        // 3 px off is beyond the tolerance of 1.
        Assert.False(LayoutLogic.PositionsStable(a, Snap(Icon("i", 103, 100)), ["i"], 1));
        // i is missing from the second snapshot.
        Assert.False(LayoutLogic.PositionsStable(a, Snap(Icon("j", 0, 0)), ["i"], 1));
        var shifted = Snap(Icon("i", 100, 100));
        shifted.OriginX = 5;
        // A changed origin makes the positions unstable even when i has not moved.
        Assert.False(LayoutLogic.PositionsStable(a, shifted, ["i"], 1));
    }
}

public class GuardTests
{
    [Fact]
    public void SaveGuard_RefusesEmpty_AndFlagsADropBelowHalf()
    {
        var eight = new DesktopLayout { Icons = Enumerable.Range(0, 8).Select(i => new IconEntry { Key = "k" + i }).ToList() };
        var three = new DesktopLayout { Icons = eight.Icons.Take(3).ToList() };
        // A null layout with zero icons counts as empty.
        Assert.Equal(SaveVerdict.Empty, SaveGuard.Evaluate(null, 0));
        // From eight icons, three is below half and four is exactly half. The three-icon layout
        // dropping to one is not flagged.
        Assert.Equal(SaveVerdict.SuspiciousDrop, SaveGuard.Evaluate(eight, 3));
        Assert.Equal(SaveVerdict.Ok, SaveGuard.Evaluate(eight, 4));
        Assert.Equal(SaveVerdict.Ok, SaveGuard.Evaluate(three, 1));
    }

    [Fact]
    public void LoopGuard_BlocksAnIconAfterRepeatedFailures_AndCapsRestoresPerWindow()
    {
        // Two failures block an icon, and at most two restores are allowed per minute.
        var guard = new LoopGuard { MaxAttemptsPerIcon = 2, MaxRestores = 2, Window = TimeSpan.FromMinutes(1) };
        guard.RecordFailure("a");
        Assert.Empty(guard.Blocked);
        guard.RecordFailure("a");
        Assert.Contains("a", guard.Blocked);
        // A success clears the icon's failures, so it is no longer blocked.
        guard.RecordSuccess("a");
        Assert.Empty(guard.Blocked);

        var t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.True(guard.TryRegisterRestore(t));
        Assert.True(guard.TryRegisterRestore(t.AddSeconds(10)));
        // The third restore within 20 s exceeds the cap of two per window.
        Assert.False(guard.TryRegisterRestore(t.AddSeconds(20)));
        Assert.True(guard.TryRegisterRestore(t.AddSeconds(61)));   // the first has left the window
    }

    [Fact]
    public void MonitorConfigurationKey_IgnoresOrder_ButFollowsSizeAndScale()
    {
        var a = LayoutLogicTests.Mon("A", 0, 0, 1920, 1080);
        var b = LayoutLogicTests.Mon("B", 1920, 0, 1920, 1080);
        var key = MonitorConfiguration.ComputeKey([a, b]);
        // Swapping the monitor order keeps the key. A different dpi on B gives another key.
        Assert.StartsWith("cfg-", key);
        Assert.Equal(key, MonitorConfiguration.ComputeKey([b, a]));
        Assert.NotEqual(key, MonitorConfiguration.ComputeKey([a, LayoutLogicTests.Mon("B", 1920, 0, 1920, 1080, dpi: 144)]));
        Assert.Equal("", MonitorConfiguration.ComputeKey([]));
    }

    [Fact]
    public void Settings_Normalize_ResetsValuesOutsideTheirChoices()
    {
        var s = new AppSettings { RestoreDelaySeconds = 3, Theme = "pink", Language = "de" };
        s.Normalize();
        // A delay of 3 and the theme "pink" are not among the choices and fall back to 2 and
        // "dark". The unknown language is cleared as well.
        Assert.Equal((2, "dark", ""), (s.RestoreDelaySeconds, s.Theme, s.Language));
        var kept = new AppSettings { RestoreDelaySeconds = 10, Theme = "system", Language = "en" };
        kept.Normalize();
        Assert.Equal((10, "system", "en"), (kept.RestoreDelaySeconds, kept.Theme, kept.Language));
    }

    [Fact]
    public void Strings_FallBackToDutch_ThenToTheKey()
    {
        try
        {
            Strings.Language = "en";
            Assert.Equal("Locked", Strings.T("state.locked"));
            Strings.En.Remove("log.title");
            // With its English entry removed, the key gives the Dutch text. A key unknown in both
            // gives the key itself.
            Assert.Equal("Logboek", Strings.T("log.title"));
            Assert.Equal("no.such.key", Strings.T("no.such.key"));
            Assert.Equal("3 icons", Strings.F("config.icons", 3));
        }
        finally
        {
            // Strings.En and Language are static, so both are restored for the tests that follow.
            Strings.En["log.title"] = "Log";
            Strings.Language = "nl";
        }
    }
}
