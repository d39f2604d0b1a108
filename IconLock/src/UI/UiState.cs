using IconLock.Core;
using IconLock.Engine;

namespace IconLock.UI;

/// <summary>Status text, tag and signal colour for the engine's state.</summary>
internal static class UiState
{
    public static string StatusText(LockEngine e) => e.State switch
    {
        LockState.Locked => Strings.T("state.locked"),
        LockState.Waiting => Strings.T("state.waiting"),
        LockState.Pending => Strings.F("state.pending", e.Detail),
        LockState.Restoring => Strings.T("state.restoring"),
        LockState.Paused => Strings.T("state.paused"),
        LockState.Dragging => Strings.T("state.dragging"),
        LockState.ExplorerUnavailable => Strings.T("state.explorer"),
        LockState.AutoArrange => Strings.T("state.autoarrange"),
        LockState.NoLayout => Strings.T("state.nolayout"),
        LockState.UnknownConfig => Strings.T("state.unknown"),
        _ => Strings.T("state.off"),
    };

    public static string Tag(LockEngine e) => e.State switch
    {
        LockState.Locked => Strings.T("tag.locked"),
        LockState.Off => Strings.T("tag.off"),
        LockState.Restoring => Strings.T("tag.busy"),
        LockState.Waiting or LockState.Pending or LockState.Dragging => Strings.T("tag.wait"),
        _ => Strings.T("tag.check"),
    };

    public static Color Sig(LockEngine e) => Pick(e, deep: false);

    public static Color SigDeep(LockEngine e) => Pick(e, deep: true);

    public static bool Busy(LockEngine e) => e.State == LockState.Restoring;

    private static Color Pick(LockEngine e, bool deep)
    {
        var p = Theme.P;
        return e.State switch
        {
            LockState.Locked => deep ? p.OnDeep : p.On,
            LockState.Off => deep ? p.IdleDeep : p.Idle,
            LockState.Waiting or LockState.Pending or LockState.Restoring or LockState.Dragging => deep ? p.WarnDeep : p.Warn,
            _ => deep ? p.AlertDeep : p.Alert,
        };
    }
}
