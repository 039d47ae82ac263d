/*
 * Async playback contract: open an FLV URL for a platform, then play, pause, resume and stop, with
 * audio format details and audio-mode switches.
 */
namespace NativeAotPlayer.Core.Playback;

public interface IMediaPlayer : IAsyncDisposable
{
    bool HasAudio { get; }
    int AudioSampleRate { get; }
    int AudioChannels { get; }
    AudioPlaybackSnapshot AudioPlayback { get; }
    Task OpenAsync(string flvUrl, LivePlatform platform, CancellationToken cancellationToken);
    Task PlayAsync(CancellationToken cancellationToken);
    Task PauseAsync(CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    void SetExperimentalAudioMode(bool enabled);
    void SetExperimentalMonoAudio(bool enabled);

    string? FfmpegVersion => null;
    /// <summary>
    /// This default overload ignores includeVideo and forwards to the three-argument OpenAsync. It
    /// throws when given a separate video URL unless an implementation overrides it.
    /// </summary>
    Task OpenAsync(
        string flvUrl,
        LivePlatform platform,
        bool includeVideo,
        CancellationToken cancellationToken,
        string? separateVideoUrl = null)
    {
        if (separateVideoUrl is not null)
            throw new NotSupportedException("This media player does not support separate video connections.");
        return OpenAsync(flvUrl, platform, cancellationToken);
    }

    /// <summary>
    /// By default these do nothing, so callers can't assume volume, mute or speed changes take
    /// effect.
    /// </summary>
    void SetVolume(int percent) { }
    void SetMuted(bool muted) { }
    void SetPlaybackSpeed(double speed) { }
}
