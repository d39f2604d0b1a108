using System.Text.Json.Serialization;

namespace IconLock.Core;

/// <summary>
/// Pure logic for building, matching and planning restoration.
/// Depends neither on Win32, marshalling nor file system.
/// </summary>
public static class LayoutLogic
{
    /* ============================================================
       Build
       ============================================================ */

    public static DesktopLayout BuildLayout(DesktopSnapshot snap,
        IReadOnlyList<MonitorInfo> monitors, string source = "manual", DateTime? nowUtc = null)
    {
        var layout = new DesktopLayout
        {
            ConfigKey = MonitorConfiguration.ComputeKey(monitors),
            ConfigLabel = MonitorConfiguration.Describe(monitors),
            Monitors = monitors.Select(m => m.Clone()).ToList(),
            SavedUtc = nowUtc ?? DateTime.UtcNow,
            Source = source,
        };
        foreach (var icon in snap.Icons)
            layout.Icons.Add(ToEntry(icon, snap, monitors));
        return layout;
    }

    public static IconEntry ToEntry(LiveIcon icon, DesktopSnapshot snap, IReadOnlyList<MonitorInfo> monitors)
    {
        int ax = snap.OriginX + icon.X;
        int ay = snap.OriginY + icon.Y;
        var mon = MonitorForIcon(ax, ay, snap.SpacingX, snap.SpacingY, monitors);
        return new IconEntry
        {
            Key = icon.Key,
            Name = icon.Name,
            MonitorId = mon?.Id ?? "",
            RelX = mon is null ? ax : ax - mon.Bounds.Left,
            RelY = mon is null ? ay : ay - mon.Bounds.Top,
            X = ax,
            Y = ay,
        };
    }

    /// <summary>
    /// Monitor owning an icon. Uses the icon center so an icon straddling a bezel is
    /// assigned to the screen holding the majority, not to whichever bound it straddles.
    /// </summary>
    public static MonitorInfo? MonitorForIcon(int ax, int ay, int spacingX, int spacingY,
        IReadOnlyList<MonitorInfo> monitors)
    {
        if (monitors.Count == 0) return null;
        // Center of the icon cell: with SpacingX 75 and ax 1900, cx is 1937. Max(1, …) keeps a
        // zero or negative spacing from shifting the point backwards.
        int cx = ax + Math.Max(1, spacingX) / 2;
        int cy = ay + Math.Max(1, spacingY) / 2;
        foreach (var m in monitors)
            if (m.Bounds.Contains(cx, cy)) return m;
        // Fallback for a center that falls in a gap between monitors: the top-left corner may
        // still lie on a screen.
        foreach (var m in monitors)
            if (m.Bounds.Contains(ax, ay)) return m;
        // Last resort: the monitor whose bounds are nearest to the center by squared distance, so
        // an icon always gets a monitor when any exist.
        MonitorInfo? best = null;
        long bestDist = long.MaxValue;
        foreach (var m in monitors)
        {
            // Right is exclusive, hence the +1: a center at cx == Right lies one pixel outside.
            long dx = cx < m.Bounds.Left ? m.Bounds.Left - cx : (cx >= m.Bounds.Right ? cx - m.Bounds.Right + 1 : 0);
            long dy = cy < m.Bounds.Top ? m.Bounds.Top - cy : (cy >= m.Bounds.Bottom ? cy - m.Bounds.Bottom + 1 : 0);
            long d = dx * dx + dy * dy;
            if (d < bestDist) { bestDist = d; best = m; }
        }
        return best;
    }

    /// <summary>Icon readable (its center lies within a work area) in a monitor configuration.</summary>
    public static bool IsVisible(int ax, int ay, int spacingX, int spacingY, IReadOnlyList<MonitorInfo> monitors)
    {
        int cx = ax + Math.Max(1, spacingX) / 2;
        int cy = ay + Math.Max(1, spacingY) / 2;
        foreach (var m in monitors)
            if (m.WorkArea.Contains(cx, cy) && m.Bounds.Contains(ax, ay)) return true;
        return false;
    }

    /* ============================================================
       Plan
       ============================================================ */

    public static RestorePlan Plan(DesktopLayout layout, DesktopSnapshot snap,
        IReadOnlyList<MonitorInfo> monitors, PlanOptions? options = null)
    {
        options ??= new PlanOptions();
        var plan = new RestorePlan();
        string key = MonitorConfiguration.ComputeKey(monitors);
        // An empty key never matches, even against a layout whose key is also empty.
        plan.ConfigMatches = key.Length > 0 && key == layout.ConfigKey;
        if (!plan.ConfigMatches && !options.AllowPartial)
            return plan;
        // Partial plans only move icons whose monitor is still present with the same signature;
        // others land in SkippedNoMonitor.
        plan.Partial = !plan.ConfigMatches;

        // Monitors present in both configurations, by identity AND signature.
        var layoutMons = layout.Monitors.ToDictionary(m => m.Id, StringComparer.Ordinal);
        var validMons = new Dictionary<string, MonitorInfo>(StringComparer.Ordinal);
        foreach (var m in monitors)
            if (layoutMons.TryGetValue(m.Id, out var lm) && lm.Signature == m.Signature)
                validMons[m.Id] = m;

        var matched = MatchIcons(layout.Icons, snap.Icons);
        // Reference equality: two entries with equal contents must still count separately as
        // matched or missing.
        var matchedEntries = new HashSet<IconEntry>(matched.Values, ReferenceEqualityComparer.Instance);

        foreach (var e in layout.Icons)
            if (!matchedEntries.Contains(e)) plan.MissingOnDesktop.Add(e.Key);

        foreach (var icon in snap.Icons)
        {
            if (!matched.TryGetValue(icon, out var entry))
            {
                plan.NotInLayout.Add(icon);
                continue;
            }
            plan.Matched[icon.Key] = entry;

            // An empty MonitorId (icon saved off every monitor) never matches, so such icons are
            // never moved.
            if (!validMons.TryGetValue(entry.MonitorId, out var mon))
            {
                plan.SkippedNoMonitor.Add(icon.Key);
                continue;
            }
            // Rebuild absolute position on the monitor's current bounds, then make it relative to
            // the snapshot origin, which is the frame icon.X/Y use.
            int absX = mon.Bounds.Left + entry.RelX;
            int absY = mon.Bounds.Top + entry.RelY;
            int gridX = absX - snap.OriginX;
            int gridY = absY - snap.OriginY;

            // Within Tolerance on both axes counts as in place; this is checked before Blocked so
            // blocked icons already in place are not reported as skipped.
            if (Math.Abs(gridX - icon.X) <= options.Tolerance && Math.Abs(gridY - icon.Y) <= options.Tolerance)
            { plan.InPlace++; continue; }

            if (options.Blocked is not null && options.Blocked.Contains(icon.Key))
            { plan.SkippedBlocked.Add(icon.Key); continue; }

            if (!IsVisible(absX, absY, snap.SpacingX, snap.SpacingY, monitors))
            { plan.SkippedOffscreen.Add(icon.Key); continue; }

            plan.Moves.Add(new PlannedMove
            {
                Key = icon.Key,
                Name = icon.Name,
                FromX = icon.X,
                FromY = icon.Y,
                ToX = gridX,
                ToY = gridY,
            });
        }
        return plan;
    }

    /* ============================================================
       Icon matching
       ============================================================ */

    /// <summary>
    /// Assign to each layout entry its matching live icon.
    /// Icons are matched by key first;
    /// the name is used as a fallback when a key was regenerated.
    /// </summary>
    public static Dictionary<LiveIcon, IconEntry> MatchIcons(IReadOnlyList<IconEntry> entries,
        IReadOnlyList<LiveIcon> live)
    {
        var result = new Dictionary<LiveIcon, IconEntry>(ReferenceEqualityComparer.Instance);
        var entryByKey = new Dictionary<string, IconEntry>(StringComparer.Ordinal);
        // TryAdd keeps the first entry for a duplicated key; later duplicates can only be matched
        // by name.
        foreach (var e in entries) entryByKey.TryAdd(e.Key, e);
        var consumed = new HashSet<IconEntry>(ReferenceEqualityComparer.Instance);
        foreach (var icon in live)
        {
            // consumed.Add fails for a second live icon with the same key, so one entry maps to at
            // most one icon.
            if (entryByKey.TryGetValue(icon.Key, out var e) && consumed.Add(e))
                result[icon] = e;
        }

        var leftoverEntries = entries.Where(e => !consumed.Contains(e) && e.Name.Length > 0).ToList();
        var leftoverLive = live.Where(l => !result.ContainsKey(l) && l.Name.Length > 0).ToList();
        // Only names unique among the leftovers (case-insensitive, current culture) are matched,
        // so two icons named alike are never guessed.
        var entryByName = leftoverEntries
            .GroupBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.CurrentCultureIgnoreCase);
        foreach (var (nm, l) in leftoverLive.GroupBy(y => y.Name, StringComparer.CurrentCultureIgnoreCase)
                                            .Where(g => g.Count() == 1)
                                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.CurrentCultureIgnoreCase))
        {
            // A leftover icon whose key still exists in the layout is not rematched by name; its
            // own entry was taken by another icon.
            if (entryByName.TryGetValue(nm, out var e) && !entryByKey.Keys.Contains(l.Key))
                result[l] = e; // only if the key was regenerated
        }
        return result;
    }

    /* ============================================================
       Drag detection (decoupled from timing)
       ============================================================ */

    /// <summary>
    /// Keys of deviations belonging to icons selected at the time of the last release
    /// on the desktop, provided that release lies within the window.
    /// A stale release (older than the window) no longer suffices:
    /// reflows and auto-arrangement therefore remain protected.
    /// </summary>
    public static HashSet<string> UserMovedKeys(IEnumerable<PlannedMove> deviations,
        IEnumerable<LiveIcon> live, DateTime? lastDesktopReleaseUtc, DateTime nowUtc, TimeSpan window)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        // The one-second allowance tolerates a release timestamp slightly ahead of nowUtc;
        // anything further ahead counts as invalid.
        if (lastDesktopReleaseUtc is null || nowUtc - lastDesktopReleaseUtc.Value > window
            || nowUtc < lastDesktopReleaseUtc.Value.AddSeconds(-1))
            return result;
        var selectedKeys = live.Where(l => l.Selected).Select(l => l.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var m in deviations)
            if (selectedKeys.Contains(m.Key)) result.Add(m.Key);
        return result;
    }

    /* ============================================================
       Observation stability
       ============================================================ */

    /// <summary>
    /// Is second snapshot positionally stable compared to the first for these keys.
    /// </summary>
    public static bool PositionsStable(DesktopSnapshot a, DesktopSnapshot b, IEnumerable<string> keys, int tolerance = 1)
    {
        var ma = a.Icons.GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var mb = b.Icons.GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // A moved origin shifts every coordinate, so the snapshots are treated as unstable
        // regardless of keys.
        if (a.OriginX != b.OriginX || a.OriginY != b.OriginY) return false;
        foreach (var k in keys)
        {
            bool ina = ma.TryGetValue(k, out var ia), inb = mb.TryGetValue(k, out var ib);
            // A key present in only one snapshot counts as unstable; a key absent from both is
            // ignored.
            if (ina != inb) return false;
            if (ina && (Math.Abs(ia!.X - ib!.X) > tolerance || Math.Abs(ia.Y - ib.Y) > tolerance))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Removal candidates after the per-key check.
    /// Guard against mass deletion: if at least half of the layout would disappear at once,
    /// we suspect an enumeration problem (Explorer.exe restarting, worker window timeout)
    /// (in that case nothing).
    /// </summary>
    public static List<string> StaleKeys(RestorePlan plan, int layoutCount,
        Dictionary<string, int> missingCounter, int requiredChecks = 3)
    {
        var missing = new HashSet<string>(plan.MissingOnDesktop, StringComparer.Ordinal);
        // remove counters of keys that are back
        foreach (var k in missingCounter.Keys.Where(k => !missing.Contains(k)).ToList())
            missingCounter.Remove(k);
        // Checks where at least half is missing are not counted, so icons still loading after
        // such a period do not arrive stale.
        if (missing.Count * 2 < layoutCount)
            foreach (var k in missing)
                missingCounter[k] = missingCounter.TryGetValue(k, out int n) ? n + 1 : 1;
        // Example: layoutCount 10 with 5 missing returns nothing; with 4 missing, keys seen
        // missing requiredChecks times are returned.
        if (missing.Count == 0 || missing.Count * 2 >= layoutCount) return new List<string>();
        return missingCounter.Where(kv => kv.Value >= requiredChecks).Select(kv => kv.Key).ToList();
    }

    public static DesktopLayout RemoveIcons(DesktopLayout layout, IEnumerable<string> keys, DateTime nowUtc)
    {
        var drop = new HashSet<string>(keys, StringComparer.Ordinal);
        var copy = layout.Clone();
        copy.Icons.RemoveAll(e => drop.Contains(e.Key));
        copy.SavedUtc = nowUtc;
        copy.Source = "auto-removed";
        return copy;
    }

    /// <summary>
    /// Includes live icons absent from the layout (new or hidden ones).
    /// Icons demonstrably present in the layout under another key are updated and not duplicated.
    /// </summary>
    public static DesktopLayout Adopt(DesktopLayout layout, DesktopSnapshot snap,
        IReadOnlyList<MonitorInfo> monitors, IEnumerable<LiveIcon> icons, string source, DateTime nowUtc)
    {
        var copy = layout.Clone();
        foreach (var icon in icons)
        {
            var entry = ToEntry(icon, snap, monitors);
            int idx = copy.Icons.FindIndex(e => e.Key == icon.Key);
            if (idx < 0)
            {
                // Same name under a key no longer on the desktop: update instead of duplicating.
                idx = copy.Icons.FindIndex(e => string.Equals(e.Name, icon.Name, StringComparison.CurrentCultureIgnoreCase)
                    && !snap.Icons.Any(l => l.Key == e.Key));
            }
            if (idx >= 0) copy.Icons[idx] = entry;
            else copy.Icons.Add(entry);
        }
        copy.SavedUtc = nowUtc;
        copy.Source = source;
        return copy;
    }

    /* ============================================================
       Types
       ============================================================ */

    public sealed class PlanOptions
    {
        public int Tolerance { get; init; } = 3;
        public bool AllowPartial { get; init; }
        public ISet<string>? Blocked { get; init; }
    }
}
