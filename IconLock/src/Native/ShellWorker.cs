using System.Collections.Concurrent;

namespace IconLock.Native;

/// <summary>
/// Runs every ShellSession call on one STA thread, as the shell's COM objects need. A failed call
/// drops the session, so the next call connects to Explorer afresh.
/// </summary>
internal sealed class ShellWorker : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private ShellSession? _session;

    public ShellWorker()
    {
        var thread = new Thread(() => { foreach (var work in _queue.GetConsumingEnumerable()) work(); })
        { IsBackground = true, Name = "IconLock shell" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Task<T> Run<T>(Func<ShellSession, T> call) => Post(() => call(_session ??= new ShellSession()));

    public Task ResetAsync() => Post(() => _session = null);

    private Task<T> Post<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { _session = null; done.SetException(ex); }
        });
        return done.Task;
    }

    public void Dispose() => _queue.CompleteAdding();
}
