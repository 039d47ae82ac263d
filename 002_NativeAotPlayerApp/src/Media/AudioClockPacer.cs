/*
 * Blocks an audio producer until an AudioRingBuffer has room for a write, holding queued bytes
 * near a target without dropping data. The constructor turns frame counts into byte limits.
 * WaitForSpace grows the ring up to the capacity limit or polls until it drains, tallying waits
 * atomically.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace NativeAotPlayer.App.Media;

internal sealed class AudioClockPacer
{
    private readonly int _maximumQueueBytes;
    private readonly int _maximumCapacityBytes;
    private long _waitCount;
    private long _waitTicks;

    public AudioClockPacer(
        int sampleFrameBytes,
        int samplesPerQueueFrame,
        int pacingTargetFrameCount,
        int? maximumQueueFrameCount = null)
    {
        if (sampleFrameBytes <= 0) throw new ArgumentOutOfRangeException(nameof(sampleFrameBytes));
        if (pacingTargetFrameCount <= 0) throw new ArgumentOutOfRangeException(nameof(pacingTargetFrameCount));
        int maximumCapacityFrameCount = maximumQueueFrameCount ?? pacingTargetFrameCount;
        if (maximumCapacityFrameCount < pacingTargetFrameCount) throw new ArgumentOutOfRangeException(nameof(maximumQueueFrameCount));
        if (samplesPerQueueFrame <= 0) throw new ArgumentOutOfRangeException(nameof(samplesPerQueueFrame));

        // For example, 4-byte frames, 1024 samples per queue frame and a target of 8 give 32768
        // bytes.
        _maximumQueueBytes = checked(sampleFrameBytes * samplesPerQueueFrame * pacingTargetFrameCount);
        _maximumCapacityBytes = checked(sampleFrameBytes * samplesPerQueueFrame * maximumCapacityFrameCount);
    }

    public long WaitCount => Interlocked.Read(ref _waitCount);
    public long WaitTicks => Interlocked.Read(ref _waitTicks);

    public void WaitForSpace(
        AudioRingBuffer queue,
        int incomingBytes,
        CancellationToken cancellationToken)
    {
        if (incomingBytes <= 0) return;
        // A write above the capacity limit could never fit, so the loop would spin forever.
        if (incomingBytes > _maximumCapacityBytes) {
            throw new ArgumentException("单次音频写入超过实验模式的最大队列容量，无法在不丢弃数据的情况下等待。", nameof(incomingBytes));
        }

        bool waited = false;
        long start = 0;
        // Math.Max lets a write larger than the target through once the queue is empty.
        while (queue.Count + incomingBytes > Math.Max(_maximumQueueBytes, incomingBytes) ||
               queue.Count + incomingBytes > queue.Capacity) {
            cancellationToken.ThrowIfCancellationRequested();
            int currentCount = queue.Count;
            // The ring is grown instead of waited on only when it is below both limits but too
            // small for this write; the size doubles and is capped at the capacity limit.
            if (queue.Capacity < _maximumCapacityBytes &&
                currentCount < _maximumQueueBytes &&
                currentCount + incomingBytes > queue.Capacity) {
                int desired = Math.Max(queue.Capacity * 2, currentCount + incomingBytes);
                queue.Resize(Math.Min(_maximumCapacityBytes, desired));
                continue;
            }
            if (!waited) {
                waited = true;
                start = Stopwatch.GetTimestamp();
                Interlocked.Increment(ref _waitCount);
            }
            if (cancellationToken.CanBeCanceled) cancellationToken.WaitHandle.WaitOne(2);
            else Thread.Sleep(2);
        }

        // The total is in Stopwatch timestamp units and counts each wait once.
        if (waited) Interlocked.Add(ref _waitTicks, Stopwatch.GetTimestamp() - start);
    }
}
