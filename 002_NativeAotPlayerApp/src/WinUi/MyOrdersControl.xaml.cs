/*
 * Shows the signed-in user's payment orders as a paged, status-filterable list of cards, fetched
 * 20 at a time through the license client. Initialize must run first, because every load returns
 * at once while the license client is unset. Each page load passes through a one-slot semaphore
 * and then writes into the shared _orders list. RenderOrders then rebuilds every card from that
 * list. Pending orders with a known expiry get a countdown that a one-second timer updates, and
 * the list reloads once any countdown reaches zero. A per-order status check patches a single
 * entry and re-renders, while theme brushes and styles resolve with hard-coded colour fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Logging;
using Windows.ApplicationModel.DataTransfer;

namespace NativeAotPlayer.App.WinUi;

public sealed partial class MyOrdersControl : UserControl
{
    /// <summary>
    /// Sent as the page size on every list request; page numbers start at 1, which is what
    /// RefreshCoreAsync always asks for.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Freshness window used by RefreshAsync and PreloadAsync; for example, after a load at
    /// 12:00:00 a call at 12:00:20 does nothing, while one at 12:00:31 reloads silently.
    /// </summary>
    private static readonly TimeSpan s_cacheLifetime = TimeSpan.FromSeconds(30);
    /// <summary>
    /// One-slot gate held for the whole of LoadPageAsync; the per-order status check in
    /// RefreshOrderStatusAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Runs only while RenderOrders has registered at least one countdown; re-rendering, Reset,
    /// unloading and an expired countdown all stop it.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer;
    /// <summary>
    /// All loaded pages concatenated in server order; the only data RenderOrders draws cards from.
    /// </summary>
    private readonly List<PaymentOrderSummary> _orders = [];
    /// <summary>
    /// Orders whose status request is in flight; it rejects repeat clicks and keeps rebuilt refresh
    /// buttons disabled while the request runs.
    /// </summary>
    private readonly HashSet<Guid> _refreshingOrderIds = [];
    /// <summary>
    /// Rebuilt on every render, pairing each pending card's countdown TextBlock with that order's
    /// expiry.
    /// </summary>
    private readonly List<CountdownRegistration> _countdowns = [];
    private LicenseClient? _licenseClient;
    private AppLogger? _logger;
    private Action<string>? _setStatus;
    private Action<string?>? _navigateToPurchase;
    private Func<CancellationToken, Task>? _refreshLicense;
    /// <summary>
    /// Passed to every service call and to the semaphore wait; its cancellation ends loads without
    /// showing an error.
    /// </summary>
    private CancellationToken _lifetimeToken;
    /// <summary>
    /// Null means all statuses; also sent to the server as the list filter.
    /// </summary>
    private PaymentOrderStatus? _filter;
    /// <summary>
    /// Set only when the status was chosen from the flyout; it decides the More button's highlight
    /// and caption.
    /// </summary>
    private string? _filterMoreLabel;
    /// <summary>
    /// Page number reported by the server for the last successful load, so "load more" continues
    /// from it.
    /// </summary>
    private int _page;
    private bool _hasNextPage;
    /// <summary>
    /// Becomes true after the first successful load; until then a failed refresh hides the content
    /// panel instead of keeping stale cards.
    /// </summary>
    private bool _loaded;
    private DateTimeOffset _lastLoadedAt;

    /// <summary>
    /// The timer is created stopped; only RenderOrders starts it, so a control reloaded into view
    /// keeps frozen countdowns until the next render.
    /// </summary>
    public MyOrdersControl()
    {
        InitializeComponent();
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += CountdownTimer_Tick;
        Unloaded += MyOrdersControl_Unloaded;
    }

    /// <summary>
    /// Stores the collaborators and the lifetime token; the load methods depend on these being set
    /// before they are called.
    /// </summary>
    internal void Initialize(
        LicenseClient licenseClient,
        AppLogger logger,
        Action<string> setStatus,
        Action<string?> navigateToPurchase,
        Func<CancellationToken, Task> refreshLicense,
        CancellationToken lifetimeToken)
    {
        _licenseClient = licenseClient;
        _logger = logger;
        _setStatus = setStatus;
        _navigateToPurchase = navigateToPurchase;
        _refreshLicense = refreshLicense;
        _lifetimeToken = lifetimeToken;
    }

    /// <summary>
    /// The first call shows the loading panel, and later calls reload silently only once the cached
    /// list is at least 30 seconds old.
    /// </summary>
    internal Task RefreshAsync()
    {
        if (!_loaded)
        {
            return RefreshCoreAsync(showLoading: true);
        }

        return DateTimeOffset.UtcNow - _lastLoadedAt >= s_cacheLifetime
            ? RefreshCoreAsync(showLoading: false)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Uses the same staleness rule as RefreshAsync but never shows the loading panel, even when
    /// nothing has been loaded yet.
    /// </summary>
    internal Task PreloadAsync()
    {
        return _loaded && DateTimeOffset.UtcNow - _lastLoadedAt < s_cacheLifetime
            ? Task.CompletedTask
            : RefreshCoreAsync(showLoading: false);
    }

    /// <summary>
    /// Cards are built in code with brushes resolved at build time, so they do not follow a theme
    /// switch by themselves; re-rendering resolves them again against the current ActualTheme.
    /// </summary>
    internal void RefreshTheme()
    {
        if (_loaded)
        {
            RenderOrders();
        }
    }

    /// <summary>
    /// Returns the control to its pre-load state: empty list, All filter highlighted, loading panel
    /// visible, and the cache marked stale so the next RefreshAsync shows loading again.
    /// </summary>
    internal void Reset()
    {
        _orders.Clear();
        _refreshingOrderIds.Clear();
        _countdowns.Clear();
        _countdownTimer.Stop();
        _filter = null;
        _filterMoreLabel = null;
        _page = 0;
        _hasNextPage = false;
        _loaded = false;
        _lastLoadedAt = default;
        OrdersListPanel.Children.Clear();
        ApplyFilterVisuals();
        ContentPanel.Visibility = Visibility.Collapsed;
        EmptyStatePanel.Visibility = Visibility.Collapsed;
        LoadMoreFooter.Visibility = Visibility.Collapsed;
        ErrorInfoBar.IsOpen = false;
        SuccessInfoBar.IsOpen = false;
        LoadingPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Stops the ticks while detached; the countdown texts keep their last value until a render
    /// restarts the timer.
    /// </summary>
    private void MyOrdersControl_Unloaded(object sender, RoutedEventArgs args)
    {
        _countdownTimer.Stop();
    }

    /// <summary>
    /// The loading panel appears only if nothing has loaded yet; otherwise the existing cards stay
    /// while the list reloads.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs args)
    {
        await RefreshCoreAsync(showLoading: !_loaded);
    }

    /// <summary>
    /// The button's Tag must be "All" or a PaymentOrderStatus member name, which Enum.Parse matches
    /// case-sensitively; "All" maps to the null filter.
    /// </summary>
    private async void FilterButton_Click(object sender, RoutedEventArgs args)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }

        PaymentOrderStatus? status = tag.Equals("All", StringComparison.Ordinal)
            ? null
            : Enum.Parse<PaymentOrderStatus>(tag);
        await ApplyFilterAsync(status, moreLabel: null);
    }

    /// <summary>
    /// The flyout item's Tag is a status name, and its label becomes moreLabel so the More button
    /// shows which status is active.
    /// </summary>
    private async void StatusFlyoutItem_Click(object sender, RoutedEventArgs args)
    {
        if (sender is not MenuFlyoutItem { Tag: string tag })
        {
            return;
        }

        var status = Enum.Parse<PaymentOrderStatus>(tag);
        await ApplyFilterAsync(status, GetStatusLabel(status));
    }

    /// <summary>
    /// Re-selecting the current filter only reloads page 1 silently. A different filter updates the
    /// button visuals first and then reloads with the loading panel, because pages from the old
    /// filter cannot be appended to.
    /// </summary>
    private async Task ApplyFilterAsync(PaymentOrderStatus? status, string? moreLabel)
    {
        if (_filter == status && _filterMoreLabel == moreLabel)
        {
            await RefreshCoreAsync(showLoading: false);
            return;
        }

        _filter = status;
        _filterMoreLabel = moreLabel;
        ApplyFilterVisuals();
        await RefreshCoreAsync(showLoading: true);
    }

    /// <summary>
    /// Swaps each filter button between the primary and secondary styles; if either style cannot be
    /// resolved, every button keeps its current style.
    /// </summary>
    private void ApplyFilterVisuals()
    {
        var primaryStyle = TryGetResource<Style>("YuLivePrimaryButtonStyle");
        var secondaryStyle = TryGetResource<Style>("YuLiveSecondaryButtonStyle");
        if (primaryStyle is null || secondaryStyle is null)
        {
            return;
        }

        // All is highlighted only when neither a status nor a flyout label is set.
        FilterAllButton.Style = _filter is null && _filterMoreLabel is null ? primaryStyle : secondaryStyle;
        FilterPendingButton.Style = _filter == PaymentOrderStatus.Pending ? primaryStyle : secondaryStyle;
        FilterPaidButton.Style = _filter == PaymentOrderStatus.Paid ? primaryStyle : secondaryStyle;
        FilterMoreButton.Style = _filterMoreLabel is null ? secondaryStyle : primaryStyle;
        // With a flyout choice active, the More button caption becomes that status label followed
        // by a caret.
        FilterMoreButton.Content = _filterMoreLabel is null ? "更多状态" : $"{_filterMoreLabel} ▾";
    }

    /// <summary>
    /// Asks for the page after the last one the server reported and appends it to the loaded
    /// orders.
    /// </summary>
    private async void LoadMoreButton_Click(object sender, RoutedEventArgs args)
    {
        await LoadPageAsync(_page + 1, append: true, showLoading: false);
    }

    private void GoPurchaseButton_Click(object sender, RoutedEventArgs args)
    {
        _navigateToPurchase?.Invoke(null);
    }

    /// <summary>
    /// Always restarts at page 1 and replaces the list, which drops any pages appended earlier.
    /// </summary>
    private async Task RefreshCoreAsync(bool showLoading)
    {
        await LoadPageAsync(1, append: false, showLoading);
    }

    /// <summary>
    /// Only this method writes _orders, _page and _loaded from the server, and it runs under
    /// _operationLock so a refresh and a "load more" finish one after another.
    /// </summary>
    private async Task LoadPageAsync(int page, bool append, bool showLoading)
    {
        if (_licenseClient is null)
        {
            return;
        }

        // Serializes every page load, so a refresh and a "load more" never interleave their writes
        // to _orders and _page. If the lifetime token cancels while waiting, nothing is rendered.
        try
        {
            await _operationLock.WaitAsync(_lifetimeToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // Disables refresh, and for appends also hides a previous load-more error, before the
            // request starts.
            SetBusy(true, showLoading, append);
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the XAML element
            // updates and list writes below need.
            var result = await _licenseClient.GetPaymentOrdersAsync(
                page,
                PageSize,
                _filter,
                _lifetimeToken).ConfigureAwait(true);
            var items = result.Items;

            // An append keeps the earlier pages, while a full load replaces them so no orders from
            // an old filter or page remain.
            if (append)
            {
                _orders.AddRange(items);
            }
            else
            {
                _orders.Clear();
                _orders.AddRange(items);
            }

            // The server's page number and next-page flag drive the footer visibility and the next
            // "load more" request.
            _page = result.Page;
            _hasNextPage = result.HasNextPage;
            _loaded = true;
            _lastLoadedAt = DateTimeOffset.UtcNow;
            RenderOrders();
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation by the lifetime token is caught silently above; any other failure lands
            // here. A failed append swaps the load-more button for its error panel and keeps the
            // loaded cards. A failed first load hides the content panel, and a failed later
            // refresh keeps the stale list.
            _logger?.Error("加载我的订单时发生异常。", exception);
            if (append)
            {
                LoadMoreButton.Visibility = Visibility.Collapsed;
                LoadMoreErrorPanel.Visibility = Visibility.Visible;
            }
            else if (!_loaded)
            {
                ContentPanel.Visibility = Visibility.Collapsed;
            }

            ErrorInfoBar.Message = GetFriendlyError(exception);
            ErrorInfoBar.IsOpen = true;
        }
        finally
        {
            // Runs on success, error and cancellation, so the buttons are re-enabled and the
            // semaphore slot is always given back.
            SetBusy(false, showLoading, append);
            _operationLock.Release();
        }
    }

    /// <summary>
    /// While busy, refresh is disabled, the loading panel appears only when requested, and appends
    /// also disable load-more. When done, the loading panel is hidden and load-more is enabled no
    /// matter which case started it.
    /// </summary>
    private void SetBusy(bool busy, bool showLoading, bool append)
    {
        RefreshButton.IsEnabled = !busy;
        if (busy)
        {
            if (showLoading)
            {
                LoadingPanel.Visibility = Visibility.Visible;
            }

            if (append)
            {
                LoadMoreButton.IsEnabled = false;
                LoadMoreErrorPanel.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            LoadMoreButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Throws away every card and countdown and rebuilds them from _orders. The timer is stopped
    /// first because the old countdown TextBlocks are discarded.
    /// </summary>
    private void RenderOrders()
    {
        OrdersListPanel.Children.Clear();
        _countdowns.Clear();
        _countdownTimer.Stop();
        ContentPanel.Visibility = Visibility.Visible;
        EmptyStatePanel.Visibility = _orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The footer appears only when at least one order is shown and the server reported another
        // page.
        LoadMoreFooter.Visibility = _orders.Count > 0 && _hasNextPage ? Visibility.Visible : Visibility.Collapsed;
        // Clears any error state left by a failed append, so a fresh render always offers the
        // load-more button again.
        LoadMoreButton.Visibility = Visibility.Visible;
        LoadMoreErrorPanel.Visibility = Visibility.Collapsed;

        foreach (var order in _orders)
        {
            OrdersListPanel.Children.Add(CreateOrderCard(order));
        }

        // Fills the countdown texts at once, so they are not blank for the first second, then
        // starts ticking only if some pending order has an expiry.
        if (_countdowns.Count > 0)
        {
            UpdateCountdowns();
            _countdownTimer.Start();
        }
    }

    /// <summary>
    /// Builds one card: title and status badge, product detail and amount, time meta, the
    /// order-number row, and then one section chosen by status.
    /// </summary>
    private Border CreateOrderCard(PaymentOrderSummary order)
    {
        var captionStyle = TryGetResource<Style>("YuLiveCaptionTextStyle");
        var bodyStyle = TryGetResource<Style>("YuLiveBodyTextStyle");
        var content = new StackPanel { Spacing = 8 };

        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock
        {
            Text = order.Title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = GetBrushSafe("YuLiveTextPrimaryBrush", 26, 26, 26),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(title);
        var badge = CreateStatusBadge(order.Status);
        Grid.SetColumn(badge, 1);
        header.Children.Add(badge);
        content.Children.Add(header);

        var detail = new Grid { ColumnSpacing = 10 };
        detail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        detail.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var detailText = new TextBlock
        {
            Text = FormatProductDetail(order),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (captionStyle is not null)
        {
            detailText.Style = captionStyle;
        }

        detail.Children.Add(detailText);
        // The amount uses two decimal places under the current culture, so a TotalFee of 9.9 shows
        // as ¥9.90.
        var amount = new TextBlock
        {
            Text = $"¥{order.TotalFee:0.00}",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = GetBrushSafe("YuLiveAccentBrush", 96, 96, 110),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amount, 1);
        detail.Children.Add(amount);
        content.Children.Add(detail);

        var meta = new TextBlock { Text = FormatOrderMeta(order), TextWrapping = TextWrapping.Wrap };
        if (captionStyle is not null)
        {
            meta.Style = captionStyle;
        }

        content.Children.Add(meta);
        content.Children.Add(CreateOrderIdRow(order, captionStyle));

        // Pending and Paid get their own sections; every other status, including values not named
        // here, gets the repurchase section.
        switch (order.Status)
        {
            case PaymentOrderStatus.Pending:
                AddPendingSection(content, order, captionStyle, bodyStyle);
                break;
            case PaymentOrderStatus.Paid:
                AddPaidSection(content, order, captionStyle);
                break;
            default:
                AddRepurchaseSection(content, order, captionStyle);
                break;
        }

        return new Border
        {
            Background = GetBrushSafe("YuLiveSurfaceBrush", 255, 255, 255),
            BorderBrush = GetBrushSafe("YuLiveBorderBrush", 212, 212, 212),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Child = content
        };
    }

    /// <summary>
    /// When a themed foreground brush is missing, the fallback channel is used for R, G and B
    /// alike; for example Paid falls back to the grey rgb(16,16,16).
    /// </summary>
    private Border CreateStatusBadge(PaymentOrderStatus status)
    {
        var (backgroundKey, foregroundKey, fallbackChannel) = status switch
        {
            PaymentOrderStatus.Pending => ("YuLiveWarningSubtleBrush", "YuLiveWarningBrush", (byte)198),
            PaymentOrderStatus.Paid => ("YuLiveSuccessSubtleBrush", "YuLiveSuccessBrush", (byte)16),
            PaymentOrderStatus.Failed => ("YuLiveDangerSubtleBrush", "YuLiveDangerBrush", (byte)196),
            _ => ("YuLiveSurfaceSubtleBrush", "YuLiveTextSecondaryBrush", (byte)104)
        };

        var badge = new Border
        {
            Background = TryGetResource<Brush>(backgroundKey)
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 240, 240)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Child = new TextBlock
        {
            Text = GetStatusLabel(status),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryGetResource<Brush>(foregroundKey)
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, fallbackChannel, fallbackChannel, fallbackChannel))
        };

        return badge;
    }

    /// <summary>
    /// Shows only the last 8 characters of the trade order id. A 20-character id appears as "…"
    /// plus its final 8, an id of 8 or fewer characters appears whole, and a null id appears as an
    /// empty suffix.
    /// </summary>
    private UIElement CreateOrderIdRow(PaymentOrderSummary order, Style? captionStyle)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        string tradeOrderId = order.TradeOrderId ?? string.Empty;
        var suffix = tradeOrderId.Length > 8 ? tradeOrderId[^8..] : tradeOrderId;
        var text = new TextBlock
        {
            Text = "订单号 …" + suffix,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        if (captionStyle is not null)
        {
            text.Style = captionStyle;
        }

        row.Children.Add(text);

        var copyButton = new Button
        {
            Content = "复制",
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 28,
            Padding = new Thickness(10, 2, 10, 2)
        };
        if (TryGetResource<Style>("YuLiveQuietButtonStyle") is { } quietStyle)
        {
            copyButton.Style = quietStyle;
        }

        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(copyButton, "复制完整订单号");
        // The handler captures the full id rather than the displayed suffix, so the copy button
        // copies the complete order number.
        copyButton.Click += (_, _) => CopyTradeOrderId(tradeOrderId);
        Grid.SetColumn(copyButton, 1);
        row.Children.Add(copyButton);

        return row;
    }

    /// <summary>
    /// Adds the expiry notice and a manual status-check button for a pending order. The button
    /// starts disabled if a check for this order is already running, because RenderOrders can
    /// rebuild the card while that request is in flight.
    /// </summary>
    private void AddPendingSection(StackPanel panel, PaymentOrderSummary order, Style? captionStyle, Style? bodyStyle)
    {
        var notice = new Border
        {
            Background = TryGetResource<Brush>("YuLiveWarningSubtleBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 253, 243, 229)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12)
        };
        var noticeContent = new StackPanel { Spacing = 4 };
        var countdown = new TextBlock
        {
            Foreground = TryGetResource<Brush>("YuLiveWarningBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 198, 89, 17)),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        if (bodyStyle is not null)
        {
            countdown.Style = bodyStyle;
        }

        var hint = new TextBlock
        {
            Text = "支付成功后权益立即生效；订单过期后需重新下单，价格以新订单为准。",
            TextWrapping = TextWrapping.Wrap
        };
        if (captionStyle is not null)
        {
            hint.Style = captionStyle;
        }

        noticeContent.Children.Add(countdown);
        noticeContent.Children.Add(hint);
        notice.Child = noticeContent;
        panel.Children.Add(notice);

        if (order.ExpiresAt is { } expiresAt)
        {
            // The countdown text is filled later by UpdateCountdowns, which RenderOrders calls
            // after every card is built.
            _countdowns.Add(new CountdownRegistration(countdown, order.OrderId, expiresAt));
        }
        else
        {
            countdown.Text = "等待支付：请尽快完成支付。";
        }

        var refreshButton = new Button
        {
            Content = "我已支付，刷新状态",
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = !_refreshingOrderIds.Contains(order.OrderId)
        };
        if (TryGetResource<Style>("YuLivePrimaryButtonStyle") is { } primaryStyle)
        {
            refreshButton.Style = primaryStyle;
        }

        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
            refreshButton,
            $"刷新订单 {order.Title} 的支付状态");
        // The handler passes its own button so the status check can disable it while the request
        // runs.
        refreshButton.Click += async (_, _) => await RefreshOrderStatusAsync(order.OrderId, refreshButton);
        panel.Children.Add(refreshButton);
    }

    /// <summary>
    /// The payment time, when present, is shown converted to Beijing time as yyyy-MM-dd HH:mm.
    /// </summary>
    private void AddPaidSection(StackPanel panel, PaymentOrderSummary order, Style? captionStyle)
    {
        var notice = new Border
        {
            Background = TryGetResource<Brush>("YuLiveSuccessSubtleBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 245, 233)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12)
        };
        var text = new TextBlock
        {
            Text = order.PaidAt is { } paidAt
                ? $"权益已生效 · 支付时间 {BeijingTime.ToBeijing(paidAt):yyyy-MM-dd HH:mm}"
                : "权益已生效，可在会员与权益页查看授权详情。",
            Foreground = TryGetResource<Brush>("YuLiveSuccessBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 16, 124, 16)),
            TextWrapping = TextWrapping.Wrap
        };
        if (captionStyle is not null)
        {
            text.Style = captionStyle;
        }

        notice.Child = text;
        panel.Children.Add(notice);
    }

    /// <summary>
    /// Used for every closed or unrecognised status, and it offers a purchase pre-selected with the
    /// order's product code.
    /// </summary>
    private void AddRepurchaseSection(StackPanel panel, PaymentOrderSummary order, Style? captionStyle)
    {
        var hint = new TextBlock
        {
            Text = GetClosedStatusDescription(order.Status),
            TextWrapping = TextWrapping.Wrap
        };
        if (captionStyle is not null)
        {
            hint.Style = captionStyle;
        }

        panel.Children.Add(hint);

        var repurchaseButton = new Button
        {
            Content = "重新购买",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (TryGetResource<Style>("YuLivePrimaryButtonStyle") is { } primaryStyle)
        {
            repurchaseButton.Style = primaryStyle;
        }

        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(repurchaseButton, $"重新购买 {order.Title}");
        repurchaseButton.Click += (_, _) => _navigateToPurchase?.Invoke(order.ProductCode);
        panel.Children.Add(repurchaseButton);
    }

    /// <summary>
    /// HashSet.Add returns false for an order already being checked, which makes repeat clicks
    /// no-ops. This check does not take _operationLock, so it can run alongside a page load.
    /// </summary>
    private async Task RefreshOrderStatusAsync(Guid orderId, Button refreshButton)
    {
        if (_licenseClient is null || !_refreshingOrderIds.Add(orderId))
        {
            return;
        }

        try
        {
            refreshButton.IsEnabled = false;
            var order = await _licenseClient.GetPaymentOrderAsync(orderId, _lifetimeToken);
            int index = _orders.FindIndex(candidate => candidate.OrderId == orderId);
            if (index >= 0)
            {
                // Only status, expiry and payment time are copied onto the existing summary
                // through a with-expression; title, price and product fields keep their listed
                // values. If the order is no longer in _orders, nothing is replaced but the list
                // still re-renders.
                _orders[index] = _orders[index] with { Status = order.Status, ExpiresAt = order.ExpiresAt, PaidAt = order.PaidAt };
            }

            // Re-renders before any license refresh so the card reflects the new status; the
            // rebuilt button stays disabled because the id is still in _refreshingOrderIds.
            RenderOrders();
            if (order.Status == PaymentOrderStatus.Paid)
            {
                _setStatus?.Invoke("订单已支付，权益已生效。");
                if (_refreshLicense is not null)
                {
                    // The license is refreshed only after the order reports Paid, and this call is
                    // awaited inside the same error handling.
                    await _refreshLicense(_lifetimeToken);
                }
            }
            else
            {
                _setStatus?.Invoke($"订单状态：{GetStatusLabel(order.Status)}。");
            }
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (LicenseClientException exception) when (exception.ApiCode == "PaymentOrder:NotFound")
        {
            // The server no longer knows this order, so page 1 is reloaded silently to drop it
            // from the list.
            await RefreshCoreAsync(showLoading: false);
            _setStatus?.Invoke("该订单已不存在，已刷新订单列表。");
        }
        catch (Exception exception)
        {
            _logger?.Error("刷新订单状态时发生异常。", exception);
            _setStatus?.Invoke(GetFriendlyError(exception));
        }
        finally
        {
            // Removing the id lets later renders and clicks allow a status check for this order
            // again.
            _refreshingOrderIds.Remove(orderId);
            refreshButton.IsEnabled = true;
        }
    }

    private void CountdownTimer_Tick(object? sender, object args)
    {
        UpdateCountdowns();
    }

    /// <summary>
    /// Writes the remaining time into every registered countdown. For 1 h 5 min 30 s left it shows
    /// "1 小时 05 分", and for 4 min 7 s it shows "04:07". ExpiresAt is compared with DateTime.UtcNow,
    /// and DateTime subtraction ignores Kind, so the expiry is read as UTC.
    /// </summary>
    private void UpdateCountdowns()
    {
        DateTime now = DateTime.UtcNow;
        bool expired = false;
        foreach (var (text, _, expiresAt) in _countdowns)
        {
            TimeSpan remaining = expiresAt - now;
            if (remaining <= TimeSpan.Zero)
            {
                text.Text = "订单已到期，正在刷新列表...";
                expired = true;
            }
            else
            {
                text.Text = remaining.TotalHours >= 1
                    ? $"等待支付 · 剩余 {(int)remaining.TotalHours} 小时 {remaining.Minutes:D2} 分"
                    : $"等待支付 · 剩余 {remaining.Minutes:D2}:{remaining.Seconds:D2}";
            }
        }

        // Stopping the timer before the unawaited reload prevents a new reload on every tick; the
        // reload re-renders and restarts the timer if other pending orders still have time left.
        if (expired)
        {
            _countdownTimer.Stop();
            _ = RefreshCoreAsync(showLoading: false);
        }
    }

    /// <summary>
    /// A blank id copies nothing. Flush keeps the text on the clipboard after the app exits, and
    /// clipboard failures arrive as COMException and are reported through the status bar.
    /// </summary>
    private void CopyTradeOrderId(string tradeOrderId)
    {
        if (string.IsNullOrWhiteSpace(tradeOrderId))
        {
            return;
        }

        try
        {
            var package = new DataPackage();
            package.SetText(tradeOrderId);
            Clipboard.SetContent(package);
            Clipboard.Flush();
            _setStatus?.Invoke("完整订单号已复制。");
        }
        catch (COMException exception)
        {
            _logger?.Error("复制订单号失败。", exception);
            _setStatus?.Invoke("复制失败，请重试或手动记录。");
        }
    }

    /// <summary>
    /// Maps each status to the label used on badges, in the More button caption and in status
    /// messages; unrecognised values get a generic unknown label.
    /// </summary>
    private static string GetStatusLabel(PaymentOrderStatus status)
    {
        return status switch
        {
            PaymentOrderStatus.Pending => "等待支付",
            PaymentOrderStatus.Paid => "支付成功",
            PaymentOrderStatus.Failed => "支付失败",
            PaymentOrderStatus.Cancelled => "已取消",
            PaymentOrderStatus.Expired => "已过期",
            _ => "状态未知"
        };
    }

    /// <summary>
    /// Text shown above the repurchase button; statuses without their own text, including Pending
    /// and Paid, get the generic closed wording.
    /// </summary>
    private static string GetClosedStatusDescription(PaymentOrderStatus status)
    {
        return status switch
        {
            PaymentOrderStatus.Failed => "本次支付未完成，未产生扣款；可重新下单继续购买。",
            PaymentOrderStatus.Cancelled => "订单已取消，未产生扣款；需要时可重新下单。",
            PaymentOrderStatus.Expired => "订单已超过支付有效期；重新下单即可按当前价格购买。",
            _ => "订单已关闭；需要时可重新下单。"
        };
    }

    /// <summary>
    /// Permanent licences are checked first, then timed products, and everything else is treated as
    /// a duration licence. For example, DurationValue 3 with Months gives "3 个月", while a null
    /// value prints a flexible label instead of a number.
    /// </summary>
    private static string FormatProductDetail(PaymentOrderSummary order)
    {
        if (order.IsPermanent)
        {
            return "永久授权 · 一次购买，长期使用";
        }

        if (order.ProductType == PaymentProductType.Timed)
        {
            return order.TimedHours is { } hours
                ? $"剩余时长 · {hours} 小时"
                : "剩余时长";
        }

        string durationValue = order.DurationValue?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "灵活";
        // Casting to the nullable enum lets a null DurationUnit fall through to the default unit
        // text.
        string unit = (PaymentDurationUnit?)order.DurationUnit switch
        {
            PaymentDurationUnit.Minutes => "分钟",
            PaymentDurationUnit.Hours => "小时",
            PaymentDurationUnit.Days => "天",
            PaymentDurationUnit.Months => "个月",
            PaymentDurationUnit.Years => "年",
            _ => "有效期"
        };
        return $"有效期授权 · {durationValue} {unit}";
    }

    /// <summary>
    /// Always shows the creation time; the payment time is appended only when the status is Paid
    /// and PaidAt has a value.
    /// </summary>
    private static string FormatOrderMeta(PaymentOrderSummary order)
    {
        string created = $"下单时间 {BeijingTime.ToBeijing(order.CreatedAt):yyyy-MM-dd HH:mm}";
        if (order.Status == PaymentOrderStatus.Paid && order.PaidAt is { } paidAt)
        {
            return $"{created} · 支付时间 {BeijingTime.ToBeijing(paidAt):yyyy-MM-dd HH:mm}";
        }

        return created;
    }

    /// <summary>
    /// Known API codes get fixed wording, other client errors show their own message when it is not
    /// blank, HTTP failures are reported as connectivity problems, and any other exception is
    /// reported as unreadable server data.
    /// </summary>
    private static string GetFriendlyError(Exception exception)
    {
        if (exception is LicenseClientException clientException)
        {
            return clientException.ApiCode switch
            {
                "Licensing:Unauthorized" or "Login:Required" => "登录状态已过期，请重新登录后再查看订单。",
                "Licensing:AccountDisabled" => "当前账号不可用，请联系支持。",
                _ when !string.IsNullOrWhiteSpace(clientException.Message) => clientException.Message,
                _ => "服务暂时不可用，请稍后重试。"
            };
        }

        return exception is HttpRequestException
            ? "无法连接服务，请检查网络连接后重试。"
            : "服务器返回的数据无法识别，请稍后刷新。";
    }

    /// <summary>
    /// Tries the dictionary for the current ActualTheme first, where anything other than Dark
    /// counts as Light, and then the top-level application resource. A missing key or a wrong type
    /// is logged and returns null, and callers then use their own fallbacks.
    /// </summary>
    private T? TryGetResource<T>(string resourceKey) where T : class
    {
        ResourceDictionary resources = Application.Current.Resources;
        string themeKey = ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        if (TryGetThemedResource<T>(resources, themeKey, resourceKey, out T? themedValue))
        {
            return themedValue;
        }

        if (resources.TryGetValue(resourceKey, out object? value) && value is T typed)
        {
            return typed;
        }

        _logger?.Error(
            $"应用资源类型不匹配：key={resourceKey}，expected={typeof(T).FullName}，actual={value?.GetType().FullName ?? "<missing>"}。将使用安全回退值。",
            null);

        return null;
    }

    /// <summary>
    /// Searches the application's own theme dictionaries and then those of its directly merged
    /// dictionaries, one level deep; the first match of the right type wins.
    /// </summary>
    private static bool TryGetThemedResource<T>(ResourceDictionary resources, string themeKey, string resourceKey, out T? value)
        where T : class
    {
        if (resources.ThemeDictionaries.TryGetValue(themeKey, out object? theme)
            && theme is ResourceDictionary themeDictionary
            && themeDictionary.TryGetValue(resourceKey, out object? themedValue)
            && themedValue is T typed)
        {
            value = typed;
            return true;
        }

        foreach (ResourceDictionary merged in resources.MergedDictionaries)
        {
            if (merged.ThemeDictionaries.TryGetValue(themeKey, out object? mergedTheme)
                && mergedTheme is ResourceDictionary mergedThemeDictionary
                && mergedThemeDictionary.TryGetValue(resourceKey, out object? mergedValue)
                && mergedValue is T mergedTyped)
            {
                value = mergedTyped;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Returns the themed brush, or an opaque colour built from the given RGB values when the
    /// resource is missing or has the wrong type.
    /// </summary>
    private Brush GetBrushSafe(string resourceKey, byte r, byte g, byte b)
    {
        return TryGetResource<Brush>(resourceKey)
            ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
    }

    /// <summary>
    /// Links a pending card's countdown TextBlock to its order id and UTC expiry for the one-second
    /// updates.
    /// </summary>
    private sealed record CountdownRegistration(
        TextBlock Text,
        Guid OrderId,
        DateTime ExpiresAt);
}
