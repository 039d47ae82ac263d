/*
 * Immutable snapshot of audio playback: availability, output presence, queued duration and bytes
 * against capacity, per-channel levels and dropped bytes.
 */
namespace NativeAotPlayer.Core;

public sealed record AudioPlaybackSnapshot(
    bool IsAvailable,
    bool HasOutput,
    int QueueMilliseconds,
    int LeftLevel,
    int RightLevel,
    int QueueBytes = 0,
    int QueueCapacityBytes = 0,
    long QueueDroppedBytes = 0)
{
    public static AudioPlaybackSnapshot Unavailable { get; } = new(false, false, 0, 0, 0);
}
