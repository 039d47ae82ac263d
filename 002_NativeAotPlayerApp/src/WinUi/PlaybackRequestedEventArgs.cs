/*
 * Carries an address to play, plus flags for saving it as a common address and for including
 * video.
 */
namespace NativeAotPlayer.App.WinUi;
public sealed class PlaybackRequestedEventArgs:EventArgs
{
public PlaybackRequestedEventArgs(string address,bool saveToCommonAddress,bool includeVideo)
{
Address=address;
SaveToCommonAddress=saveToCommonAddress;
IncludeVideo=includeVideo;
}
public string Address{get;}
public bool SaveToCommonAddress{get;}
public bool IncludeVideo{get;}
}
