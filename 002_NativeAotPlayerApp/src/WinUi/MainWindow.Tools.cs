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

        HomeTabButton.IsChecked = tab == "Home";
        PlaybackTabButton.IsChecked = tab == "Playback";
        ToolsTabButton.IsChecked = tab == "Tools";
        HomePanel.Visibility = tab == "Home" ? Visibility.Visible : Visibility.Collapsed;
        ToolsPanel.Visibility = tab == "Tools" ? Visibility.Visible : Visibility.Collapsed;
        // 播放辅助 is the shell's playback page.
        if (tab == "Playback")
        {
            NavigateToPage("Playback");
        }
    }

    private void AdminButton_Click(object sender, RoutedEventArgs args)
    {
        _ = Launcher.LaunchUriAsync(new Uri(_licenseClient.ServerBaseUrl));
    }

    private async void PasteButton_Click(object sender, RoutedEventArgs args)
    {
        await PasteClipboardUrlAsync(showUnavailableMessage: true, suggestOnly: false);
        UrlInput.Text = UrlTextBox.Text;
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
        SetPlaybackAddress(UrlInput.Text.Trim());
        StartOpen();
    }

    /// <summary>
    /// Keeps the latest support diagnostics in Documents\belvoDex\diagnostics-最近诊断.txt; false when
    /// the file cannot be written.
    /// </summary>
    private async Task<bool> TrySaveSupportDiagnosticsAsync(string diagnostics)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "belvoDex");
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(Path.Combine(folder, "diagnostics-最近诊断.txt"), diagnostics, _lifetimeCts.Token);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error("保存客服诊断信息失败。", exception);
            return false;
        }
    }
}
