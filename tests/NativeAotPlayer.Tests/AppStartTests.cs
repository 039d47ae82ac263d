/*
 * Tests the app's start and exit helpers. A named single-instance lock cannot be taken a second
 * time until the first holder is disposed. A shutdown gate runs its delegate once and hands every
 * caller, including a reentrant one, the same task, and a failed run can be dropped without an
 * unobserved task exception.
 */
using NativeAotPlayer.App.WinUi;

namespace NativeAotPlayer.Tests;

/// <summary>
/// App's start and exit: the single-instance lock and the once-only shutdown.
/// </summary>
public class AppStartTests
{
    [Fact]
    public async Task Second_copy_is_refused_until_the_first_releases_the_lock_from_any_thread()
    {
        // A fresh GUID per run keeps this lock from clashing with another run or test.
        var name = @"Local\nap-tests-" + Guid.NewGuid().ToString("N");
        var first = SingleInstanceGuard.TryAcquire(name);

        Assert.NotNull(first);
        Assert.Null(SingleInstanceGuard.TryAcquire(name));

        // Disposes on a thread-pool thread, which need not be the thread that acquired the lock.
        await Task.Run(first.Dispose);
        using var next = SingleInstanceGuard.TryAcquire(name);
        Assert.NotNull(next);
    }

    [Fact]
    public async Task Shutdown_runs_once_and_later_callers_get_its_task()
    {
        var gate = new ShutdownTaskGate();
        var runs = 0;
        var release = new TaskCompletionSource();
        Task? reentered = null;
        Task Count() { runs++; return Task.CompletedTask; }

        // The shutdown's synchronous part calls the gate again on the same thread.
        var first = gate.RunAsync(async () => { runs++; reentered = gate.RunAsync(Count); await release.Task; });
        var second = gate.RunAsync(Count);
        release.SetResult();
        await second;

        Assert.Same(first, second);
        Assert.Same(first, reentered);
        Assert.Equal(1, runs);
    }

    [Fact]
    public void Failed_shutdown_whose_task_is_dropped_raises_no_unobserved_exception()
    {
        var failure = new IOException("shutdown failed");
        var unobserved = 0;
        EventHandler<UnobservedTaskExceptionEventArgs> handler = (_, args) =>
        {
            if (args.Exception.InnerExceptions.Contains(failure))
            {
                Interlocked.Increment(ref unobserved);
            }
        };
        TaskScheduler.UnobservedTaskException += handler;
        try
        {
            RunAndDrop(failure);
            // A faulted task raises UnobservedTaskException only when it is finalized, so the test
            // collects, waits for finalizers and collects again before counting.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        finally
        {
            TaskScheduler.UnobservedTaskException -= handler;
        }

        Assert.Equal(0, unobserved);
    }

    // A separate frame, so no reference to the faulted task outlives the call.
    private static void RunAndDrop(Exception failure) => _ = new ShutdownTaskGate().RunAsync(() => throw failure);
}
