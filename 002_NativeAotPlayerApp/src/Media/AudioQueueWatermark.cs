/*
 * Converts a queue frame count into a clamped, frame-aligned byte capacity for converted PCM, and
 * converts byte counts back into milliseconds for reporting.
 */
namespace NativeAotPlayer.App.Media;

/// <summary>计算转换后 PCM 队列的容量与时长。</summary>
internal static class AudioQueueWatermark
{
    // 每个队列帧对应的采样数。
    private const int SamplesPerQueueFrame = 1024;

    // 队列容量下限（字节）。
    private const int QueueMinimumBytes = 16384;

    // 队列容量上限（字节）。
    private const int QueueMaximumBytes = 524288;

    /// <summary>按声道数、采样字节数和队列帧数计算对齐到采样帧的队列容量字节数。</summary>
    internal static int CalculateCapacityBytes(int pcmChannels, int bytesPerSample, int queueFrameCount)
    {
        if (pcmChannels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pcmChannels));
        }

        if (bytesPerSample is not (2 or 4))
        {
            throw new ArgumentOutOfRangeException(nameof(bytesPerSample));
        }

        if (queueFrameCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(queueFrameCount));
        }

        int sampleFrameBytes = checked(pcmChannels * bytesPerSample);
        // Each queue frame is 1024 samples per channel, so stereo 16-bit audio with 8 frames
        // requests 1024 * 8 * 4 = 32768 bytes.
        long requestedCapacityBytes = checked((long)SamplesPerQueueFrame * queueFrameCount * sampleFrameBytes);
        // The request is clamped to 16384..524288 bytes, with the lower bound raised to one sample
        // frame if that is larger. For example, 1 frame of mono 16-bit audio requests 2048 bytes
        // and becomes 16384.
        long boundedCapacityBytes = Math.Clamp(requestedCapacityBytes, Math.Max(QueueMinimumBytes, sampleFrameBytes), QueueMaximumBytes);
        // Dropping the remainder keeps the capacity a whole number of sample frames. With
        // 6-channel, 4-byte samples (24-byte frames), 524288 becomes 524280.
        return checked((int)(boundedCapacityBytes - (boundedCapacityBytes % sampleFrameBytes)));
    }

    /// <summary>将 PCM 字节数换算为毫秒；参数无效时返回 0。</summary>
    internal static int BytesToMilliseconds(int sampleRate, int pcmChannels, int bytesPerSample, long bytes)
    {
        if (sampleRate <= 0 || pcmChannels <= 0 || bytesPerSample is not (2 or 4) || bytes <= 0)
        {
            return 0;
        }

        // Bytes are divided by bytes per second. For example, 19200 bytes at 48000 Hz stereo
        // 16-bit (192000 B/s) is 100 ms.
        return (int)Math.Round(bytes * 1000d / ((double)sampleRate * pcmChannels * bytesPerSample));
    }
}
