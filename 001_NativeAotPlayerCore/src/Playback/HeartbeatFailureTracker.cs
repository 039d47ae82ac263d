/*
 * Counts consecutive heartbeat failures under one lock and latches once the count reaches the
 * threshold, which defaults to 2. After that, neither record method changes any state, so the
 * latch never resets.
 */
namespace NativeAotPlayer.Core.Playback;

public sealed class HeartbeatFailureTracker
{
    private readonly int _failureThreshold;
    private readonly object _sync = new();
    private int _consecutiveFailures;
    private bool _thresholdReached;

    public HeartbeatFailureTracker(int failureThreshold = 2)
    {
        if (failureThreshold <= 0)
            throw new ArgumentOutOfRangeException(nameof(failureThreshold));
        _failureThreshold = failureThreshold;
    }

    public int ConsecutiveFailures
    {
        get
        {
            lock (_sync)
                return _consecutiveFailures;
        }
    }

    public bool ThresholdReached
    {
        get
        {
            lock (_sync)
                return _thresholdReached;
        }
    }

    /// <summary>
    /// Returns true only on the call that sets the latch. With threshold 2: the first failure makes
    /// the count 1 and returns false, the second makes it 2 and returns true, and the third returns
    /// false with the count still 2.
    /// </summary>
    public bool RecordFailure()
    {
        lock (_sync)
        {
            if (_thresholdReached)
                return false;

            _consecutiveFailures++;
            if (_consecutiveFailures < _failureThreshold)
                return false;

            _thresholdReached = true;
            return true;
        }
    }

    public void RecordSuccess()
    {
        lock (_sync)
        {
            // Once latched, a success leaves the count as it stands.
            if (!_thresholdReached)
                _consecutiveFailures = 0;
        }
    }
}
