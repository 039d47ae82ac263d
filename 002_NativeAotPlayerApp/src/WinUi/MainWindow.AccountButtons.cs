/*
 * Account-page handlers for the main window. They decode announcement image bytes into an image
 * control with a text fallback, change the password, wipe local data and reset the window, open
 * the recharge page, confirm a balance purchase and show device-binding details. Every dialog is a
 * ContentDialog on RootGrid.XamlRoot, and each handler continues only when the primary or
 * secondary button is chosen. Password changes go through RunLicenseOperationAsync. The data wipe
 * stops playback, clears the stores, resets the shared window fields, and then reapplies the login
 * gate and playback state.
 */
using System.Text.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow
{
    /// <summary>
    /// Decodes in-memory bytes into a BitmapImage. Only COM, argument and invalid-operation errors
    /// switch to the fallback text; any other exception propagates to the caller.
    /// </summary>
    private async Task SetAnnouncementImageAsync(byte[] data, AnnouncementImageItem imageControl)
    {
        try
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            // Writing leaves the stream position at the end, so it is rewound before decoding;
            // otherwise the decoder would start reading past the data.
            stream.Seek(0);
            // Only the height is capped, so the decoded bitmap keeps its aspect ratio while being
            // limited to MaxAnnouncementImageHeight pixels tall.
            var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelHeight = MaxAnnouncementImageHeight };
            await image.SetSourceAsync(stream);
            imageControl.Image.Source = image;
            // The image and the fallback text are kept mutually exclusive: one is visible and the
            // other collapsed.
            imageControl.Image.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            imageControl.Fallback.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or ArgumentException or InvalidOperationException)
        {
            _logger.Error("公告图片解码失败。", error);
            imageControl.Fallback.Text = imageControl.FallbackText;
            imageControl.Image.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            imageControl.Fallback.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var currentPasswordBox = new PasswordBox { Header = "当前密码" };
        var newPasswordBox = new PasswordBox { Header = "新密码" };
        var confirmPasswordBox = new PasswordBox { Header = "确认新密码" };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(currentPasswordBox);
        panel.Children.Add(newPasswordBox);
        panel.Children.Add(confirmPasswordBox);
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "修改密码", Content = panel, PrimaryButtonText = "保存", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        // Cancel or a dismissed dialog abandons the change before any validation runs.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The current password is only checked for being non-blank. The new password and its
        // confirmation are compared ordinally, so "abc12345" and "ABC12345" do not match.
        if (string.IsNullOrWhiteSpace(currentPasswordBox.Password) || !string.Equals(newPasswordBox.Password, confirmPasswordBox.Password, StringComparison.Ordinal))
        {
            SetStatus("修改密码失败：请填写当前密码，并确认两次输入的新密码一致。");
            return;
        }
        if (!IsPasswordValid(newPasswordBox.Password))
        {
            SetStatus("修改密码失败：新密码长度需要为 8-128 位，且必须包含字母和数字。");
            return;
        }
        // The success status is set only after ChangePasswordAsync returns without throwing.
        // Failures are left to RunLicenseOperationAsync.
        await RunLicenseOperationAsync("正在修改密码...", async ct =>
        {
            await _licenseClient.ChangePasswordAsync(currentPasswordBox.Password, newPasswordBox.Password, ct);
            SetStatus("密码已修改。");
        });
    }

    private async void DeleteLocalData_Click(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels the wipe instead of deleting
        // data.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "删除本地数据",
            Content = "将删除本机登录信息、播放历史、历史截图、常用地址和匿名事件缓存。服务器账号、会员和授权不会删除。",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        try
        {
            // Playback and the modern video control are stopped before the login and stores are
            // cleared, so nothing keeps running against the removed data.
            await _coordinator.StopAsync();
            if (_modernPlaybackStatusControl is not null) await _modernPlaybackStatusControl.StopVideoAsync();
            _licenseClient.ClearLocalAuthentication();
            _playbackHistoryStore.Clear();
            _commonAddressStore.Clear();
            _analyticsStore.Clear();
            _liveScreenshotStore.Clear();
            // Pending playback requests and cached account state are reset as well, so no value
            // from before the wipe is reused.
            _pendingPlaybackUrl = null;
            _pendingPlaybackShareTitle = null;
            _pendingPlaybackSaveCommonAddress = false;
            _pendingPlaybackIncludeVideo = false;
            _currentPlaybackTitle = null;
            _licenseSummaryKnown = false;
            _commonAddresses = [];
            _commonAddressAccountName = null;
            // An index of -1 together with the empty list means no common address is selected.
            _commonAddressIndex = -1;
            SetPlaybackAddress(string.Empty);
            SaveCommonAddressCheckBox.IsChecked = false;
            SetLicenseStatus("未登录", "尚未登录", "尚未登录", "请登录后查询授权", AuthorizationStatusTier.None, false, "登录后查看授权");
            SetFreeTrialButtonVisible(false);
            MyOrdersCenter.Reset();
            BalanceCenter.Reset();
            PromotionCenter.Reset();
            // The login gate is re-evaluated only after all state is reset. The snapshot and the
            // history lists are then redrawn, now from the empty stores.
            ApplyLoginGateState();
            ApplyPlaybackSnapshot(_coordinator.Snapshot);
            LoadPlaybackHistory();
            LoadScreenshotHistory();
            LocalDataStatusText.Text = "本地数据已删除，当前账号已退出登录。";
            SetStatus("本地数据已删除，请重新登录后继续使用。");
        }
        catch (IOException error)
        {
            // If a store fails partway through, the earlier steps stay done. Each error type gets
            // its own client error code.
            _logger.Error("删除本地数据失败。", error);
            LocalDataStatusText.Text = ClientErrorPresenter.Format("本地数据删除失败，请检查文件权限后重试。", "P-SETTINGS-013", error);
        }
        catch (UnauthorizedAccessException error)
        {
            _logger.Error("删除本地数据时没有文件权限。", error);
            LocalDataStatusText.Text = ClientErrorPresenter.Format("本地数据删除失败，没有权限访问数据文件。", "P-SETTINGS-014", error);
        }
    }

    private async void Recharge_Click(object sender, RoutedEventArgs e)
    {
        // Opens the license server URL with the system handler; the launch result is ignored. The
        // Uri constructor throws if the setting is not an absolute URI.
        await Launcher.LaunchUriAsync(new Uri(_settings.LicenseServerUrl));
    }

    private async Task ConfirmBalancePurchaseAsync(NativeAotPlayer.Core.Licensing.RechargeSuggestion suggestion, NativeAotPlayer.Core.Licensing.PaymentProduct product, int? timedHours)
    {
        var panel = new StackPanel { Spacing = 8, MaxWidth = 460 };
        panel.Children.Add(new TextBlock { Text = $"当前余额 ¥{suggestion.Balance:0.00}，可直接开通「{product.Name}」。", Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"], TextWrapping = TextWrapping.Wrap });
        // The remaining balance is computed locally as Balance minus ProductAmount, e.g. 50.00 -
        // 19.90 shows ¥30.10.
        panel.Children.Add(new TextBlock { Text = $"余额支付 ¥{suggestion.ProductAmount:0.00}，支付后余额 ¥{suggestion.Balance - suggestion.ProductAmount:0.00}。", Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"], TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "使用余额支付", Content = panel, PrimaryButtonText = "立即开通", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // timedHours is passed through unchanged to the purchase call.
        await PurchaseWithBalanceCoreAsync(product, timedHours);
    }

    private async void ShowStatusDetail_Click(object sender, RoutedEventArgs e)
    {
        // When no summary is loaded, the bound and maximum device counts fall back to 0 for the
        // binding state.
        var detail = PlayerUiPolicy.GetDeviceBindingUiState(_licenseSummaryKnown, _latestLicenseSummary?.Status, _latestLicenseSummary?.BoundDevices ?? 0, _latestLicenseSummary?.MaxDevices ?? 0);
        var summary = _latestLicenseSummary;
        var rawId = _licenseClient.InstallationId;
        // Only the masked installation ID is shown in the dialog; the raw ID is not displayed.
        var maskedId = MaskInstallationId(rawId);
        var deviceName = DeviceIdentity.WindowsName;
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = detail.Detail, Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"] });
        panel.Children.Add(CreateDetailRow("本机设备", deviceName));
        panel.Children.Add(CreateDetailRow("设备标识", maskedId));
        // Shows "bound / max 台", e.g. "2 / 3 台", or the unknown text when there is no summary.
        panel.Children.Add(CreateDetailRow("绑定数量", summary is null ? "暂时无法确认" : $"{summary.BoundDevices} / {summary.MaxDevices} 台"));
        panel.Children.Add(CreateDetailRow("授权状态", summary?.Status ?? "暂时无法确认"));
        panel.Children.Add(new TextBlock { Text = "设备标识已脱敏显示。可在“账号”页面打开“管理设备”，手动解绑已绑定设备。", Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"], TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "设备绑定详情", Content = panel, PrimaryButtonText = "刷新授权状态", SecondaryButtonText = "管理设备", CloseButtonText = "关闭", DefaultButton = ContentDialogButton.Primary };
        var result = await dialog.ShowAsync();
        // Primary restarts the license query and Secondary opens device management; Close does
        // nothing.
        if (result == ContentDialogResult.Primary) StartQueryLicense();
        else if (result == ContentDialogResult.Secondary) await ShowDeviceManagementDialogAsync();
    }
}
