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
        Task<Task> run;
        lock (_sync)
        {
            if (_shutdown is not null)
            {
                return _shutdown;
            }

            // The task is published before the shutdown starts, so a call from the shutdown's own
            // synchronous part gets it instead of running the shutdown again.
            run = new Task<Task>(shutdown);
            _shutdown = run.Unwrap();
            _shutdown.ContinueWith(
                static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        // Started on the caller's thread: App's shutdown closes windows and calls Exit on the UI
        // thread. A synchronous throw ends up in the task like an asynchronous one.
        run.RunSynchronously();
        return _shutdown;
    }
}
