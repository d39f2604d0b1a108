// Stand-in for Windows' desktop (not Windows code): Explorer's desktop view is the ICONLOCK_DESKTOP file.
using IconLock.Core;

namespace IconLock.Native;

internal sealed class ShellSession
{
    public IntPtr ListView => DesktopFile.ListView;
    public uint ExplorerPid => 4242;

    /// <summary>Reads the file afresh; a missing or unreadable file throws, as an unreachable Explorer does.</summary>
    public DesktopSnapshot ReadSnapshot()
    {
        var snap = DesktopFile.Load().Desktop;
        snap.ReadUtc = DateTime.UtcNow;
        return snap;
    }

    public int ApplyMoves(IReadOnlyList<PlannedMove> moves)
    {
        var file = DesktopFile.Load();
        int placed = 0;
        foreach (var move in moves)
        {
            var icon = file.Desktop.Icons.FirstOrDefault(i => i.Key == move.Key);
            if (icon == null) continue;
            icon.X = move.ToX;
            icon.Y = move.ToY;
            placed++;
        }
        file.Save();
        return placed;
    }
}
