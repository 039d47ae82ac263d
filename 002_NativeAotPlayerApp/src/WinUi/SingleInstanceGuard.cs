namespace NativeAotPlayer.App.WinUi;

/// <summary>
/// Keeps a second copy of the player from starting: the first copy holds a handle to a named
/// Mutex for its lifetime, and a later TryAcquire that finds the mutex already there gets null.
/// Only the handle matters, never ownership, so Dispose may run on any thread.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
    }

    public static SingleInstanceGuard? TryAcquire(string name)
    {
        var mutex = new Mutex(false, name, out var createdNew);
        if (createdNew)
        {
            return new SingleInstanceGuard(mutex);
        }

        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Closing the last handle removes the mutex, so the next copy can start.
    /// </summary>
    public void Dispose() => _mutex.Dispose();
}
