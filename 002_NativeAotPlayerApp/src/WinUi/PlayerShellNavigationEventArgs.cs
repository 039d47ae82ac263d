/*
 * Carries the shell page that a navigation request targets.
 */
namespace NativeAotPlayer.App.WinUi;
public sealed class PlayerShellNavigationEventArgs:EventArgs
{
public PlayerShellNavigationEventArgs(PlayerShellPage page)
{
Page=page;
}
public PlayerShellPage Page{get;}
}
