namespace IconLock;

/// <summary>Timestamped lines appended to one file in the logs folder, from any thread.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static string? FilePath { get; private set; }

    public static void Init(string dir) => FilePath = Path.Combine(dir, "iconlock.log");

    public static void Write(string text)
    {
        if (FilePath == null) return;
        lock (Gate)
        {
            try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}{Environment.NewLine}"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
