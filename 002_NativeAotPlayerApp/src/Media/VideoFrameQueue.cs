/*
 * Bounded hand-off of decoded video frames from a producer to a consumer, guarded by one lock.
 * Enqueue blocks while the frame count, byte total or time span from the oldest queued frame is
 * over its limit; if the span grows past 3.5 s, it stops waiting and discards the oldest frames
 * instead. TryDequeue waits for a frame, and Stop releases both sides.
 */
using System.Collections.Concurrent;

namespace NativeAotPlayer.App.Media;

internal sealed class VideoFrameQueue
{
    /// <summary>
    /// A span over 3 s makes the producer wait, and a span over 3.5 s makes it drop frames instead
    /// of waiting.
    /// </summary>
    private const double MaximumBufferedSeconds = 3;
    private const double SevereBacklogSeconds = 3.5;
    private const int MaximumFrameCount = 120;
    private const long MaximumBytes = 64L * 1024 * 1024;
    private readonly object _sync = new();
    private readonly Queue<QueuedFrame> _frames = new();
    private readonly Action<long>? _frameDropped;
    private long _bufferedBytes;
    private bool _stopped;

    internal readonly record struct QueuedFrame(
        FfmpegVideoFrame Frame,
        double PresentationTimeSeconds);

    internal VideoFrameQueue(Action<long>? frameDropped = null) => _frameDropped = frameDropped;

    internal int Count
    {
        get
        {
            lock (_sync) return _frames.Count;
        }
    }

    internal void Enqueue(
        FfmpegVideoFrame frame,
        double presentationTimeSeconds,
        CancellationToken cancellationToken)
    {
        // A frame larger than the whole byte budget could never fit, so it is reported as dropped
        // and not queued.
        var pixelBytes = (long)frame.BgraPixels.Length;
        if (pixelBytes > MaximumBytes)
        {
            DropOne();
            return;
        }
        lock (_sync)
        {
            // Waits in 100 ms slices so cancellation is noticed even if no pulse arrives.
            while (!_stopped && !cancellationToken.IsCancellationRequested &&
                ((_frames.Count >= MaximumFrameCount || _bufferedBytes + pixelBytes > MaximumBytes ||
                    IsBeyondBufferLimit(presentationTimeSeconds)) &&
                    !IsSeverelyBacklogged(presentationTimeSeconds)))
                Monitor.Wait(_sync, 100);
            if (_stopped || cancellationToken.IsCancellationRequested) return;
            // Drops from the head; e.g. head at 10.0 s and incoming at 13.6 s gives 3.6 > 3.5, so
            // the head is discarded.
            while (_frames.Count > 0 && (_frames.Count >= MaximumFrameCount ||
                _bufferedBytes + pixelBytes > MaximumBytes || IsSeverelyBacklogged(presentationTimeSeconds)))
            {
                _bufferedBytes -= (long)_frames.Dequeue().Frame.BgraPixels.Length;
                _frameDropped?.Invoke(1);
            }
            _frames.Enqueue(new QueuedFrame(frame, presentationTimeSeconds));
            _bufferedBytes += pixelBytes;
            Monitor.PulseAll(_sync);
        }
    }

    internal bool TryDequeue(out QueuedFrame frame, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            while (_frames.Count == 0 && !_stopped && !cancellationToken.IsCancellationRequested)
                Monitor.Wait(_sync, 100);
            // Frames still queued are handed out even after cancellation; false means stopped or
            // cancelled with nothing left.
            if (_frames.Count == 0)
            {
                frame = default;
                return false;
            }
            frame = _frames.Dequeue();
            _bufferedBytes -= (long)frame.Frame.BgraPixels.Length;
            Monitor.PulseAll(_sync);
            return true;
        }
    }

    internal void Stop()
    {
        lock (_sync)
        {
            _stopped = true;
            // Cleared frames are not reported to the drop callback.
            _frames.Clear();
            _bufferedBytes = 0;
            Monitor.PulseAll(_sync);
        }
    }

    private bool IsBeyondBufferLimit(double incomingTimestamp) =>
        _frames.Count > 0 && incomingTimestamp - _frames.Peek().PresentationTimeSeconds > MaximumBufferedSeconds;

    private bool IsSeverelyBacklogged(double incomingTimestamp) =>
        _frames.Count > 0 && incomingTimestamp - _frames.Peek().PresentationTimeSeconds >
            SevereBacklogSeconds;

    private void DropOne() => _frameDropped?.Invoke(1);
}
