namespace IconLock.Engine;

/// <summary>What the lock is doing right now; UiState turns it into text, tag and colour.</summary>
internal enum LockState
{
    Off,
    Waiting,
    Locked,
    Pending,
    Restoring,
    Paused,
    Dragging,
    ExplorerUnavailable,
    AutoArrange,
    NoLayout,
    UnknownConfig
}

/// <summary>Outcome of a save or restore, with the message shown to the user.</summary>
internal sealed record OperationResult(bool Success, string Message, int Count = 0);
