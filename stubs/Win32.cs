// Stand-in for Windows' desktop (not Windows code). Hooks are remembered; while one is installed a
// timer on the UI thread watches the ICONLOCK_DESKTOP file: a changed file raises the WinEvent
// callback for the desktop list view, a newer mouseUpUtc a WM_LBUTTONUP on the desktop.
using System.Text.Json;
using IconLock.Core;

namespace IconLock.Native;

internal static partial class Win32
{
    private static readonly Dictionary<IntPtr, WinEventDelegate> WinEventHooks = new();
    private static readonly Dictionary<IntPtr, LowLevelMouseProc> MouseHooks = new();
    private static int _nextHook = 0x100;
    private static System.Windows.Forms.Timer? _watch;
    private static string? _lastText;
    private static DateTime? _lastMouseUp;
    private static bool _desktopForeground;

    /// <summary>
    /// Returns true without changing the working set, unlike Windows, which trims the process's
    /// memory.
    /// </summary>
    public static bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumSize, IntPtr maximumSize) => true;
    public static IntPtr GetModuleHandle(string? moduleName) => (IntPtr)1;
    /// <summary>
    /// Every message name gets the same 0xC100 in this stub, whereas Windows gives each distinct
    /// name its own id in 0xC000–0xFFFF.
    /// </summary>
    public static uint RegisterWindowMessage(string message) => 0xC100;
    /// <summary>
    /// Returns true without registering, so no WM_WTSSESSION_CHANGE messages arrive, unlike on
    /// Windows.
    /// </summary>
    public static bool WTSRegisterSessionNotification(IntPtr hwnd, int flags) => true;
    public static bool WTSUnRegisterSessionNotification(IntPtr hwnd) => true;
    /// <summary>
    /// Zero here, whereas Windows passes the event to the next hook and returns its result.
    /// </summary>
    public static IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam) => IntPtr.Zero;
    public static IntPtr GetAncestor(IntPtr hwnd, uint flags) => hwnd == DesktopFile.ListView ? DesktopFile.DesktopWindow : hwnd;
    public static IntPtr GetForegroundWindow() => _desktopForeground ? DesktopFile.DesktopWindow : IntPtr.Zero;
    public static void StyleTitleBar(IntPtr hwnd, bool dark, int captionBgr, int textBgr) { }

    public static bool MouseButtonDown()
    {
        try { return DesktopFile.Load().ButtonDown; }
        catch { return false; }
    }

    public static IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
        WinEventDelegate proc, uint idProcess, uint idThread, uint flags)
    {
        var hook = (IntPtr)(++_nextHook);
        WinEventHooks[hook] = proc;
        Watch();
        return hook;
    }

    public static bool UnhookWinEvent(IntPtr hook) => WinEventHooks.Remove(hook);

    public static IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc proc, IntPtr hMod, uint threadId)
    {
        var hook = (IntPtr)(++_nextHook);
        MouseHooks[hook] = proc;
        Watch();
        return hook;
    }

    public static bool UnhookWindowsHookEx(IntPtr hook) => MouseHooks.Remove(hook);

    private static void Watch()
    {
        if (_watch != null) return;
        (_lastText, _lastMouseUp) = Read();
        _watch = new System.Windows.Forms.Timer { Interval = 250 };
        _watch.Tick += (_, _) => Poll();
        _watch.Start();
    }

    private static (string? text, DateTime? mouseUp) Read()
    {
        try
        {
            var text = File.ReadAllText(DesktopFile.FilePath);
            return (text, JsonSerializer.Deserialize<DesktopFile>(text, DataStore.Json)?.MouseUpUtc);
        }
        catch { return (null, null); }
    }

    private static void Poll()
    {
        if (WinEventHooks.Count == 0 && MouseHooks.Count == 0) return;
        var (text, mouseUp) = Read();
        if (mouseUp > _lastMouseUp || (mouseUp != null && _lastMouseUp == null))
        {
            _lastMouseUp = mouseUp;
            _desktopForeground = true;
            try { foreach (var proc in MouseHooks.Values.ToList()) proc(0, (IntPtr)WM_LBUTTONUP, IntPtr.Zero); }
            finally { _desktopForeground = false; }
        }
        if (text != _lastText)
        {
            _lastText = text;
            foreach (var (hook, proc) in WinEventHooks.ToList())
                proc(hook, EVENT_OBJECT_REORDER, DesktopFile.ListView, 0, 0, 0, 0);
        }
    }
}
