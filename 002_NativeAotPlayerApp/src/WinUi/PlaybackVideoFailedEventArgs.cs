namespace NativeAotPlayer.App.WinUi;
/// <summary>
/// Carries the exception that ended video playback.
/// </summary>
public sealed class PlaybackVideoFailedEventArgs:EventArgs
{
public PlaybackVideoFailedEventArgs(Exception exception)
{
Exception=exception;
}
public Exception Exception{get;}
}
