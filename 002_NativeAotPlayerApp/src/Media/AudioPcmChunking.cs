/*
 * Sizes each backend write to about 10 ms of audio, rounded up to whole sample frames and never
 * less than one frame.
 */
namespace NativeAotPlayer.App.Media;

/// <summary>计算写入播放后端的音频块大小。</summary>
internal static class AudioPcmChunking
{
    /// <summary>每个音频块的最大时长（毫秒）。</summary>
    private const int MaximumChunkMilliseconds = 10;

    /// <summary>返回每次原生写入的音频块字节大小。</summary>
    public static int GetChunkBytes(int sampleRate, int sampleFrameBytes)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        if (sampleFrameBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleFrameBytes));
        }

        // At 44100 Hz this gives ceil(441.0) = 441 frames, or 1764 bytes with 4-byte frames. At
        // 22050 Hz it gives ceil(220.5) = 221 frames.
        int chunkFrameCount = Math.Max(
            1,
            (int)Math.Ceiling(sampleRate * (double)MaximumChunkMilliseconds / 1000d));
        return checked(chunkFrameCount * sampleFrameBytes);
    }
}
