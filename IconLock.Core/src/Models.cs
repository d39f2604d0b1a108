using System.Text.Json.Serialization;

namespace IconLock.Core;

public readonly record struct RectI(int Left, int Top, int Right, int Bottom)
{
    [JsonIgnore]
    public int Width => Right - Left;
    [JsonIgnore]
    public int Height => Bottom - Top;

    /// <summary>
    /// Right and Bottom are exclusive; a rectangle of zero width contains nothing.
    /// </summary>
    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;

    public static RectI FromSize(int x, int y, int w, int h) => new(x, y, x + w, y + h);
}

/// <summary>
/// Physical monitor. Bounds are absolute coordinates of the virtual desktop.
/// Id identifies the monitor across saved layouts.
/// </summary>
public sealed class MonitorInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string GdiName { get; set; } = "";
    public RectI Bounds { get; set; }
    public RectI WorkArea { get; set; }
    public int Rotation { get; set; }
    public bool Primary { get; set; }
    public int Dpi { get; set; } = 96;

    [JsonIgnore]
    public bool Portrait => Bounds.Height > Bounds.Width;

    /// <summary>
    /// 96 DPI is 100 percent; 144 gives 150.
    /// </summary>
    [JsonIgnore]
    public int ScalePercent => (int)Math.Round(Dpi * 100.0 / 96.0);

    /// <summary>Physical characteristics used to recognize a monitor.</summary>
    [JsonIgnore]
    public string Signature => $"{Id}|{Bounds.Width}x{Bounds.Height}|r{Rotation}|d{Dpi}";

    /// <summary>
    /// Shallow copy; RectI is a value type, so bounds are copied.
    /// </summary>
    public MonitorInfo Clone() => (MonitorInfo)MemberwiseClone();
}

/// <summary>An icon recorded in the layout.</summary>
public sealed class IconEntry
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string MonitorId { get; set; } = "";
    /// <summary>
    /// Offset from the owning monitor's Bounds top-left, or absolute when no monitor owned the
    /// icon.
    /// </summary>
    public int RelX { get; set; }
    public int RelY { get; set; }
    // Absolute coordinates at save time.
    public int X { get; set; }
    public int Y { get; set; }
}
