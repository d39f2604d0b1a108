// Stand-in for Windows' desktop (not Windows code): the monitors are those of the ICONLOCK_DESKTOP file.
using IconLock.Core;

namespace IconLock.Native;

internal static class MonitorService
{
    public static List<MonitorInfo> GetMonitors() => DesktopFile.Load().Monitors;
}
