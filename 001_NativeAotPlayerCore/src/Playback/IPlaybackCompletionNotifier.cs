/*
 * Exposes one parameterless event that subscribers handle when playback ends.
 */
namespace NativeAotPlayer.Core.Playback;

public interface IPlaybackCompletionNotifier
{
    event Action PlaybackEnded;
}
