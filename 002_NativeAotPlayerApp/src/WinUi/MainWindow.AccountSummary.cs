/*
 * Account-page logic for the main window: it refreshes the player title and playback snapshot,
 * runs a device-management dialog loop against the license client, finishes a balance purchase,
 * and writes a license summary into the account texts. ManageDevicesAsync fetches devices, shows a
 * chooser, asks for confirmation, unbinds, and refreshes the license once on exit if anything was
 * unbound. ApplyLicenseSummaryToPage stores the summary in shared fields before updating account,
 * login-gate, playback and history views.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow : Window, IAsyncDisposable
{
    private const decimal BalanceRechargeThresholdAmount = 1000m;

    private void ApplyCurrentPlaybackTitle()
    {
        PlayerTitleText.Text = _currentPlaybackTitle;
        // A failed playback also opens the status page, so the failure is visible next to the new
        // title.
        if (_coordinator.Snapshot.State == PlaybackState.Failed)
        {
            ModernPlayerShell.OpenPlaybackStatusPage();
        }
    }

    private void ApplyCurrentPlaybackSnapshot()
    {
        ApplyPlaybackSnapshot(_coordinator.Snapshot);
    }

    private void ReapplyPlaybackSnapshot()
    {
        ApplyPlaybackSnapshot(_coordinator.Snapshot);
    }

    private async Task ManageDevicesAsync(CancellationToken cancellationToken)
    {
        var deviceUnbound = false;
        // Each pass fetches the device list again, so the chooser reflects earlier unbinds. The
        // loop ends only when the chooser closes with no device picked. Cancelling the
        // confirmation continues, which shows the list again.
        while (true)
        {
            var devices = await _licenseClient.GetDevicesAsync(cancellationToken);
            var panel = new StackPanel { Spacing = 8 };
            // This is reset on every pass. It stays null when the dialog is closed with its close
            // button, and that ends the loop.
            ClientDevice? selectedDevice = null;
            if (devices.Length == 0)
            {
                panel.Children.Add(new TextBlock { Text = "暂无设备记录。", Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"] });
            }

            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "设备管理",
                Content = panel,
                CloseButtonText = "关闭"
            };
            foreach (var device in devices)
            {
                var deviceName = DeviceIdentity.GetDisplayName(device.DeviceName);
                // A bound device gets an enabled unbind label with its last activity in local
                // time. An unbound device gets a disabled label, so it can never be selected.
                var button = new Button
                {
                    Content = device.IsBound ? $"解绑 {deviceName} · 最近活动 {device.LastSeenAt.ToLocalTime():yyyy-MM-dd HH:mm}" : $"{deviceName} · 已解绑",
                    Tag = device,
                    IsEnabled = device.IsBound,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Style = (Style)Application.Current.Resources["BelvoDexSecondaryButtonStyle"]
                };
                // The explicit chooser avoids relying on ContentDialog dismissal arguments across WinUI/NativeAOT targets.
                button.Click += (_, _) =>
                {
                    selectedDevice = device;
                    dialog.Hide();
                };
                panel.Children.Add(button);
            }
            await dialog.ShowAsync();
            if (selectedDevice is null)
            {
                break;
            }

            var confirmDeviceName = DeviceIdentity.GetDisplayName(selectedDevice.DeviceName);
            var confirmDialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "解绑设备", Content = $"确定要解绑“{confirmDeviceName}”吗？解绑后，该设备下次播放时可以重新占用一个设备名额。", PrimaryButtonText = "解绑", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                continue;
            }

            // If the unbind call throws, the exception leaves the method and the final license
            // refresh is skipped.
            await _licenseClient.UnbindDeviceAsync(selectedDevice.Id, cancellationToken);
            AccountDeviceStatusText.Text = "设备已解绑；下次播放时可以重新绑定。";
            deviceUnbound = true;
        }

        // Refresh account information only after the explicit confirmation; no background polling is needed.
        if (deviceUnbound)
        {
            await RefreshLicenseAsync(cancellationToken);
        }
    }

    /// <summary>
    /// This is async void, so only the three filtered exception types from the refresh are caught
    /// and logged. Any other exception escapes to the caller's context.
    /// </summary>
    private async void CompleteBalancePurchase(ContentDialog dialog)
    {
        try
        {
            await RefreshLicenseAsync(_lifetimeCts.Token);
        }
        catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
        {
            _logger.Error("余额购买成功后刷新授权失败。", exception);
        }

        // These steps run even when the refresh failed. The balance cache is invalidated and the
        // purchase is marked complete either way.
        BalanceCenter.InvalidateCache();
        _paymentCompleted = true;
        _freeTrialSession = false;
        SetStatus("支付完成");
        dialog.Hide();
    }

    private void ApplyLicenseSummaryToPage(LicenseSummary license, bool paidCalendarActive, string status, string expiry)
    {
        _latestLicenseSummary = license;
        _licenseSummaryKnown = true;
        // Order matters: an inactive paid calendar shows 未启用 even if the license is permanent.
        // Otherwise permanent wins over an expiry date, and with neither the text falls back to
        // 有效.
        string calendarSummary;
        if (!paidCalendarActive)
        {
            calendarSummary = "未启用";
        }
        else if (license.IsPermanent)
        {
            calendarSummary = "永久有效";
        }
        else if (license.ExpiresAt is DateTime expiresAt)
        {
            calendarSummary = $"至 {expiresAt.ToLocalTime():MM-dd HH:mm} · 剩 {FormatRemainingUntil(expiresAt)}";
        }
        else
        {
            calendarSummary = "有效";
        }

        CalendarLicenseSummaryText.Text = calendarSummary;
        // This shows 永久授权 only when the license is permanent and the paid calendar is active.
        // Every other case shows the calendar-expiry rule.
        CalendarLicenseRuleText.Text = license.IsPermanent && paidCalendarActive ? "永久授权" : "按日历到期";
        DeviceSummaryText.Text = $"{license.BoundDevices} / {license.MaxDevices}";
        ApplyDeviceBindingStatus(license);
        ApplyTimedLicenseSummary(license.TimedRemainingSeconds);
        ApplyActivityLicenseSummary(license);
        // The timed suffix is added only for positive seconds. Zero or negative values leave it
        // empty, so the detail line ends at the device count.
        var timedText = license.TimedRemainingSeconds > 0
            ? " | 计时剩余：" + PlayerUiPolicy.FormatDurationCn(license.TimedRemainingSeconds)
            : string.Empty;
        LicenseStatusDetailText.Text = $"授权状态：{status} | 到期授权：{expiry} | 设备：{license.BoundDevices}/{license.MaxDevices}{timedText}";
        // The summary fields are set before these calls, so any of them that reads the stored
        // summary sees this license.
        ApplyAccountPageState();
        ApplyLoginGateState();
        ApplyPlaybackSnapshot(_coordinator.Snapshot);
        LoadPlaybackHistory();
    }

    /// <summary>
    /// Holds decoded image bytes for one announcement slot, tagged with a generation and an index,
    /// plus the text to show if the image cannot be used.
    /// </summary>
    private sealed record PendingAnnouncementImage(int Generation, int Index, byte[] Data, string FallbackText);

    /// <summary>
    /// Pairs an announcement's Image control with the TextBlock and text shown in its place.
    /// </summary>
    private sealed class AnnouncementImageItem
    {
        public required Image Image { get; init; }
        public required TextBlock Fallback { get; init; }
        public required string FallbackText { get; init; }
    }
}
