/*
 * Walks a user through topping up an account balance in a series of fixed-amount steps until it
 * covers a product's price, then buys that product from the balance. Initialize supplies the
 * licensing client, logger, status callback, image downloader, event tracker and lifetime token,
 * and StartFlow must follow it with a product and a recharge suggestion. Clicking the current step
 * creates a recharge order, downloads its QR image, and starts a polling loop plus a one-second
 * countdown timer. A paid status advances the step counter and recomputes the suggestion, while
 * expiry or cancellation shows a retry panel. RenderAll redraws everything from the shared fields,
 * and _busy blocks new actions while a server call is running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Logging;
using Windows.Storage;
using Windows.UI;
using Windows.Storage.Streams;

namespace NativeAotPlayer.App.WinUi;

public sealed partial class BalanceRechargeControl : UserControl
{
    /// <summary>
    /// Delay between automatic status checks of the active recharge order.
    /// </summary>
    private static readonly TimeSpan s_pollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Ticks every second to refresh the remaining-time text and to close the order locally once
    /// its expiry passes.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer;
    private LicenseClient? _licenseClient;
    private AppLogger? _logger;
    private Action<string>? _setStatus;
    /// <summary>
    /// May be null, in which case LoadQrCodeAsync reports an invalid QR address instead of
    /// downloading.
    /// </summary>
    private Func<Uri, CancellationToken, Task<byte[]>>? _imageDownloader;
    private Action<string, IReadOnlyDictionary<string, string?>?>? _trackEvent;
    /// <summary>
    /// Passed to every server call; a cancellation caused by this token is swallowed without any
    /// message.
    /// </summary>
    private CancellationToken _lifetimeToken;

    private PaymentProduct? _product;
    private int? _timedHours;
    private RechargeSuggestion? _suggestion;
    /// <summary>
    /// Step amounts from the suggestion: an index below _completedSteps is drawn as done, the index
    /// equal to it is the clickable current step, and later indexes are upcoming.
    /// </summary>
    private decimal[] _planAmounts = [];
    private int _completedSteps;
    /// <summary>
    /// Non-null only while a recharge order awaits payment; the polling loop and the countdown
    /// timer both stop once it is cleared.
    /// </summary>
    private BalanceRechargeOrder? _activeOrder;
    /// <summary>
    /// Amount of the last closed order; the retry button does nothing while it is zero.
    /// </summary>
    private decimal _retryAmount;
    /// <summary>
    /// Linked to the lifetime token, so disposing the control's owner also ends polling; null when
    /// no polling is running.
    /// </summary>
    private CancellationTokenSource? _pollingCts;
    /// <summary>
    /// Re-entry guard shared by recharge creation and balance purchase; also read when step buttons
    /// are built.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The timer is only created here and is started later by StartPolling; handling Unloaded keeps
    /// polling and ticks from outliving the control.
    /// </summary>
    public BalanceRechargeControl()
    {
        InitializeComponent();
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += CountdownTimer_Tick;
        Unloaded += BalanceRechargeControl_Unloaded;
    }

    /// <summary>
    /// Raised only after a successful balance purchase; the control does not reset itself
    /// afterwards.
    /// </summary>
    public event EventHandler? PurchaseCompleted;

    /// <summary>
    /// Must run before StartFlow, otherwise _licenseClient stays null and both recharge and
    /// purchase return early without doing anything.
    /// </summary>
    internal void Initialize(
        LicenseClient licenseClient,
        AppLogger logger,
        Action<string> setStatus,
        Func<Uri, CancellationToken, Task<byte[]>>? imageDownloader,
        Action<string, IReadOnlyDictionary<string, string?>?>? trackEvent,
        CancellationToken lifetimeToken)
    {
        _licenseClient = licenseClient;
        _logger = logger;
        _setStatus = setStatus;
        _imageDownloader = imageDownloader;
        _trackEvent = trackEvent;
        _lifetimeToken = lifetimeToken;
    }

    internal void StartFlow(PaymentProduct product, int? timedHours, RechargeSuggestion suggestion)
    {
        // Cancels any polling left over from a previous flow before the product and progress are
        // replaced.
        StopFlow();
        _product = product;
        _timedHours = timedHours;
        _completedSteps = 0;
        _activeOrder = null;
        SuccessFlashPanel.Visibility = Visibility.Collapsed;
        ApplySuggestion(suggestion, resetPlan: true);
        RenderAll();
    }

    internal void StopFlow()
    {
        // Cancel runs before Dispose so the running poll loop sees cancellation rather than a
        // disposed source.
        _pollingCts?.Cancel();
        _pollingCts?.Dispose();
        _pollingCts = null;
        _countdownTimer.Stop();
    }

    private void BalanceRechargeControl_Unloaded(object sender, RoutedEventArgs args)
    {
        StopFlow();
    }

    /// <summary>
    /// A null SuggestedAmounts becomes an empty plan, which renders no step rows; with resetPlan
    /// false the existing plan and progress are kept.
    /// </summary>
    private void ApplySuggestion(RechargeSuggestion suggestion, bool resetPlan)
    {
        _suggestion = suggestion;
        if (resetPlan)
        {
            _planAmounts = suggestion.SuggestedAmounts ?? [];
            _completedSteps = 0;
        }
    }

    private void RenderAll()
    {
        var suggestion = _suggestion;
        var product = _product;
        // Nothing is drawn until StartFlow has set both the product and the suggestion.
        if (suggestion is null || product is null)
        {
            return;
        }

        RenderGoal(suggestion, product);
        RenderSteps();
        RenderActiveOrder();
        // The purchase button appears only once the balance covers the price, which is also when
        // RenderSteps draws no steps.
        PurchaseButton.Visibility = suggestion.CanPurchaseWithBalance ? Visibility.Visible : Visibility.Collapsed;
        if (suggestion.CanPurchaseWithBalance)
        {
            PurchaseButton.Content = $"立即开通{product.Name}（余额支付 ¥{suggestion.ProductAmount:0.00}）";
        }
    }

    private void RenderGoal(RechargeSuggestion suggestion, PaymentProduct product)
    {
        if (suggestion.CanPurchaseWithBalance)
        {
            GoalTitleText.Text = "余额已凑齐，点击立即开通";
        }
        else if (suggestion.Balance > 0)
        {
            GoalTitleText.Text = $"您已充值 ¥{suggestion.Balance:0.00}，再充 ¥{suggestion.Shortfall:0.00} 即可开通";
        }
        else
        {
            GoalTitleText.Text = $"距离「{product.Name}」还差 ¥{suggestion.Shortfall:0.00}";
        }

        ProgressValueText.Text = $"已充值 ¥{suggestion.Balance:0.00} / 共需 ¥{suggestion.ProductAmount:0.00}";
        // Percent of the price already paid, e.g. balance 30 of 100 gives 30; the clamp holds an
        // overpaid balance at 100, and a zero price shows 0 instead of dividing by zero.
        RechargeProgressBar.Value = suggestion.ProductAmount > 0
            ? Math.Clamp((double)(suggestion.Balance / suggestion.ProductAmount) * 100, 0, 100)
            : 0;
    }

    private void RenderSteps()
    {
        // Rows are rebuilt from scratch on every call, e.g. plan [50, 30, 20] with one completed
        // step gives a done row, a button for 30, and an upcoming row for 20.
        StepsPanel.Children.Clear();
        var suggestion = _suggestion;
        if (suggestion is null || suggestion.CanPurchaseWithBalance)
        {
            return;
        }

        // Looked up once per render; a null style leaves the text with its default look.
        var captionStyle = TryGetResource<Style>("BelvoDexCaptionTextStyle");
        for (var index = 0; index < _planAmounts.Length; index++)
        {
            var amount = _planAmounts[index];
            var stepNumber = index + 1;
            if (index < _completedSteps)
            {
                StepsPanel.Children.Add(CreateCompletedStepRow(stepNumber, amount, captionStyle));
            }
            else if (index == _completedSteps)
            {
                StepsPanel.Children.Add(CreateCurrentStepButton(stepNumber, amount));
            }
            else
            {
                StepsPanel.Children.Add(CreateUpcomingStepRow(stepNumber, amount, captionStyle));
            }
        }
    }

    private Border CreateCompletedStepRow(int stepNumber, decimal amount, Style? captionStyle)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "✓",
            Foreground = GetBrushSafe("BelvoDexSuccessBrush", 16, 124, 16),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var label = new TextBlock
        {
            Text = $"第 {stepNumber} 步 · 已充值 ¥{amount:0.00}",
            Foreground = GetBrushSafe("BelvoDexSuccessBrush", 16, 124, 16),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (captionStyle is not null)
        {
            label.Style = captionStyle;
        }

        panel.Children.Add(label);

        var border = new Border
        {
            Background = TryGetResource<Brush>("BelvoDexSuccessSubtleBrush")
                ?? new SolidColorBrush(Color.FromArgb(255, 232, 245, 233)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Child = panel,
        };
        return border;
    }

    private Button CreateCurrentStepButton(int stepNumber, decimal amount)
    {
        // An order awaiting payment disables the button and changes its label, so a second order
        // cannot be started for the same step.
        var inFlight = _activeOrder is not null;
        var button = new Button
        {
            Content = inFlight
                ? $"第 {stepNumber} 步 · 充值 ¥{amount:0.00}（支付中...）"
                : $"第 {stepNumber} 步 · 充值 ¥{amount:0.00} 元",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = !inFlight && !_busy,
        };
        var ctaStyle = TryGetResource<Style>("BelvoDexCtaButtonStyle");
        if (ctaStyle is not null)
        {
            button.Style = ctaStyle;
        }

        AutomationProperties.SetName(button, $"第 {stepNumber} 步，充值 {amount:0.00} 元");
        // Errors of the handled kinds are caught inside CreateRechargeAsync, so this handler does
        // not rethrow them.
        button.Click += async (_, _) => await CreateRechargeAsync(amount);
        return button;
    }

    private Border CreateUpcomingStepRow(int stepNumber, decimal amount, Style? captionStyle)
    {
        var label = new TextBlock
        {
            Text = $"第 {stepNumber} 步 · 充值 ¥{amount:0.00} 元",
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (captionStyle is not null)
        {
            label.Style = captionStyle;
        }

        return new Border
        {
            Background = TryGetResource<Brush>("BelvoDexSurfaceSubtleBrush")
                ?? new SolidColorBrush(Color.FromArgb(255, 245, 245, 245)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Opacity = 0.7,
            Child = label,
        };
    }

    private void RenderActiveOrder()
    {
        // The panel is hidden whenever no order is awaiting payment.
        ActiveOrderPanel.Visibility = _activeOrder is null ? Visibility.Collapsed : Visibility.Visible;
        if (_activeOrder is null)
        {
            return;
        }

        ActiveOrderTitleText.Text = $"请使用支付宝扫一扫完成本步充值（¥{_activeOrder.Amount:0.00}）";
        UpdateCountdownText();
    }

    private async Task CreateRechargeAsync(decimal amount)
    {
        if (_licenseClient is null || _busy)
        {
            return;
        }

        _busy = true;
        UpdateActionStates();
        try
        {
            // Stops any earlier order's loop before a new order replaces it.
            StopPolling();
            RechargeClosedPanel.Visibility = Visibility.Collapsed;
            FlowStatusText.Text = "正在创建充值订单...";
            var order = await _licenseClient.CreateBalanceRechargeAsync(amount, _lifetimeToken);
            _trackEvent?.Invoke(
                "balance_recharge_created",
                new Dictionary<string, string?>
                {
                    ["product_code"] = _product?.ProductCode ?? string.Empty,
                    ["amount"] = amount.ToString("0.00", CultureInfo.InvariantCulture),
                });
            // Setting the order before RenderAll makes the current step button show its in-flight
            // label.
            _activeOrder = order;
            FlowStatusText.Text = string.Empty;
            RenderAll();
            // A failed QR load only sets a message and does not throw, so polling still starts and
            // the order can still be refreshed.
            await LoadQrCodeAsync(order);
            StartPolling();
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (LicenseClientException exception)
        {
            _logger?.Error("创建余额充值订单失败。", exception);
            // Known API codes get fixed messages; any other code shows the server message, or a
            // generic one when that is blank.
            FlowStatusText.Text = exception.ApiCode switch
            {
                "Licensing:InvalidRechargeAmount" => "充值金额无效，请关闭窗口后重试。",
                "Licensing:PaymentProviderRejected" or "Licensing:PaymentProviderUnavailable" => "支付渠道暂时不可用，请稍后重试。",
                _ => string.IsNullOrWhiteSpace(exception.Message) ? "创建充值订单失败，请稍后重试。" : exception.Message,
            };
        }
        catch (HttpRequestException exception)
        {
            _logger?.Error("创建余额充值订单时连接失败。", exception);
            FlowStatusText.Text = "无法连接授权服务器，充值订单未创建。";
        }
        catch (JsonException exception)
        {
            _logger?.Error("充值订单响应格式无效。", exception);
            FlowStatusText.Text = "服务器返回了无效数据，请稍后重试。";
        }
        finally
        {
            _busy = false;
            UpdateActionStates();
        }
    }

    private async Task LoadQrCodeAsync(BalanceRechargeOrder order)
    {
        // Only an absolute https URL is accepted; anything else leaves the image unchanged and
        // shows an error.
        if (_imageDownloader is null
            || !Uri.TryCreate(order.QrCodeUrl, UriKind.Absolute, out var qrUri)
            || !string.Equals(qrUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            FlowStatusText.Text = "服务器返回的支付二维码地址无效。";
            return;
        }

        try
        {
            var bytes = await _imageDownloader(qrUri, _lifetimeToken);
            // Decoded to 220 pixels high to match the QR display size.
            await SetImageSourceAsync(QrCodeImage, bytes, 220);
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException)
        {
            _logger?.Error("充值二维码下载失败。", exception);
            FlowStatusText.Text = "支付二维码下载失败，请点击“我已完成支付”重试或重新充值。";
        }
    }

    private void StartPolling()
    {
        StopPolling();
        _pollingCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);
        // Started without awaiting; the loop catches its own cancellation, so the discarded task
        // does not fault on StopPolling.
        _ = PollActiveOrderAsync(_pollingCts.Token);
        _countdownTimer.Start();
    }

    private void StopPolling()
    {
        _pollingCts?.Cancel();
        _pollingCts?.Dispose();
        _pollingCts = null;
        _countdownTimer.Stop();
    }

    /// <summary>
    /// Waits first and then checks, e.g. an order created at t is first checked at t+3s; the loop
    /// exits when a handler clears the order or the token is cancelled.
    /// </summary>
    private async Task PollActiveOrderAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && _activeOrder is not null)
            {
                await Task.Delay(s_pollInterval, cancellationToken);
                await RefreshActiveOrderAsync(cancellationToken, manual: false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async void RefreshOrderButton_Click(object sender, RoutedEventArgs args)
    {
        // Uses the polling token, so the button does nothing when no order is being polled.
        if (_pollingCts is null || _pollingCts.IsCancellationRequested)
        {
            return;
        }

        await RefreshActiveOrderAsync(_pollingCts.Token, manual: true);
    }

    private async void RetryRechargeButton_Click(object sender, RoutedEventArgs args)
    {
        if (_retryAmount > 0)
        {
            await CreateRechargeAsync(_retryAmount);
        }
    }

    /// <summary>
    /// Paid goes to the paid handler, Expired or Cancelled to the closed handler, and any other
    /// status just refreshes the countdown; errors are shown only for manual refreshes, while
    /// automatic ones are at most logged and retried on the next interval.
    /// </summary>
    private async Task RefreshActiveOrderAsync(CancellationToken cancellationToken, bool manual)
    {
        if (_licenseClient is null || _activeOrder is null)
        {
            return;
        }

        if (manual)
        {
            ActiveOrderStatusText.Text = "正在刷新支付状态...";
        }

        try
        {
            var status = await _licenseClient.GetBalanceRechargeAsync(_activeOrder.OrderId, cancellationToken);
            if (status.Status == PaymentOrderStatus.Paid)
            {
                await HandleRechargePaidAsync(status, cancellationToken);
                return;
            }

            if (status.Status is PaymentOrderStatus.Expired or PaymentOrderStatus.Cancelled)
            {
                HandleRechargeClosed(status);
                return;
            }

            UpdateCountdownText();
            ActiveOrderStatusText.Text = manual
                ? $"刷新完成 {DateTime.Now:HH:mm:ss}"
                : string.Empty;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (LicenseClientException exception)
        {
            if (manual)
            {
                ActiveOrderStatusText.Text = exception.Message;
            }
        }
        catch (HttpRequestException exception)
        {
            _logger?.Error(manual ? "手动刷新充值订单失败。" : "轮询充值订单失败。", exception);
            if (manual)
            {
                ActiveOrderStatusText.Text = "无法连接授权服务器，请检查网络后重试。";
            }
        }
        catch (JsonException exception)
        {
            _logger?.Error(manual ? "手动刷新充值订单响应无效。" : "轮询充值订单响应无效。", exception);
            if (manual)
            {
                ActiveOrderStatusText.Text = "服务器返回了无效数据，请稍后重试。";
            }
        }
    }

    private async Task HandleRechargePaidAsync(BalanceRechargeOrder order, CancellationToken cancellationToken)
    {
        // Stopping polling and clearing the order first ends the loop and the timer before the
        // step counter moves on.
        StopPolling();
        _activeOrder = null;
        // Moves the clickable step to the next plan amount.
        _completedSteps++;
        _trackEvent?.Invoke(
            "balance_recharge_succeeded",
            new Dictionary<string, string?> { ["order_id"] = order.OrderId.ToString("N") });

        if (_licenseClient is not null && _suggestion is not null)
        {
            try
            {
                var balance = await _licenseClient.GetBalanceAsync(cancellationToken);
                // Shortfall never goes negative, e.g. price 100 with balance 120 gives shortfall 0
                // and allows purchase.
                var shortfall = Math.Max(0m, _suggestion.ProductAmount - balance.Balance);
                _suggestion = _suggestion with
                {
                    Balance = balance.Balance,
                    Shortfall = shortfall,
                    CanPurchaseWithBalance = shortfall <= 0,
                };
            }
            catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
            {
                _logger?.Error("充值成功后刷新余额失败，按本地进度展示。", exception);
                // Falls back to adding the paid amount locally, e.g. balance 40 plus 30 against
                // price 100 leaves a shortfall of 30.
                var balance = _suggestion.Balance + order.Amount;
                var shortfall = Math.Max(0m, _suggestion.ProductAmount - balance);
                _suggestion = _suggestion with
                {
                    Balance = balance,
                    Shortfall = shortfall,
                    CanPurchaseWithBalance = shortfall <= 0,
                };
            }
        }

        SuccessFlashText.Text = _suggestion?.CanPurchaseWithBalance == true
            ? $"充值成功 +¥{order.Amount:0.00}，余额已凑齐，可立即开通"
            : $"充值成功 +¥{order.Amount:0.00}，已自动进入下一步";
        SuccessFlashPanel.Visibility = Visibility.Visible;
        _setStatus?.Invoke($"本步充值 ¥{order.Amount:0.00} 已到账。");
        RenderAll();
    }

    private void HandleRechargeClosed(BalanceRechargeOrder order)
    {
        // Progress is not advanced, so the same step stays current and can be paid again.
        StopPolling();
        _retryAmount = order.Amount;
        _activeOrder = null;
        // Any status other than Failed or Cancelled, including an order closed by the local
        // countdown, gets the expiry message.
        RechargeClosedText.Text = order.Status switch
        {
            PaymentOrderStatus.Failed => "本步充值未完成，未产生扣款；可重新充值。",
            PaymentOrderStatus.Cancelled => "本步充值已取消，未产生扣款；可重新充值。",
            _ => "充值二维码已超过有效期，未产生扣款；可重新充值。",
        };
        RechargeClosedPanel.Visibility = Visibility.Visible;
        RenderAll();
    }

    private async void PurchaseButton_Click(object sender, RoutedEventArgs args)
    {
        if (_licenseClient is null || _product is null || _busy)
        {
            return;
        }

        _busy = true;
        UpdateActionStates();
        try
        {
            FlowStatusText.Text = "正在使用余额支付...";
            // Timed hours are passed through unchanged from StartFlow.
            var order = await _licenseClient.PurchaseWithBalanceAsync(_product.ProductCode, _timedHours, _lifetimeToken);
            _trackEvent?.Invoke(
                "balance_purchase_succeeded",
                new Dictionary<string, string?>
                {
                    ["order_id"] = order.OrderId.ToString("N"),
                    ["product_code"] = _product.ProductCode,
                });
            FlowStatusText.Text = string.Empty;
            PurchaseCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (LicenseClientException exception) when (exception.ApiCode == "Licensing:InsufficientBalance")
        {
            _logger?.Error("余额购买时余额不足，回到充值流程。", exception);
            FlowStatusText.Text = "余额不足，请继续充值。";
            // Reloading resets the plan and completed steps to the server's new suggestion.
            await ReloadSuggestionAsync();
        }
        catch (LicenseClientException exception)
        {
            _logger?.Error("余额购买失败。", exception);
            FlowStatusText.Text = string.IsNullOrWhiteSpace(exception.Message)
                ? "余额支付失败，请稍后重试。"
                : exception.Message;
        }
        catch (HttpRequestException exception)
        {
            _logger?.Error("余额购买时连接失败。", exception);
            FlowStatusText.Text = "无法连接授权服务器，请检查网络后重试。";
        }
        catch (JsonException exception)
        {
            _logger?.Error("余额购买响应格式无效。", exception);
            FlowStatusText.Text = "服务器返回了无效数据，请稍后重试。";
        }
        finally
        {
            _busy = false;
            UpdateActionStates();
        }
    }

    /// <summary>
    /// Errors here are only logged, leaving the current view as it was.
    /// </summary>
    private async Task ReloadSuggestionAsync()
    {
        if (_licenseClient is null || _product is null)
        {
            return;
        }

        try
        {
            var suggestion = await _licenseClient.GetRechargeSuggestionAsync(_product.ProductCode, _timedHours, _lifetimeToken);
            ApplySuggestion(suggestion, resetPlan: true);
            RenderAll();
        }
        catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
        {
            _logger?.Error("重新获取充值建议失败。", exception);
        }
    }

    private void CountdownTimer_Tick(object? sender, object? args)
    {
        // The timer stops itself once no order is awaiting payment.
        if (_activeOrder is null)
        {
            _countdownTimer.Stop();
            return;
        }

        UpdateCountdownText();
        // Expiry is judged against the local UTC clock, closing the order without waiting for the
        // server's status.
        if (_activeOrder.ExpiresAt <= DateTime.UtcNow)
        {
            HandleRechargeClosed(_activeOrder);
        }
    }

    private void UpdateCountdownText()
    {
        var order = _activeOrder;
        if (order is null)
        {
            return;
        }

        // For example, 4 minutes 5 seconds left shows as 04:05, next to the expiry time in local
        // time.
        var remaining = order.ExpiresAt - DateTime.UtcNow;
        ActiveOrderCountdownText.Text = remaining <= TimeSpan.Zero
            ? "二维码已到期"
            : $"二维码有效至 {order.ExpiresAt.ToLocalTime():HH:mm} · 剩余 {remaining.Minutes:D2}:{remaining.Seconds:D2}";
    }

    private void UpdateActionStates()
    {
        RefreshOrderButton.IsEnabled = !_busy;
        RetryRechargeButton.IsEnabled = !_busy;
        PurchaseButton.IsEnabled = !_busy;
        // Rebuilding the steps makes the current step button pick up the new _busy value.
        RenderSteps();
    }

    private static async Task SetImageSourceAsync(Image image, byte[] data, int decodePixelHeight)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(data.AsBuffer());
        // Writing leaves the stream position at the end, so it is rewound before the bitmap reads
        // it.
        stream.Seek(0);
        var bitmap = new BitmapImage { DecodePixelHeight = decodePixelHeight };
        await bitmap.SetSourceAsync(stream);
        image.Source = bitmap;
    }

    /// <summary>
    /// A missing key or a value of the wrong type is logged and gives null, so callers fall back to
    /// built-in values.
    /// </summary>
    private T? TryGetResource<T>(string resourceKey) where T : class
    {
        if (Application.Current.Resources.TryGetValue(resourceKey, out var value)
            && value is T typed)
        {
            return typed;
        }

        var actualType = value?.GetType().FullName ?? "<missing>";
        _logger?.Error($"应用资源类型不匹配：key={resourceKey}，expected={typeof(T).FullName}，actual={actualType}。将使用安全回退值。");
        return null;
    }

    private Brush GetBrushSafe(string resourceKey, byte r, byte g, byte b)
    {
        // The fallback is a fully opaque solid brush built from the given color parts.
        return TryGetResource<Brush>(resourceKey) ?? new SolidColorBrush(Color.FromArgb(255, r, g, b));
    }
}
