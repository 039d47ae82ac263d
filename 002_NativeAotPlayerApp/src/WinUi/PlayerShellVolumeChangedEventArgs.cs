/*
 * Carries a new volume, as a percentage, for shell volume-change notifications.
 */
namespace NativeAotPlayer.App.WinUi;
public sealed class PlayerShellVolumeChangedEventArgs:EventArgs
{
public PlayerShellVolumeChangedEventArgs(double volumePercent)
{
VolumePercent=volumePercent;
}
public double VolumePercent{get;}
}
