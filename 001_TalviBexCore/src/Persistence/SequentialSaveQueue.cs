/*
 * Chains saves so each snapshot is written after the previous save finishes, in enqueue order.
 * Every snapshot is saved and none are merged. FlushAsync hands back the current tail so callers
 * can await pending writes.
 */
namespace TalviBex.Core.Persistence;

/// <summary>
/// Serializes complete snapshots for one configuration file. A failed save
/// never prevents subsequent attempts from retrying with the latest snapshot.
/// </summary>
public sealed class SequentialSaveQueue<T>
{
    private readonly Func<T, Task> _save;
    private readonly Action<Exception>? _onError;
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public SequentialSaveQueue(Func<T, Task> save, Action<Exception>? onError = null)
    {
        _save = save;
        _onError = onError;
    }

    public void Enqueue(T snapshot)
    {
        lock (_gate)
        {
            // The continuation ignores the previous task's outcome, so a faulted save still lets
            // the next one run. Unwrap makes the tail wait for the async save itself.
            _tail = _tail.ContinueWith(_ => SaveSafelyAsync(snapshot),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap();
        }
    }

    public Task FlushAsync()
    {
        lock (_gate) return _tail;
    }

    private async Task SaveSafelyAsync(T snapshot)
    {
        try
        {
            await _save(snapshot).ConfigureAwait(false);
        }
        catch (Exception exception) when (_onError is not null)
        {
            _onError(exception);
        }
    }
}
