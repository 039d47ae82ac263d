using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.Windows.Storage.Pickers;
using Windows.System;

namespace NativeAotPlayer.App.WinUi;

/// <summary>
/// Handlers of the top bar and the Home / 播放辅助 / 工具箱 tabs in MainWindow.xaml.
/// </summary>
internal partial class MainWindow
{
    private void ModernPlayerShell_AccountSwitchRequested(object? sender, EventArgs args)
    {
        // Switching account means signing out first; a guest goes straight to sign-in.
        if (_licenseClient.CurrentUser is null)
        {
            ShowAccountLogin();
            return;
        }

        ConfirmAndLogoutAsync();
    }

    private void AccountLogoutButton_Click(object sender, RoutedEventArgs args)
    {
        ConfirmAndLogoutAsync();
    }

    private void TabButton_Click(object sender, RoutedEventArgs args)
    {
        if (sender is not ToggleButton { Tag: string tab })
        {
            return;
        }

        // 播放辅助 is the shell's playback page.
        if (tab == "Playback")
        {
            NavigateToPage("Playback");
            return;
        }

        ShowTab(tab);
    }

    private void ShowTab(string tab)
    {
        HomeTabButton.IsChecked = tab == "Home";
        PlaybackTabButton.IsChecked = tab == "Playback";
        ToolsTabButton.IsChecked = tab == "Tools";
        HomePanel.Visibility = tab == "Home" ? Visibility.Visible : Visibility.Collapsed;
        ToolsPanel.Visibility = tab == "Tools" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AdminButton_Click(object sender, RoutedEventArgs args)
    {
        _ = Launcher.LaunchUriAsync(new Uri(_licenseClient.ServerBaseUrl));
    }

    private async void PasteButton_Click(object sender, RoutedEventArgs args)
    {
        // The paste fills the emptied playback box only when it takes a link, also one equal to the
        // current address; otherwise that address is put back and the tools box keeps its text.
        var playbackAddress = UrlTextBox.Text;
        UrlTextBox.Text = string.Empty;
        await PasteClipboardUrlAsync(showUnavailableMessage: true, suggestOnly: false);
        if (UrlTextBox.Text.Length > 0)
        {
            UrlInput.Text = UrlTextBox.Text;
        }
        else
        {
            UrlTextBox.Text = playbackAddress;
        }
    }

    private async void OpenFileButton_Click(object sender, RoutedEventArgs args)
    {
        var picker = new FileOpenPicker(AppWindow.Id);
        picker.FileTypeFilter.Add("*");
        if (await picker.PickSingleFileAsync() is { } file)
        {
            UrlInput.Text = file.Path;
        }
    }

    private void ShareCastButton_Click(object sender, RoutedEventArgs args)
    {
        // Nothing in the player discovers cast devices.
        SetStatus("未发现可用的投屏设备。");
    }

    private void PlayerSettingsButton_Click(object sender, RoutedEventArgs args)
    {
        NavigateToPage("Settings");
    }

    private void ProxyOnlyToggle_Toggled(object sender, RoutedEventArgs args)
    {
        // Playback always needs sign-in and the licence check, so the switch is turned back off and
        // opens nothing.
        if (!ProxyOnlyToggle.IsOn)
        {
            return;
        }

        ProxyOnlyToggle.IsOn = false;
        SetStatus("播放前需要登录并通过授权校验，暂不支持免登录播放。");
    }

    private void HomeAddressButton_Click(object sender, RoutedEventArgs args)
    {
        var address = UrlInput.Text.Trim();
        if (address.Length == 0)
        {
            SetStatus("请先输入直播原地址。");
            return;
        }

        SetPlaybackAddress(address);
        NavigateToPage("Playback");
        StartOpen();
    }
}
