namespace IconLock.Core;

/// <summary>
/// Protection against oscillation and degradation: ceiling of restoration attempts per icon,
/// then blacklisting of this icon, and ceiling (max per window) of the number of restorations.
/// </summary>
public sealed class LoopGuard
{
    public int MaxAttemptsPerIcon { get; init; } = 3;
    public int MaxRestores { get; init; } = 8;
    public TimeSpan Window { get; init; } = TimeSpan.FromMinutes(2);

    private readonly Dictionary<string, int> _failures = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _restores = new();

    /// <summary>
    /// Recomputed on every read; a key stays blocked until RecordSuccess or Reset clears its count.
    /// </summary>
    public HashSet<string> Blocked => _failures
        .Where(kv => kv.Value >= MaxAttemptsPerIcon).Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);

    public void RecordFailure(string key) =>
        _failures[key] = _failures.TryGetValue(key, out int n) ? n + 1 : 1;

    public void RecordSuccess(string key) => _failures.Remove(key);

    public bool TryRegisterRestore(DateTime nowUtc)
    {
        // Entries exactly Window old are kept; only strictly older ones expire.
        while (_restores.Count > 0 && nowUtc - _restores.Peek() > Window)
            _restores.Dequeue();
        // A refused restore is not queued, so refusals do not extend the lockout.
        if (_restores.Count >= MaxRestores) return false;
        _restores.Enqueue(nowUtc);
        return true;
    }

    public void Reset()
    {
        _failures.Clear();
        _restores.Clear();
    }
}
