/*
 * Drives the purchase side of the license page: it picks and highlights a plan, suggests one from
 * usage frequency or stored play history, and takes the chosen plan through one of three paths
 * (direct balance purchase, stepped recharge, or a QR payment order polled until it settles). A
 * successful payment sets _paymentCompleted, and ResumePlaybackAfterPaymentIfNeeded consumes that
 * flag to reopen the URL when playback has ended. _selectedPaymentProduct and
 * _pendingPurchaseProductCode carry the user's choice between the plan list and the payment
 * buttons. _licenseOperationLock keeps only one license operation running at a time.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Logging;
using NativeAotPlayer.Core.Playback;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.ApplicationModel.Activation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NativeAotPlayer.App.WinUi;

internal sealed partial class MainWindow
{
    private void NavigateToPurchase(string productCode)
    {
        // Blank or whitespace codes are stored as null, so ApplyPendingPurchaseSelection treats
        // them as "nothing to preselect".
        _pendingPurchaseProductCode = string.IsNullOrWhiteSpace(productCode) ? null : productCode;
        // 只切换购买页，不触碰 _pendingPlaybackUrl。
        // 真正继续播放由 ResumePlaybackAfterPaymentIfNeeded 在标记 _paymentCompleted 后完成。
        NavigateToPage("License");
        // With no products loaded yet, a refresh is started without awaiting it and the method
        // returns. The code stays in _pendingPurchaseProductCode until
        // ApplyPendingPurchaseSelection reads it.
        if (_paymentProducts.Length == 0)
        {
            RefreshPaymentProductsAsync(_lifetimeCts.Token);
            return;
        }

        ApplyPendingPurchaseSelection();
    }

    private void ApplyPendingPurchaseSelection()
    {
        var productCode = _pendingPurchaseProductCode;
        if (productCode is null)
        {
            return;
        }

        // Product codes are matched with ordinal, case-sensitive comparison, the same rule
        // SelectPaymentProduct uses to mark buttons.
        var matched = _paymentProducts.FirstOrDefault(item => string.Equals(item.ProductCode, productCode, StringComparison.Ordinal));
        // The pending code is cleared before the match result is checked, so an unknown code is
        // dropped rather than retried on a later call.
        _pendingPurchaseProductCode = null;
        if (matched is null)
        {
            return;
        }

        SelectPaymentProduct(matched);
        AllPlansExpander.IsExpanded = true;
        PaymentProductStatusText.Text = "已为你选中上次购买的方案，确认后生成新的支付二维码。";
    }

    private void SelectPaymentProduct(PaymentProduct product)
    {
        _selectedPaymentProduct = product;
        // Buttons from all three panels are restyled in one pass, so exactly the buttons tagged
        // with the chosen code look selected. A plan that is both recommended and listed can
        // therefore be highlighted in two places.
        foreach (var button in CalendarPaymentProductOptionsPanel.Children
            .Concat(TimedPaymentProductOptionsPanel.Children)
            .Concat(RecommendedPaymentProductPanel.Children)
            .OfType<Button>())
        {
            var selected = button.Tag is PaymentProduct candidate && string.Equals(candidate.ProductCode, product.ProductCode, StringComparison.Ordinal);
            // Recommended buttons are told apart by their parent panel, not by a flag on the
            // product. Unselected recommended buttons keep the premium colours and the thicker
            // border.
            var isRecommended = ReferenceEquals(button.Parent, RecommendedPaymentProductPanel);
            button.Background = GetThemeBrush(selected
                ? "BelvoDexAccentSubtleBrush"
                : isRecommended ? "BelvoDexPremiumSubtleBrush" : "BelvoDexSurfaceBrush");
            button.BorderBrush = GetThemeBrush(selected
                ? "BelvoDexAccentBrush"
                : isRecommended ? "BelvoDexPremiumBrush" : "BelvoDexBorderBrush");
            button.BorderThickness = new Thickness(selected || isRecommended ? 2 : 1);
            var checkBadge = FindPlanCheckBadge(button);
            if (checkBadge is not null)
            {
                checkBadge.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        // The hours box is shown only for a timed plan with no fixed hour count, which is the one
        // case StartPaymentAsync parses it.
        PaymentTimedHoursTextBox.Visibility = product.TimedHours is null && product.Type == PaymentProductType.Timed
            ? Visibility.Visible
            : Visibility.Collapsed;
        PaymentSelectedProductText.Text = product.Name;
        PaymentSelectedProductDetailText.Text = FormatPaymentProductDetail(product);
        PaymentTotalAmountText.Text = FormatPaymentAmount(product);
        // 单笔支付上限 1000 元：超过时把自动入账改成分步充值流程的提醒，
        // 让用户在确认前就知道会多绕一步，避免下单后才发现。
        var needsMultiStep = product.Amount is { } amount && amount > 1000m;
        CreatePaymentButton.Content = needsMultiStep ? "确认方案，分步充值开通" : "确认方案并生成支付二维码";
        PaymentProductStatusText.Text = needsMultiStep
            ? "该方案超过单笔支付限额，将分步充值余额后一次开通。"
            : "已选择方案，确认无误后生成支付二维码。";
        CreatePaymentButton.IsEnabled = true;
    }

    private void RefreshRecommendedPaymentProduct()
    {
        // The panel is cleared first so repeated refreshes never stack recommendation buttons.
        // With an empty product list it stays empty and nothing is selected.
        RecommendedPaymentProductPanel.Children.Clear();
        if (_paymentProducts.Length == 0)
        {
            return;
        }

        var (recommended, reason) = SelectRecommendedPaymentProduct(_paymentProducts);
        RecommendedPaymentProductPanel.Children.Add(CreatePaymentProductButton(recommended, isRecommended: true));
        // Selecting the recommendation overwrites PaymentProductStatusText, so the reason is
        // written after it to stay visible.
        SelectPaymentProduct(recommended);
        // 推荐原因属于个性化信息，收敛到产品状态文本里。
        PaymentProductStatusText.Text = reason;

        // 埋点：方案推荐完成。reason 区分"按记录/频率/回退"三种路径，
        // 供后续分析推荐准确率；不携带任何用户标识或订单状态。
        TrackEvent("plan_recommendation_shown", new Dictionary<string, string>
        {
            ["product_type"] = recommended.Type.ToString(),
            ["reason"] = reason.Contains("根据你的播放记录", StringComparison.Ordinal)
                ? "usage_history"
                : reason.Contains("适合", StringComparison.Ordinal) ? "usage_frequency" : "lowest_available_price"
        });
    }

    private (PaymentProduct Product, string Reason) SelectRecommendedPaymentProduct(IReadOnlyList<PaymentProduct> products)
    {
        // Calendar plans are ordered longest first by day count, so a permanent plan
        // (int.MaxValue) heads the list. Timed plans are ordered by most hours, with hour-less
        // plans treated as 0.
        var calendarProducts = products.Where(product => product.Type == PaymentProductType.Calendar)
            .OrderByDescending(GetCalendarDurationDays).ToArray();
        var timedProducts = products.Where(product => product.Type == PaymentProductType.Timed)
            .OrderByDescending(product => product.TimedHours ?? 0).ToArray();
        // The declared usage frequency wins over play history: "daily" prefers calendar plans and
        // "occasional" prefers timed plans, but only when that category has any products.
        if (_usageFrequency == "daily" && calendarProducts.Length > 0)
        {
            // DurationUnit 3 is the month unit (see FormatPaymentProductDetail), so this looks for
            // non-permanent one-month plans. The cheapest wins, and plans with no amount sort last
            // via decimal.MaxValue.
            var monthProduct = calendarProducts.Where(product => !product.IsPermanent
                    && product.DurationValue == 1
                    && product.DurationUnit == 3)
                .OrderBy(product => product.Amount ?? decimal.MaxValue)
                .FirstOrDefault();

            return monthProduct is not null
                ? (monthProduct, "适合几乎每天使用：推荐周期 1 个月套餐，按有效期计算，无需关注剩余小时数。")
                : (calendarProducts[0], "适合几乎每天使用：暂时没有 1 个月套餐，已推荐可用的周期套餐。");
        }
        if (_usageFrequency == "occasional" && timedProducts.Length > 0)
        {
            // Only timed plans priced exactly 100.00 qualify. If several do, the one with the most
            // hours is taken.
            var hundredProduct = timedProducts.Where(product => product.Amount == 100.00m)
                .OrderByDescending(product => product.TimedHours ?? 0)
                .FirstOrDefault();

            return hundredProduct is not null
                ? (hundredProduct, "适合偶尔使用：推荐 100 元计时套餐，只在实际播放时扣减时长。")
                : (timedProducts[0], "适合偶尔使用：暂时没有 100 元套餐，已推荐可用的计时套餐。");
        }

        var userName = _licenseClient.CurrentUser?.UserName;
        // 推荐套餐是影响默认选中的个性化信息：这里读取持久存储中的使用记录，
        // 不能只看当前窗口的临时播放队列（用户通常是先选好套餐才点打开，
        // 推荐发生时 _playbackQueue 为空，必然永远走到"没有记录"的兜底项）。
        // 匿名或缓存用户尚无已绑定会话时使用空记录兜底，保持产品页可用。
        var history = string.IsNullOrWhiteSpace(userName)
            ? Array.Empty<PlaybackHistoryEntry>()
            : _playbackHistoryStore.Load(userName);
        // The history rule is a threshold on the summed play counts: a total of 12 picks the
        // longest calendar plan, 3 picks the timed plan with the most hours, and 0 falls through
        // to the cheapest plan.
        var totalPlayCount = history.Sum(entry => entry.PlayCount);
        if (totalPlayCount >= 10 && calendarProducts.Length > 0)
        {
            return (calendarProducts[0], "根据你的播放记录，近期使用频繁，优先推荐周期套餐。");
        }

        if (totalPlayCount > 0 && timedProducts.Length > 0)
        {
            return (timedProducts[0], "根据你的播放记录，使用时间不固定，优先推荐计时套餐。");
        }

        // First() throws on an empty list, so callers must pass at least one product;
        // RefreshRecommendedPaymentProduct checks this before calling.
        return (products.OrderBy(product => product.Amount ?? decimal.MaxValue).First(), "暂时没有足够的使用记录，已默认选择价格最低的可用套餐。");
    }

    private static int GetCalendarDurationDays(PaymentProduct product)
    {
        // Permanent plans return int.MaxValue so the descending sort always puts them ahead of any
        // finite duration.
        if (product.IsPermanent)
        {
            return int.MaxValue;
        }
        // Months are counted as 30 days and years as 365, so 2 months gives 60 and 1 year gives
        // 365. Minute and hour units, a missing value and unknown units all give 0, placing those
        // plans last.
        return product.DurationUnit switch
        {
            2 => product.DurationValue ?? 0,
            3 => (product.DurationValue ?? 0) * 30,
            4 => (product.DurationValue ?? 0) * 365,
            _ => 0
        };
    }

    /// <summary>
    /// A missing amount means the price depends on hours the user has not yet entered, so a prompt
    /// appears in place of a price.
    /// </summary>
    private static string FormatPaymentAmount(PaymentProduct product) => product.Amount is not { } amount ? "输入小时数" : $"¥{amount:0.00}";

    private static string FormatPaymentProductDetail(PaymentProduct product)
    {
        if (product.IsPermanent)
        {
            return "永久授权 · 一次购买，长期使用";
        }

        if (product.Type == PaymentProductType.Timed)
        {
            return product.TimedHours is { } timedHours
                ? $"剩余时长 · {timedHours} 小时"
                : "剩余时长 · 自选使用时长";
        }

        // A missing duration value is shown as a flexible duration rather than as 0.
        var durationValue = product.DurationValue?.ToString() ?? "灵活";
        var durationUnit = product.DurationUnit switch
        {
            0 => "分钟",
            1 => "小时",
            2 => "天",
            3 => "个月",
            4 => "年",
            _ => "有效期"
        };
        return $"有效期授权 · {durationValue} {durationUnit}";
    }

    private async Task StartPaymentAsync()
    {
        // WaitAsync(0) does not wait: a second click while another license operation runs is
        // rejected at once. The early return sits outside the try, so the lock is only released
        // when it was actually acquired.
        if (!await _licenseOperationLock.WaitAsync(0))
        {
            SetStatus("已有授权操作正在进行，请稍候。");
            return;
        }

        try
        {
            // Authentication happens before the selection check, so even a call with no plan
            // selected will sign the user in first.
            await _licenseClient.EnsureAuthenticatedAsync(_lifetimeCts.Token);
            if (_selectedPaymentProduct is not { } product)
            {
                SetStatus("请先选择一个充值方案。");
                return;
            }

            int? timedHours = null;
            if (product.TimedHours is null && product.Type == PaymentProductType.Timed)
            {
                // Any input that is not a positive integer, such as "0", "-2" or "1.5", stops the
                // flow before any server call.
                if (!int.TryParse(PaymentTimedHoursTextBox.Text.Trim(), out var hours) || hours < 1)
                {
                    SetStatus("自选计时小时数必须是正整数。");
                    return;
                }

                timedHours = hours;
            }

            // 余额购买流程优先于支付宝下单：用户有足够余额时直接消耗余额开通，
            // 余额不足则给出"输入金额 -> 支付宝充值 -> 返回购买"的引导。
            // 无论走哪条路径，完成后都复用同一套恢复播放和关闭页面逻辑。
            if (await TryStartBalancePurchaseFlowAsync(product, timedHours))
            {
                ResumePlaybackAfterPaymentIfNeeded();
                return;
            }

            SetStatus("正在创建支付订单...");
            // 埋点：购买有效意向始于"生成支付二维码"动作。product_type 区分
            // 包时/包天，便于后续按转化路径统计；不携带订单号或用户标识。
            TrackEvent("payment_order_created", new Dictionary<string, string>
            {
                ["product_code"] = product.ProductCode,
                ["product_type"] = product.Type.ToString()
            });
            var order = await _licenseClient.CreatePaymentOrderAsync(product.ProductCode, timedHours, _lifetimeCts.Token);
            // Playback resumes only after the QR dialog has closed, and only if polling marked the
            // payment complete.
            await ShowPaymentQrDialogAsync(order, _lifetimeCts.Token);
            ResumePlaybackAfterPaymentIfNeeded();
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            SetStatus("支付操作已取消。");
        }
        catch (LicenseClientException exception)
        {
            // Known API error codes map to distinct user-facing codes. Any other or missing code
            // becomes PAYMENT-001.
            var errorCode = exception.ApiCode switch
            {
                "Licensing:PaymentProviderRejected" => "PAYMENT-002",
                "Licensing:PaymentProviderUnavailable" => "PAYMENT-003",
                "Licensing:PaymentConfiguration" => "PAYMENT-004",
                _ => "PAYMENT-001"
            };
            var status = ClientErrorPresenter.Format("创建支付订单失败，请稍后重试。", errorCode, exception);
            _logger.Error($"创建支付订单失败，status={(int)exception.StatusCode}，apiCode={exception.ApiCode ?? "<none>"}。", exception);
            SetErrorStatus(status);
        }
        catch (HttpRequestException exception)
        {
            _logger.Error("创建支付订单时连接授权服务器失败。", exception);
            SetErrorStatus("无法连接授权服务器，支付订单未创建。");
        }
        catch (InvalidOperationException exception)
        {
            _logger.Error("支付二维码数据无效。", exception);
            SetErrorStatus("支付二维码暂时无法显示，请稍后重试。");
        }
        catch (InvalidDataException exception)
        {
            _logger.Error("支付二维码下载失败。", exception);
            SetErrorStatus("支付二维码下载失败，请稍后重试。");
        }
        catch (ArgumentException exception)
        {
            _logger.Error("支付二维码解码失败。", exception);
            SetErrorStatus("支付二维码暂时无法显示，请稍后重试。");
        }
        catch (JsonException exception)
        {
            _logger.Error("支付服务器返回的数据格式无效。", exception);
            SetErrorStatus("支付服务器返回了无效数据，请稍后重试。");
        }
        catch (COMException exception)
        {
            _logger.Error("支付二维码图像格式不受支持。", exception);
            SetErrorStatus("支付二维码图像格式不受支持，请稍后重试。");
        }
        finally
        {
            // Release runs on every exit after the lock is taken, including validation returns and
            // every handled exception.
            _licenseOperationLock.Release();
        }
    }

    private void ResumePlaybackAfterPaymentIfNeeded()
    {
        if (!_paymentCompleted)
        {
            return;
        }

        // The flag is cleared before the remaining checks, so one payment triggers at most one
        // resume attempt even if the URL box is empty or playback is still running.
        _paymentCompleted = false;

        // 充值成功后，重新直接打开原链接恢复播放。
        if (string.IsNullOrWhiteSpace(UrlTextBox.Text))
        {
            return;
        }
        // 仅在播放仍处于终止状态（直播中途退出提示）时重启播放；
        // 播放仍进行中则只刷新授权，不打断用户。
        var state = _coordinator.Snapshot.State;
        // Only Idle and Failed count as ended. Any other state leaves the stream alone, since the
        // refreshed license already covers it.
        if (state != PlaybackState.Idle && state != PlaybackState.Failed)
        {
            SetStatus("充值完成，授权已更新。当前直播仍在播放，无需重新打开。");
            return;
        }

        TrackEvent("playback_resumed_after_payment", null);
        SetStatus("充值完成，授权已更新，正在恢复播放...");
        StartOpen();
    }

    private async Task<bool> TryStartBalancePurchaseFlowAsync(PaymentProduct product, int? timedHours)
    {
        // 分步充值仅针对超过单笔 1000 元限制的方案。
        if (product.Amount is not { } productAmount || productAmount <= 1000m)
        {
            if (product.Amount is not null)
            {
                return false;
            }
        }

        var cancellationToken = _lifetimeCts.Token;
        RechargeSuggestion suggestion;
        try
        {
            SetStatus("正在计算充值方案...");
            suggestion = await _licenseClient.GetRechargeSuggestionAsync(product.ProductCode, timedHours, cancellationToken);
        }
        catch (LicenseClientException exception)
        {
            _logger.Error("获取充值建议失败。", exception);
            SetErrorStatus(ClientErrorPresenter.Format("获取充值方案失败，请稍后重试。", "PAYMENT-005", exception));
            // Returning true after a failure stops StartPaymentAsync from going on to create a QR
            // order for a plan that may exceed the payment limit.
            return true;
        }
        catch (HttpRequestException exception)
        {
            _logger.Error("获取充值建议时连接授权服务器失败。", exception);
            SetErrorStatus("无法连接授权服务器，请检查网络后重试。");
            return true;
        }

        // 如果商品金额不超过最大充值额，返回 false 让调用方走原有支付宝下单流程。
        if (suggestion.ProductAmount <= suggestion.MaxRechargeAmount)
        {
            return false;
        }

        // 埋点：用户选择超额方案且服务器要求分步充值（余额路径）。
        // can_purchase_with_balance 区分"余额可全额支付"与"仍需现金充值"两条子路径。
        TrackEvent("balance_flow_started", new Dictionary<string, string>
        {
            ["product_code"] = product.ProductCode,
            ["can_purchase_with_balance"] = suggestion.CanPurchaseWithBalance ? "true" : "false"
        });

        if (suggestion.CanPurchaseWithBalance)
        {
            // When the server says the balance covers the full price, the user confirms and pays
            // from the balance. Otherwise the stepped recharge guide opens.
            await ConfirmAndPurchaseWithBalanceAsync(product, timedHours, suggestion);
        }
        else
        {
            await OpenStepRechargeAsync(product, timedHours, suggestion);
        }

        return true;
    }

    private async Task ConfirmAndPurchaseWithBalanceAsync(PaymentProduct product, int? timedHours, RechargeSuggestion suggestion)
    {
        var dialog = new ContentDialog
        {
            Title = "余额充足，确认支付",
            Content = $"剩余可用额度：¥{suggestion.Balance:0.00}\n本次支付：¥{suggestion.ProductAmount:0.00}\n支付后剩余额度：¥{System.Math.Max(0, suggestion.Balance - suggestion.ProductAmount):0.00}",
            PrimaryButtonText = "确认支付",
            CloseButtonText = "取消",
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = RootGrid.ActualTheme
        };

        // 埋点：当服务器判定额度可全额支付时弹出确认弹窗。
        // 与"现金兜底"分支的 shown 事件分开，便于分别统计两条子路径的转化。
        TrackEvent("balance_purchase_confirmation_shown", null);
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            // Declining the balance payment also stops the current stream, not just the dialog.
            StartStop();
            TrackEvent("payment_interrupted_playback_stopped", null);
            SetStatus("支付已取消，直播流已断开。");
            return;
        }

        await PurchaseWithBalanceCoreAsync(product, timedHours);
    }

    private async Task PurchaseWithBalanceCoreAsync(PaymentProduct product, int? timedHours)
    {
        var cancellationToken = _lifetimeCts.Token;
        try
        {
            SetStatus("正在使用余额支付...");
            var order = await _licenseClient.PurchaseWithBalanceAsync(product.ProductCode, timedHours, cancellationToken);
            // The license is refreshed and the balance cache invalidated before the completion
            // flag is set, so a later resume sees the updated license.
            await RefreshLicenseAsync(cancellationToken);
            BalanceCenter.InvalidateCache();

            _paymentCompleted = true;
            _freeTrialSession = false;
            TrackEvent("balance_purchase_succeeded", new Dictionary<string, string>
            {
                ["order_id"] = order.OrderId.ToString("N"),
                ["product_code"] = product.ProductCode
            });
            SetStatus("支付完成");
        }
        catch (LicenseClientException exception) when (exception.ApiCode == "Licensing:InsufficientBalance")
        {
            _logger.Error("余额购买时余额不足，回到充值流程。", exception);
            SetStatus("余额不足，请继续充值。");

            try
            {
                var suggestion = await _licenseClient.GetRechargeSuggestionAsync(product.ProductCode, timedHours, cancellationToken);
                // A fresh suggestion is fetched because the balance may have changed. If the
                // server now says the balance is enough, nothing further happens and the user must
                // start again.
                if (!suggestion.CanPurchaseWithBalance)
                {
                    await OpenStepRechargeAsync(product, timedHours, suggestion);
                }
            }
            catch (Exception suggestionException) when (suggestionException is LicenseClientException or HttpRequestException or JsonException)
            {
                // Failures here are only logged, and the status text stays at the
                // insufficient-balance message set above.
                _logger.Error("余额不足后重新获取充值建议失败。", suggestionException);
            }
        }
        catch (LicenseClientException exception)
        {
            _logger.Error("余额购买失败。", exception);
            SetErrorStatus(ClientErrorPresenter.Format("余额支付失败，请稍后重试。", "PAYMENT-006", exception));
        }
        catch (HttpRequestException exception)
        {
            _logger.Error("余额购买时连接授权服务器失败。", exception);
            SetErrorStatus("无法连接授权服务器，余额支付未完成。");
        }
        catch (JsonException exception)
        {
            _logger.Error("余额购买响应格式无效。", exception);
            SetErrorStatus("支付服务器返回了无效数据，请稍后重试。");
        }
    }

    /// <summary>每 3 秒轮询一次订单状态直至终态，并在 UI 线程更新状态文字；
    /// 支付成功后刷新授权并关闭弹窗。</summary>
    private async Task PollPaymentOrderAsync(Guid orderId, TextBlock statusText, ContentDialog dialog, CancellationToken cancellationToken)
    {
        while (true)
        {
            // The delay comes before each check, so the first status query happens three seconds
            // after polling starts. Cancelling the token ends the loop by throwing from Delay or
            // the query.
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            var order = await _licenseClient.GetPaymentOrderAsync(orderId, cancellationToken);
            if (order.Status == PaymentOrderStatus.Paid)
            {
                await RefreshLicenseAsync(cancellationToken);
                _paymentCompleted = true;
                _freeTrialSession = false;
                TrackEvent("payment_succeeded", new Dictionary<string, string>
                {
                    ["order_id"] = orderId.ToString("N")
                });
                // Flags and license refresh are handled on the polling context, while the text and
                // dialog changes are handed to the UI thread.
                RunOnUi(() =>
                {
                    statusText.Text = "支付完成";
                    SetStatus("支付完成");
                    dialog.Hide();
                });
                return;
            }

            // Besides server-side cancel or expiry, the order also stops once ExpiresAt is at or
            // before the current UTC time, so ExpiresAt must be a UTC value.
            if (order.Status is PaymentOrderStatus.Cancelled or PaymentOrderStatus.Expired || order.ExpiresAt <= DateTime.UtcNow)
            {
                RunOnUi(() =>
                {
                    statusText.Text = "订单已过期或已取消，请关闭窗口后重新下单。";
                });
                return;
            }

            RunOnUi(() =>
            {
                statusText.Text = $"订单待支付：¥{order.TotalFee:0.00}，请使用支付宝扫码。";
            });
        }
    }

    private void StartRedeemCard()
    {
        // The key is trimmed once and captured, so later edits to the text box do not affect an
        // operation already running.
        var cardKey = CardTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(cardKey))
        {
            SetStatus("请输入卡密。");
            return;
        }

        // Authentication, redemption and license refresh run in that order inside the shared
        // license operation wrapper, each with the cancellation token it supplies.
        RunLicenseOperationAsync("正在兑换卡密...", async cancellationToken =>
        {
            await _licenseClient.EnsureAuthenticatedAsync(cancellationToken);
            await _licenseClient.RedeemCardAsync(cardKey, cancellationToken);
            await RefreshLicenseAsync(cancellationToken);
            // 卡密只影响授权状态，设备公告无依赖，因此并发启动公告查询。
            StartAnnouncementLoad();
            SetStatus("卡密兑换成功。");
        });
    }
}
