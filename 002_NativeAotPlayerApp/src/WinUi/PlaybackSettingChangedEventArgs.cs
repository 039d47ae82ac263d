namespace NativeAotPlayer.App.WinUi;
/// <summary>
/// Carries a playback setting changed on the status page: a percentage in IntValue or a switch in
/// BoolValue.
/// </summary>
public sealed class PlaybackSettingChangedEventArgs:EventArgs
{
public PlaybackSettingChangedEventArgs(int intValue)
{
IntValue=intValue;
}
public PlaybackSettingChangedEventArgs(bool boolValue)
{
BoolValue=boolValue;
}
public int IntValue{get;}
public bool BoolValue{get;}
}
