/*
 * Copies the first sample of each PCM frame (the left channel) from interleaved or planar input
 * into a caller-provided mono or stereo buffer. For stereo output, that sample is duplicated into
 * both channels. The destination channel count is inferred from the destination length rather than
 * passed in.
 */
namespace NativeAotPlayer.App.Media;

/// <summary>将多声道 PCM 帧的左声道复制为单声道或双声道 PCM，不创建新的音频对象。</summary>
internal static class AudioMonoChannelSelector
{
    /// <summary>将每个源采样帧的左声道顺序复制到调用者提供的单声道或双声道目标缓冲区中。</summary>
    public static void CopyLeftChannel(
        ReadOnlySpan<byte> source,
        Span<byte> destination,
        int sampleCount,
        int sourceChannels,
        int bytesPerSample,
        bool sourceIsPlanar)
    {
        if (sampleCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleCount));
        }

        if (sourceChannels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceChannels));
        }

        if (bytesPerSample <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bytesPerSample));
        }

        // A zero sample count returns after the argument checks, with no requirement on either
        // buffer's length.
        int destinationFrameBytes = checked(sampleCount * bytesPerSample);
        if (sampleCount == 0)
        {
            return;
        }

        if (destination.Length < destinationFrameBytes)
        {
            throw new ArgumentException("单声道目标缓冲区空间不足。", nameof(destination));
        }

        // Planar input reads only the first plane, so it needs sampleCount * bytesPerSample bytes.
        // Interleaved input needs whole frames covering all channels.
        int sourceFrameBytes = checked(
            sampleCount * (sourceIsPlanar ? bytesPerSample : checked(sourceChannels * bytesPerSample)));
        if (source.Length < sourceFrameBytes)
        {
            throw new ArgumentException("源音频缓冲区空间不足。", nameof(source));
        }

        // The destination length must be exactly one or two mono payloads. For 480 samples of 2
        // bytes the payload is 960 bytes: 960 means mono and 1920 means stereo, while 1500 yields
        // 0 and 2880 yields 3, and both are rejected.
        int destinationChannels = destination.Length == destinationFrameBytes
            ? 1
            : destination.Length % destinationFrameBytes == 0
                ? destination.Length / destinationFrameBytes
                : 0;
        if (destinationChannels is < 1 or > 2)
        {
            throw new ArgumentException("目标音频只能是单声道或双声道 PCM。", nameof(destination));
        }

        // Planar to mono needs no per-sample work, because the first plane is already contiguous
        // mono PCM.
        if (sourceIsPlanar && destinationChannels == 1)
        {
            source[..destinationFrameBytes]
                .CopyTo(destination);
            return;
        }

        // Interleaved frames are stepped by sourceChannels * bytesPerSample. Each picked sample is
        // written once per destination channel, so stereo output carries the left sample in both
        // slots.
        for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
        {
            int sourceOffset = sourceIsPlanar
                ? checked(sampleIndex * bytesPerSample)
                : checked(sampleIndex * sourceChannels * bytesPerSample);
            ReadOnlySpan<byte> leftSample = source.Slice(sourceOffset, bytesPerSample);
            int destinationOffset = checked(sampleIndex * destinationChannels * bytesPerSample);
            for (int channelIndex = 0; channelIndex < destinationChannels; channelIndex++)
            {
                leftSample.CopyTo(destination.Slice(
                    destinationOffset + channelIndex * bytesPerSample,
                    bytesPerSample));
            }
        }
    }
}
