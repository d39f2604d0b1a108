// Stand-in for Windows' desktop (not Windows code): the monitors, the icons and the mouse live in
// one JSON file named by ICONLOCK_DESKTOP. Edit it to play Explorer, the user or a monitor change.
using System.Text.Json;
using IconLock.Core;

namespace IconLock.Native;

internal sealed class DesktopFile
{
    /// <summary>Fixed handles of the stand-in desktop's list view and its top-level window.</summary>
    public static readonly IntPtr ListView = (IntPtr)0x10010, DesktopWindow = (IntPtr)0x10020;

    public List<MonitorInfo> Monitors { get; set; } = new();
    public DesktopSnapshot Desktop { get; set; } = new();
    public bool ButtonDown { get; set; }
    public DateTime? MouseUpUtc { get; set; }

    public static string FilePath => Environment.GetEnvironmentVariable("ICONLOCK_DESKTOP")
        ?? throw new InvalidOperationException("ICONLOCK_DESKTOP is not set");

    public static DesktopFile Load()
        => JsonSerializer.Deserialize<DesktopFile>(File.ReadAllText(FilePath), DataStore.Json)
           ?? throw new InvalidDataException("empty desktop file");

    public void Save() => DataStore.WriteAtomic(FilePath, JsonSerializer.Serialize(this, DataStore.Json));
}
