/*
 * Shows a scan-to-pay dialog for an order and, while it is open, polls the license service every
 * two seconds until the order completes, the dialog closes or the application token is cancelled.
 * On completion the license key is saved to settings, the view model gets the new license
 * snapshot, an event is tracked and a return to the account page is scheduled. The dialog and the
 * poll loop run at the same time and share one linked cancellation source, so whichever ends first
 * stops the other, and both are then awaited before the method returns.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// Returns only after both the dialog has closed and the poll loop has stopped.
    /// </summary>
    private async Task PollPaymentOrderAsync(PaymentOrder order, CancellationToken applicationCancellationToken)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "扫码支付",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new Image
                    {
                        Width = 240,
                        Height = 240,
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
                    },
                    new TextBlock { Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"], Text = "请使用微信、支付宝或 QQ 扫一扫完成支付。支付完成后程序会自动识别。" },
                    new TextBlock { Style = (Style)Application.Current.Resources["BelvoDexBodyTextStyle"], Text = "如果扫码后已经扣款但迟迟没有检测到授权，可在充值页点“继续检查支付状态”重新检查。" }
                }
            },
            CloseButtonText = "取消订单",
            DefaultButton = ContentDialogButton.Close
        };

        if (!string.IsNullOrWhiteSpace(order.QrCodeUrl))
        {
            // Any failure while downloading or decoding the QR code is swallowed, so the dialog
            // still opens, just with an empty image.
            try
            {
                using var client = new System.Net.Http.HttpClient();
                var bytes = await client.GetByteArrayAsync(order.QrCodeUrl, applicationCancellationToken);
                // Relies on the Image being the first child of the StackPanel built above; if the
                // layout changes, the bitmap is silently never set.
                if (dialog.Content is StackPanel { Children: [Microsoft.UI.Xaml.Controls.Image image, ..] })
                {
                    await ExecuteOnUiThreadAsync(async () =>
                    {
                        image.Source = await WinUiHelpers.BitmapFromBytesAsync(bytes);
                    });
                }
            }
            catch
            {
            }
        }

        // Linked so that cancelling the application token also stops polling, while cancelling
        // this source leaves the application token untouched.
        using var paymentCancellation = CancellationTokenSource.CreateLinkedTokenSource(applicationCancellationToken);
        var dialogTask = dialog.ShowAsync().AsTask();
        // The loop runs on the thread pool, which is why every UI change inside it goes through
        // ExecuteOnUiThreadAsync.
        var pollTask = Task.Run(async () =>
        {
            try
            {
                while (!paymentCancellation.IsCancellationRequested)
                {
                    var status = await _licenseService.GetPaymentStatusAsync(order.OrderId, paymentCancellation.Token);
                    // Both conditions must hold; a completed status without a license key keeps
                    // polling.
                    if (status.Completed >= 1 && !string.IsNullOrWhiteSpace(status.LicenseKey))
                    {
                        _settings.LicenseKey = status.LicenseKey!;
                        _settings.Save();
                        _viewModel.UseLicenseSnapshot(status.License);
                        TrackEvent("payment_succeeded", new JsonObject
                        {
                            ["order_id"] = order.OrderId,
                            ["order_type"] = order.OrderType,
                            ["amount"] = order.Amount,
                            ["plan_id"] = order.PlanId ?? string.Empty,
                            ["topup_pack_id"] = order.TopupPackId ?? string.Empty
                        });
                        // Hiding the dialog here completes dialogTask, which releases the WhenAny
                        // wait below.
                        await ExecuteOnUiThreadAsync(() =>
                        {
                            SetStatus("支付已完成，授权已保存。将在十五秒后返回我的。");
                            ShowImportFlashMessage("支付已完成，授权已保存。", persistToActivity: true);
                            _activationReturnPage = "Account";
                            ScheduleActivationReturnHome(TimeSpan.FromSeconds(15));
                            try
                            {
                                dialog.Hide();
                            }
                            catch
                            {
                                // Ignore dialog hide exceptions when the user has already interacted with the UI.
                            }
                        });
                        break;
                    }

                    // The token lets closing the dialog interrupt the two-second wait immediately,
                    // ending the loop through OperationCanceledException.
                    await Task.Delay(TimeSpan.FromSeconds(2), paymentCancellation.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // The user closed the payment dialog before the order completed.
            }
            catch (Exception ex)
            {
                // Any other error ends polling for good; the message replaces the first
                // instruction text (child index 1), or goes to the status bar if that label is not
                // found.
                await ExecuteOnUiThreadAsync(() =>
                {
                    try
                    {
                        if (dialog.Content is StackPanel stackPanel && stackPanel.Children.Count > 1 && stackPanel.Children[1] is TextBlock label)
                        {
                            label.Text = $"状态刷新失败：{Sanitize(ex.Message)}";
                        }
                        else
                        {
                            SetStatus($"支付状态查询失败：{Sanitize(ex.Message)}");
                        }
                    }
                    catch
                    {
                        SetStatus($"支付状态查询失败：{Sanitize(ex.Message)}");
                    }
                });
            }
        }, CancellationToken.None);

        // Ends when the user closes the dialog or the poll loop finishes, whether by success or by
        // error.
        _ = await Task.WhenAny(dialogTask, pollTask);
        paymentCancellation.Cancel();

        try
        {
            // After a polling error the dialog stays open, so the method waits here until the user
            // dismisses it.
            await Task.WhenAll(dialogTask, pollTask);
        }
        catch
        {
            // Cancellation is expected once the dialog is closed by the user or after the payment completes.
        }
    }
}
