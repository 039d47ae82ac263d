/*
 * Shows the trial-ending and trial-expiring reminder dialogs, the in-app Alipay QR payment dialog,
 * and the pause/resume toggle for timed playback. The two reminder dialogs follow the same
 * pattern: if the user picks the primary button, they record an event and open the License page.
 * The payment dialog first checks and downloads the QR image, then polls the order in the
 * background while the dialog is open. Closing the dialog cancels that polling through a linked
 * token. The toggle reads the latest playback snapshot, calls the coordinator, and then re-applies
 * the coordinator's actual state whether the call succeeded or failed.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Playback;

namespace NativeAotPlayer.App.WinUi;

/// <summary>
/// Main window of the WinUI client.
/// </summary>
internal partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// 显示 30 分钟体验结束提醒，用户选择购买时跳转到授权页面。
    /// </summary>
    private async Task EvaluateTrialDurationReminderAsync()
    {
        // A ContentDialog cannot be shown without a XamlRoot, so the method returns silently when
        // the window is disposed or not yet loaded. No event is tracked in that case.
        if (_disposed || RootGrid.XamlRoot is null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "30 分钟体验已结束",
            Content = "本次免费体验已用完。当前直播地址会保留，开通套餐即可继续播放。",
            PrimaryButtonText = "购买套餐",
            CloseButtonText = "稍后再说",
            DefaultButton = ContentDialogButton.Primary
        };

        // Only the primary button leads anywhere. Closing or dismissing the dialog ends the method
        // with no tracking and no navigation.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            TrackEvent("trial_end_purchase_clicked");
            NavigateToPage("License");
        }
    }

    private async Task ShowTrialExpiringDialogAsync()
    {
        if (_disposed || RootGrid.XamlRoot is null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "免费体验即将结束",
            Content = "感谢体验！现在开通会员可享新用户首充 6 折优惠，继续播放不受限。",
            PrimaryButtonText = "立即解锁首充优惠",
            CloseButtonText = "稍后再说",
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            TrackEvent("trial_recharge_offer_clicked");
            NavigateToPage("License");
        }
    }

    /// <summary>
    /// Displays the Alipay QR code in-app and polls the order status while the dialog is open.
    /// Closing the dialog stops the polling.
    /// </summary>
    private async Task ShowPaymentQrDialogAsync(
        Core.Licensing.PaymentOrder order,
        CancellationToken applicationCancellationToken)
    {
        if (!Uri.TryCreate(order.QrCodeUrl, UriKind.Absolute, out var qrCodeUri)
            || !string.Equals(qrCodeUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("服务器返回的支付二维码地址无效。");
        }

        var dialogPanel = new StackPanel { Spacing = 14, MaxWidth = 520 };
        // The 260×260 size matches the decode size passed to SetImageSourceAsync below.
        var qrCodeImage = new Image { Width = 260, Height = 260, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        // This block is handed to the polling task, which can rewrite it while the dialog is open.
        // It is added to the panel later, inside its own bordered container.
        var statusText = new TextBlock
        {
            Text = "正在等待扫码支付，支付成功后会自动确认订单。",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"],
            Foreground = GetThemeBrush("BelvoDexAccentBrush"),
            TextAlignment = TextAlignment.Center
        };

        var qrCodeBrandBadge = new Border
        {
            Background = GetThemeBrush("BelvoDexAccentSubtleBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 5,
                Children =
                {
                    new Border
                    {
                        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 22, 119, 255)),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(9, 3, 9, 3),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new TextBlock
                        {
                            Text = "支付宝",
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                            FontSize = 11,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                        }
                    },
                    new TextBlock
                    {
                        Text = "请使用支付宝扫一扫",
                        Style = (Style)Application.Current.Resources["BelvoDexSectionTitleStyle"]
                    },
                    new TextBlock
                    {
                        Text = "这是本次订单专用收款二维码，扫码后请核对金额再完成支付。",
                        Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"],
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        dialogPanel.Children.Add(qrCodeBrandBadge);

        var qrCodeFrame = new Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
            BorderBrush = GetThemeBrush("BelvoDexBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    qrCodeImage,
                    new TextBlock
                    {
                        Text = "支付宝收款二维码",
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(255, 54, 64, 76)),
                        FontSize = 12,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };

        dialogPanel.Children.Add(qrCodeFrame);

        var orderDetails = new Border
        {
            Background = GetThemeBrush("BelvoDexSurfaceSubtleBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Text = "本次应付金额",
                        Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"]
                    },
                    new TextBlock
                    {
                        Text = $"¥{order.TotalFee:0.00}",
                        Foreground = GetThemeBrush("BelvoDexAccentBrush"),
                        FontSize = 26,
                        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                    },
                    new TextBlock
                    {
                        Text = order.Title,
                        Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"],
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = $"订单号：{order.TradeOrderId}",
                        Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    new TextBlock
                    {
                        Text = $"二维码有效至 {order.ExpiresAt.ToLocalTime():HH:mm}，请在有效期内完成支付。",
                        Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
        dialogPanel.Children.Add(orderDetails);

        var paymentSteps = new Border
        {
            Background = GetThemeBrush("BelvoDexSurfaceSubtleBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = "支付步骤", Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"], FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    new TextBlock { Text = "1. 打开支付宝扫一扫，扫描上方二维码", Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"] },
                    new TextBlock { Text = "2. 核对收款信息与金额后确认支付", Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"] },
                    new TextBlock { Text = "3. 保持此窗口打开，客户端会自动更新授权", Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"] }
                }
            }
        };
        dialogPanel.Children.Add(paymentSteps);

        dialogPanel.Children.Add(new Border
        {
            Background = GetThemeBrush("BelvoDexAccentSubtleBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = statusText
        });

        dialogPanel.Children.Add(new TextBlock
        {
            Text = "温馨提示：请仅通过本窗口的二维码支付。如支付宝显示的收款信息或金额与上方不一致，请先取消支付。",
            Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
            TextWrapping = TextWrapping.Wrap
        });

        // The image is downloaded before the dialog exists. A failed or cancelled download
        // propagates from here, before polling starts and before any dialog appears.
        var qrCodeBytes = await DownloadAnnouncementImageAsync(qrCodeUri, applicationCancellationToken);
        await SetImageSourceAsync(qrCodeImage, qrCodeBytes, 260);

        // The linked source cancels when the application token fires or when this method cancels
        // it after the dialog closes. The using declaration disposes it only after the polling
        // task has been awaited.
        using var paymentDialogCts = CancellationTokenSource.CreateLinkedTokenSource(applicationCancellationToken);
        var paymentDialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "支付宝扫码支付",
            Content = dialogPanel,
            PrimaryButtonText = "已完成",
            CloseButtonText = "关闭",
            DefaultButton = ContentDialogButton.Primary
        };

        // Cleared before polling begins so that a value left over from an earlier payment dialog
        // is not read as this order's outcome.
        _paymentCompleted = false;
        // Polling starts before ShowAsync and is not awaited yet, so it runs while the dialog is
        // open. It receives the status text, the dialog and the dialog-scoped token.
        var pollingTask = PollPaymentOrderAsync(order.OrderId, statusText, paymentDialog, paymentDialogCts.Token);

        // A dialog failure is held rather than thrown at once, so that polling can still be
        // cancelled and awaited before the error leaves the method.
        Exception? dialogException = null;
        try
        {
            await paymentDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            dialogException = ex;
        }
        finally
        {
            // Runs however ShowAsync ended: primary button, close button or exception. This
            // guarantees the polling is told to stop.
            paymentDialogCts.Cancel();
        }

        try
        {
            // Awaiting here surfaces any non-cancellation exception from polling. Cancellation is
            // ignored because the token was cancelled just above.
            await pollingTask;
        }
        catch (OperationCanceledException) when (paymentDialogCts.IsCancellationRequested)
        {
            // Normal dialog closure cancels only the polling lifecycle.
        }

        if (dialogException is not null)
        {
            // Rethrows the held dialog exception with its original stack trace rather than a new
            // one from this line.
            ExceptionDispatchInfo.Capture(dialogException).Throw();
        }
    }

    private async Task TogglePauseResumeAsync()
    {
        // Both pause/resume buttons are disabled so a second click cannot start another toggle
        // while the coordinator call is pending. Nothing here re-enables them directly; the
        // finally block leaves that to ApplyPlaybackSnapshot.
        PauseResumeButton.IsEnabled = false;
        PlayerPauseResumeButton.IsEnabled = false;

        try
        {
            // Only the Paused state resumes; every other state, including ones that are
            // not playing, is treated as a pause request.
            if (_latestPlaybackSnapshot.State == PlaybackState.Paused)
            {
                SetStatus("正在恢复计时播放...");
                // Uses the window lifetime token, so shutdown can interrupt the resume. That
                // cancellation is caught below and not reported.
                await _coordinator.ResumeAsync(_lifetimeCts.Token);

                // The video control is only touched when the current session includes video. The
                // null-conditional call skips it when the control was never created.
                if (_currentSessionIncludesVideo)
                {
                    _modernPlaybackStatusControl?.ResumeVideo();
                }
            }
            else
            {
                SetStatus("正在暂停播放...");
                await _coordinator.PauseAsync(_lifetimeCts.Token);

                if (_currentSessionIncludesVideo)
                {
                    _modernPlaybackStatusControl?.PauseVideo();
                }
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            // Application shutdown owns cancellation; do not report it as a user failure.
        }
        catch (Exception ex)
        {
            // The exception is mapped to a catalogued error so that the log entry carries its
            // diagnostic code and the status bar shows a formatted message instead of the raw
            // exception.
            var errorInfo = PlaybackErrorCatalog.FromException(ex);
            _logger.Error($"切换计时播放状态失败 [{errorInfo.DiagnosticCode}]。", ex);
            SetStatus(ClientErrorPresenter.Format(errorInfo, ex));
        }
        finally
        {
            // Whether the pause/resume succeeded or failed, re-derive the label/enabled
            // state from the coordinator's actual resulting state on the UI thread.
            RunOnUi(() => ApplyPlaybackSnapshot(_coordinator.Snapshot));
        }
    }
}
