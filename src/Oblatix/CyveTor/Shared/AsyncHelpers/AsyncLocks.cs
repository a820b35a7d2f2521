namespace Oblatix.CyveTor.Shared.AsyncHelpers;

/// <summary>
/// One exclusive lock per key. Disposing the release token frees the key; with removeUnusedLocks a
/// key that nobody holds or waits for is forgotten.
/// </summary>
public class AsyncLockWithKey(bool removeUnusedLocks)
{
    private readonly Dictionary<object, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public async Task<ReleaseToken> LockAsync(object key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.GetValueOrDefault(key);
            semaphore = entry.Semaphore ?? new SemaphoreSlim(1, 1);
            _locks[key] = (semaphore, entry.Users + 1);
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Release(key, held: false);
            throw;
        }

        return new ReleaseToken(() => Release(key, held: true));
    }

    private void Release(object key, bool held)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (held)
                entry.Semaphore.Release();
            if (entry.Users == 1 && removeUnusedLocks)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }

    public sealed class ReleaseToken(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}

/// <summary>
/// The one exclusive lock for timeline changes; it is held until disposed.
/// </summary>
public sealed class AsyncGlobalLock : IDisposable
{
    private static readonly SemaphoreSlim TimelineChanges = new(1, 1);

    private AsyncGlobalLock(string caller)
    {
        Caller = caller;
    }

    public string Caller { get; }

    public static async Task<AsyncGlobalLock> LockForTimelineChanges(string caller, CancellationToken cancellationToken)
    {
        await TimelineChanges.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AsyncGlobalLock(caller);
    }

    public void Dispose() => TimelineChanges.Release();
}
