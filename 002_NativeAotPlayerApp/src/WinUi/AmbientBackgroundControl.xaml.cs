/*
 * Code-behind for a XAML user control; its constructor only loads the markup through
 * InitializeComponent.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NativeAotPlayer.App.Interop;

namespace NativeAotPlayer.App.WinUi;

public sealed partial class AmbientBackgroundControl : UserControl
{
    public AmbientBackgroundControl()
    {
        InitializeComponent();
    }
}
