using System.Runtime.InteropServices;
using IconLock.Core;

namespace IconLock.Native;

/// <summary>
/// Explorer's desktop view through the shell's own interfaces: IShellWindows finds the desktop,
/// its top-level browser hands out the active view, and IFolderView(2) reads and places the icons.
/// </summary>
internal sealed class ShellSession
{
    private const int SWC_DESKTOP = 8, SWFO_NEEDDISPATCH = 1, CSIDL_DESKTOP = 0;
    private const uint SVGIO_ALLVIEW = 2, SVSI_SELECT = 1, SVSI_POSITIONITEM = 0x80;
    private const int SIGDN_NORMALDISPLAY = 0, SIGDN_DESKTOPABSOLUTEPARSING = unchecked((int)0x80028000);
    private static readonly Guid SID_STopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static readonly Guid IID_IShellBrowser = new("000214E2-0000-0000-C000-000000000046");
    private static readonly Guid IID_IShellItem = new("43826D1E-E718-42EE-BC55-A1E261C37BFE");

    private readonly IFolderView2 _view;

    public IntPtr ListView { get; }
    public uint ExplorerPid { get; }

    public ShellSession()
    {
        var windows = (IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"))!)!;
        // The desktop's location as VT_I4, the root as VT_EMPTY.
        object loc = CSIDL_DESKTOP, root = null!;
        var disp = windows.FindWindowSW(ref loc, ref root, SWC_DESKTOP, out _, SWFO_NEEDDISPATCH)
                   ?? throw new InvalidOperationException("desktop window not found");
        var sid = SID_STopLevelBrowser;
        var iid = IID_IShellBrowser;
        ((IServiceProvider)disp).QueryService(ref sid, ref iid, out var browserPtr);
        var browser = (IShellBrowser)Marshal.GetObjectForIUnknown(browserPtr);
        Marshal.Release(browserPtr);
        browser.QueryActiveShellView(out var shellView);
        _view = (IFolderView2)shellView;
        ((IOleWindow)shellView).GetWindow(out var defView);
        ListView = FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
        GetWindowThreadProcessId(ListView, out uint pid);
        ExplorerPid = pid;
    }

    public DesktopSnapshot ReadSnapshot()
    {
        var origin = new POINT();
        ClientToScreen(ListView, ref origin);
        _view.GetSpacing(out var spacing);
        var snap = new DesktopSnapshot
        {
            OriginX = origin.X,
            OriginY = origin.Y,
            SpacingX = spacing.X,
            SpacingY = spacing.Y,
            AutoArrange = _view.GetAutoArrange() == 0,
            ReadUtc = DateTime.UtcNow,
        };
        _view.ItemCount(SVGIO_ALLVIEW, out int count);
        for (int i = 0; i < count; i++)
        {
            _view.Item(i, out var pidl);
            try
            {
                _view.GetItemPosition(pidl, out var pt);
                _view.GetSelectionState(pidl, out uint state);
                var iid = IID_IShellItem;
                _view.GetItem(i, ref iid, out var obj);
                var item = (IShellItem)obj;
                item.GetDisplayName(SIGDN_DESKTOPABSOLUTEPARSING, out var key);
                item.GetDisplayName(SIGDN_NORMALDISPLAY, out var name);
                snap.Icons.Add(new LiveIcon { Key = key, Name = name, X = pt.X, Y = pt.Y, Selected = (state & SVSI_SELECT) != 0 });
            }
            finally { Marshal.FreeCoTaskMem(pidl); }
        }
        return snap;
    }

    /// <summary>Places every item the moves name; returns how many were found and placed.</summary>
    public int ApplyMoves(IReadOnlyList<PlannedMove> moves)
    {
        var wanted = moves.GroupBy(m => m.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var pidls = new List<IntPtr>();
        var points = new List<POINT>();
        try
        {
            _view.ItemCount(SVGIO_ALLVIEW, out int count);
            for (int i = 0; i < count && pidls.Count < wanted.Count; i++)
            {
                var iid = IID_IShellItem;
                _view.GetItem(i, ref iid, out var obj);
                ((IShellItem)obj).GetDisplayName(SIGDN_DESKTOPABSOLUTEPARSING, out var key);
                if (!wanted.TryGetValue(key, out var move)) continue;
                _view.Item(i, out var pidl);
                pidls.Add(pidl);
                points.Add(new POINT { X = move.ToX, Y = move.ToY });
            }
            if (pidls.Count > 0)
                _view.SelectAndPositionItems((uint)pidls.Count, pidls.ToArray(), points.ToArray(), SVSI_POSITIONITEM);
            return pidls.Count;
        }
        finally { foreach (var p in pidls) Marshal.FreeCoTaskMem(p); }
    }

    // ----- interop ------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string? title);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hwnd, ref POINT pt);

    [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IShellWindows
    {
        int Count { get; }
        [return: MarshalAs(UnmanagedType.IDispatch)] object Item([In, MarshalAs(UnmanagedType.Struct)] object index);
        [return: MarshalAs(UnmanagedType.IUnknown)] object _NewEnum();
        void Register([MarshalAs(UnmanagedType.IDispatch)] object pid, int hwnd, int swClass, out int cookie);
        void RegisterPending(int threadId, [In, MarshalAs(UnmanagedType.Struct)] ref object loc, [In, MarshalAs(UnmanagedType.Struct)] ref object locRoot, int swClass, out int cookie);
        void Revoke(int cookie);
        void OnNavigate(int cookie, [In, MarshalAs(UnmanagedType.Struct)] ref object loc);
        void OnActivated(int cookie, bool active);
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object FindWindowSW([In, MarshalAs(UnmanagedType.Struct)] ref object loc, [In, MarshalAs(UnmanagedType.Struct)] ref object locRoot,
            int swClass, out int hwnd, int options);
    }

    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        void QueryService(ref Guid service, ref Guid riid, out IntPtr obj);
    }

    [ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleWindow
    {
        void GetWindow(out IntPtr hwnd);
        void ContextSensitiveHelp(bool enterMode);
    }

    [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        void GetWindow(out IntPtr hwnd);
        void ContextSensitiveHelp(bool enterMode);
        void InsertMenusSB(IntPtr menu, IntPtr widths);
        void SetMenuSB(IntPtr menu, IntPtr olemenu, IntPtr activeObject);
        void RemoveMenusSB(IntPtr menu);
        void SetStatusTextSB([MarshalAs(UnmanagedType.LPWStr)] string text);
        void EnableModelessSB(bool enable);
        void TranslateAcceleratorSB(IntPtr msg, ushort id);
        void BrowseObject(IntPtr pidl, uint flags);
        void GetViewStateStream(uint mode, out IntPtr stream);
        void GetControlWindow(uint id, out IntPtr hwnd);
        void SendControlMsg(uint id, uint msg, IntPtr wParam, IntPtr lParam, out IntPtr result);
        void QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object view);
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr bc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem parent);
        void GetDisplayName(int sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }

    [ComImport, Guid("1AF3A467-214F-4298-908E-06B03E0B39F9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFolderView2
    {
        // IFolderView
        void GetCurrentViewMode(out uint mode);
        void SetCurrentViewMode(uint mode);
        void GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object folder);
        void Item(int index, out IntPtr pidl);
        void ItemCount(uint flags, out int count);
        void Items(uint flags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object items);
        void GetSelectionMarkedItem(out int item);
        void GetFocusedItem(out int item);
        void GetItemPosition(IntPtr pidl, out POINT pt);
        void GetSpacing(out POINT pt);
        void GetDefaultSpacing(out POINT pt);
        [PreserveSig] int GetAutoArrange();
        void SelectItem(int item, uint flags);
        void SelectAndPositionItems(uint count, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] pidls,
            [MarshalAs(UnmanagedType.LPArray)] POINT[] points, uint flags);
        // IFolderView2
        void SetGroupBy(IntPtr key, bool ascending);
        void GetGroupBy(IntPtr key, out bool ascending);
        void SetViewProperty(IntPtr pidl, IntPtr key, IntPtr value);
        void GetViewProperty(IntPtr pidl, IntPtr key, IntPtr value);
        void SetTileViewProperties(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string list);
        void SetExtendedTileViewProperties(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr)] string list);
        void SetText(int type, [MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetCurrentFolderFlags(uint mask, uint flags);
        void GetCurrentFolderFlags(out uint flags);
        void GetSortColumnCount(out int count);
        void SetSortColumns(IntPtr columns, int count);
        void GetSortColumns(IntPtr columns, int count);
        void GetItem(int item, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object obj);
        void GetVisibleItem(int start, bool previous, out int item);
        void GetSelectedItem(int start, out int item);
        void GetSelection(bool noneImpliesFolder, out IntPtr items);
        void GetSelectionState(IntPtr pidl, out uint flags);
    }
}
