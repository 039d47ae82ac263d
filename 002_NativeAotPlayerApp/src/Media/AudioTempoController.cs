/*
 * Fills each audio device callback buffer from an AudioRingBuffer of decoded PCM, speeding
 * playback up slightly when the queue holds more than a target amount. Fill asks UpdateRatio for
 * 1.0 or 1.1 based on the queued frames, reads that many source frames into a preallocated work
 * buffer, and linearly interpolates them down to the output frame count. At 1.0, if the output is
 * still short, a second read copies raw PCM into the remaining space. Interlocked counters record
 * ratio changes and consumed and rendered frames so other threads can read them.
 */
using System.Runtime.InteropServices;

namespace NativeAotPlayer.App.Media;

/// <summary>
/// Byte counts returned by one Fill call; SourceBytesRead includes the bytes from the tail read.
/// </summary>
internal readonly record struct AudioTempoFillResult(int SourceBytesRead, int OutputBytesWritten, double Ratio);

/// <summary>
/// 在不改变 FFmpeg 重采样输出格式的前提下，按音频队列水位调整 SDL 消费速度。
/// 变速修正器只作用于已解码 PCM。
/// </summary>
internal sealed class AudioTempoController
{
    private readonly int _sampleFrameBytes;
    private readonly int _channels;
    private readonly int _bytesPerSample;
    /// <summary>
    /// Target queue depth in sample frames, which is the unit CountFrames returns.
    /// </summary>
    private readonly int _targetQueueFrames;
    private readonly byte[] _sourceBuffer;
    private const double MaximumSpeedup = 1.1;
    private long _correctionCount;
    private long _sourceFramesConsumed;
    private long _outputFramesRendered;

    /// <summary>
    /// 创建变速修正器，并按回调上限预留输入 PCM 工作区，避免每个 SDL 回调重复分配。
    /// 预留量覆盖 1.1 倍速时可能消耗的最大样本数，并额外保留样本帧作为插值边界。
    /// </summary>
    public AudioTempoController(
        int sampleFrameBytes,
        int channels,
        int bytesPerSample,
        int samplesPerQueueFrame,
        int targetQueueFrameCount,
        int maximumQueueFrameCount,
        int maximumCallbackSamples)
    {
        if (sampleFrameBytes <= 0) throw new ArgumentOutOfRangeException(nameof(sampleFrameBytes));
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        if (bytesPerSample is not (2 or 4)) throw new ArgumentOutOfRangeException(nameof(bytesPerSample));
        if (sampleFrameBytes != checked(channels * bytesPerSample))
            throw new ArgumentException("音频变速器的 sample frame 字节数与声道格式不一致。", nameof(sampleFrameBytes));
        if (targetQueueFrameCount <= 0 || targetQueueFrameCount > maximumQueueFrameCount)
            throw new ArgumentOutOfRangeException(nameof(targetQueueFrameCount));
        if (maximumCallbackSamples <= 0) throw new ArgumentOutOfRangeException(nameof(maximumCallbackSamples));
        if (samplesPerQueueFrame <= 0) throw new ArgumentOutOfRangeException(nameof(samplesPerQueueFrame));

        _sampleFrameBytes = sampleFrameBytes;
        _channels = channels;
        _bytesPerSample = bytesPerSample;
        // Converts queue frames to sample frames; for example, 4 queue frames of 1024 samples give
        // a target of 4096.
        _targetQueueFrames = checked(targetQueueFrameCount * samplesPerQueueFrame);

        // With 1024 callback samples this is ceil(1126.4) + 2 = 1129 frames. A callback larger
        // than the maximum given here can trigger the throw in Fill.
        var maximumOutputInputFrames = checked((int)Math.Ceiling(maximumCallbackSamples * MaximumSpeedup) + 2);
        _sourceBuffer = new byte[checked(maximumOutputInputFrames * sampleFrameBytes)];
    }

    /// <summary>当前速度倍率；仅由 SDL 音频回调线程写入，供调试快照读取。</summary>
    public double CurrentRatio => Volatile.Read(ref _currentRatio);
    /// <summary>
    /// Read and written through Volatile because debug snapshots read it from another thread.
    /// </summary>
    private double _currentRatio = 1d;
    /// <summary>速度倍率改变计数。</summary>
    public long CorrectionCount => Interlocked.Read(ref _correctionCount);
    /// <summary>变速后实际从 PCM 队列消耗的样本帧数。</summary>
    public long SourceFramesConsumed => Interlocked.Read(ref _sourceFramesConsumed);
    /// <summary>SDL 回调向音频设备写出的样本帧数。</summary>
    public long OutputFramesRendered => Interlocked.Read(ref _outputFramesRendered);

    /// <summary>
    /// 读取输入队列并填写 SDL 音频缓冲；返回实际读取的源字节和写出的输出字节。
    /// 当输出不足且速度不高于 1.0 时，第二次读取直接补足尾部。
    /// </summary>
    public AudioTempoFillResult Fill(AudioRingBuffer queue, Span<byte> destination)
    {
        // Drops any partial trailing frame in the device buffer; a buffer smaller than one frame
        // returns the default result with ratio 0.
        var alignedOutputBytes = destination.Length - destination.Length % _sampleFrameBytes;
        if (alignedOutputBytes == 0)
            return default;

        var outputFrames = alignedOutputBytes / _sampleFrameBytes;
        var ratio = UpdateRatio(queue.CountFrames);
        // Reads the count again after choosing the ratio, so data queued in between can also be
        // consumed.
        var availableInputFrames = queue.CountFrames;
        // At ratio 1.1 with 1024 output frames this requests ceil(1126.4) = 1127 source frames.
        var desiredInputFrames = checked((int)Math.Ceiling(outputFrames * ratio));
        var sourceFramesToRead = Math.Min(availableInputFrames, desiredInputFrames);
        if (sourceFramesToRead == 0)
            return new AudioTempoFillResult(0, 0, ratio);

        // 倍速时输出帧数按读取的源帧数缩减，且不超过当前回调缓冲。
        var outputFramesToRender = Math.Min(
            outputFrames,
            ratio > 1d ? Math.Max(1, (int)Math.Floor(sourceFramesToRead / ratio)) : sourceFramesToRead);
        var sourceBytesToRead = checked(sourceFramesToRead * _sampleFrameBytes);
        if (sourceBytesToRead > _sourceBuffer.Length)
            throw new InvalidOperationException("音频变速工作缓冲区不足，无法安全处理当前 SDL 回调。");

        var sourceBytesRead = queue.Read(_sourceBuffer.AsSpan(0, sourceBytesToRead));
        var sourceFramesRead = sourceBytesRead / _sampleFrameBytes;
        if (sourceFramesRead == 0)
            return new AudioTempoFillResult(0, 0, ratio);

        // A short read can leave fewer source frames than planned, so the output is capped to the
        // frames actually read.
        var actualOutputFrames = Math.Min(outputFramesToRender, sourceFramesRead);
        var outputBytes = checked(actualOutputFrames * _sampleFrameBytes);
        Resample(_sourceBuffer.AsSpan(0, sourceBytesRead), sourceFramesRead, destination[..outputBytes], actualOutputFrames);
        Interlocked.Add(ref _sourceFramesConsumed, sourceFramesRead);
        Interlocked.Add(ref _outputFramesRendered, actualOutputFrames);

        var tailBytesRead = 0;
        var totalOutputBytes = outputBytes;
        // Only at 1.0 is the unfilled part topped up with a plain copy; at 1.1 the remainder stays
        // unwritten and the caller sees the smaller OutputBytesWritten.
        if (outputBytes < alignedOutputBytes && ratio <= 1d)
        {
            tailBytesRead = queue.Read(destination[outputBytes..alignedOutputBytes]);
            totalOutputBytes += tailBytesRead;
            // Tail bytes pass through unchanged, so they count as both consumed and rendered.
            Interlocked.Add(ref _sourceFramesConsumed, tailBytesRead / _sampleFrameBytes);
            Interlocked.Add(ref _outputFramesRendered, tailBytesRead / _sampleFrameBytes);
        }

        return new AudioTempoFillResult(sourceBytesRead + tailBytesRead, totalOutputBytes, ratio);
    }

    /// <summary>根据队列余量选择速度倍率；倍率变化时累加修正计数。</summary>
    private double UpdateRatio(int queuedFrames)
    {
        // A simple threshold: at or below the target plays at normal speed, and above it plays at
        // 1.1.
        var target = queuedFrames <= _targetQueueFrames ? 1d : MaximumSpeedup;
        var previous = Volatile.Read(ref _currentRatio);
        // Counts only real switches between 1.0 and 1.1, not every call.
        if (Math.Abs(target - previous) >= 0.0001)
            Interlocked.Increment(ref _correctionCount);
        Volatile.Write(ref _currentRatio, target);
        return target;
    }

    private void Resample(
        ReadOnlySpan<byte> source,
        int sourceFrames,
        Span<byte> destination,
        int outputFrames)
    {
        // The constructor allows only 2 or 4 bytes per sample, so the other branch is 32-bit
        // float. MemoryMarshal.Cast reinterprets the bytes in place without copying.
        if (_bytesPerSample == 2)
        {
            ResampleInt16(
                MemoryMarshal.Cast<byte, short>(source),
                MemoryMarshal.Cast<byte, short>(destination),
                sourceFrames,
                outputFrames);
            return;
        }

        ResampleSingle(
            MemoryMarshal.Cast<byte, float>(source),
            MemoryMarshal.Cast<byte, float>(destination),
            sourceFrames,
            outputFrames);
    }

    private void ResampleInt16(
        ReadOnlySpan<short> source,
        Span<short> destination,
        int sourceFrames,
        int outputFrames)
    {
        for (var outputFrame = 0; outputFrame < outputFrames; outputFrame++)
        {
            var position = GetSourcePosition(outputFrame, sourceFrames, outputFrames);
            var previous = (int)position;
            // Clamped so the last output frame does not index past the final source frame.
            var next = Math.Min(previous + 1, sourceFrames - 1);
            var fraction = position - previous;
            for (var channel = 0; channel < _channels; channel++)
            {
                var a = source[previous * _channels + channel];
                var b = source[next * _channels + channel];
                // Interpolates in double and then rounds and clamps, so the result always fits in
                // a 16-bit sample.
                var value = a + ((b - a) * fraction);
                destination[outputFrame * _channels + channel] =
                    (short)Math.Clamp((int)Math.Round(value), short.MinValue, short.MaxValue);
            }
        }
    }

    private void ResampleSingle(
        ReadOnlySpan<float> source,
        Span<float> destination,
        int sourceFrames,
        int outputFrames)
    {
        for (var outputFrame = 0; outputFrame < outputFrames; outputFrame++)
        {
            var position = GetSourcePosition(outputFrame, sourceFrames, outputFrames);
            var previous = (int)position;
            var next = Math.Min(previous + 1, sourceFrames - 1);
            var fraction = (float)(position - previous);
            for (var channel = 0; channel < _channels; channel++)
            {
                var a = source[previous * _channels + channel];
                var b = source[next * _channels + channel];
                destination[outputFrame * _channels + channel] = a + ((b - a) * fraction);
            }
        }
    }

    private static double GetSourcePosition(int outputFrame, int sourceFrames, int outputFrames)
    {
        // With a single frame on either side, every output reads source frame 0.
        if (outputFrames <= 1 || sourceFrames <= 1)
            return 0d;
        // Maps the first and last output frames to the first and last source frames. For 1127
        // source and 1024 output frames, the step is about 1.1007, and output 1023 lands exactly
        // on source frame 1126. With equal counts every position is an integer, so the output is a
        // plain copy.
        return outputFrame * (sourceFrames - 1d) / (outputFrames - 1d);
    }
}
