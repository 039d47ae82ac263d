namespace NativeAotPlayer.App.WinUi;

/// <summary>
/// Runs the application's shutdown once. Later calls get the task of the first run, and a failure
/// of that task is marked observed, so callers may drop it without an UnobservedTaskException.
/// </summary>
internal sealed class ShutdownTaskGate
{
    private readonly object _sync = new();
    private Task? _shutdown;

    public Task RunAsync(Func<Task> shutdown)
    {
        lock (_sync)
        {
            if (_shutdown is null)
            {
                // Started on the caller's thread: App's shutdown closes windows and calls Exit on
                // the UI thread. A synchronous throw ends up in the task like an asynchronous one.
                _shutdown = Run(shutdown);
                _shutdown.ContinueWith(
                    static task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            return _shutdown;
        }

        static async Task Run(Func<Task> shutdown) => await shutdown();
    }
}
