/*
 * Shows the account balance and a paged list of balance transactions, both fetched through a
 * LicenseClient. Initialize must run before any load, because LoadPageAsync returns without doing
 * anything while the client is null. RefreshAsync and the refresh button reload page 1 and replace
 * the list, while the load-more button asks for the next page and appends it. All loads share one
 * non-blocking lock, so a click during a running load is dropped rather than queued. Each
 * successful load rebuilds every card from the accumulated list, and brushes and styles come from
 * application resources, with fixed colours used when a key is missing or has the wrong type.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Logging;
using Windows.UI;

namespace NativeAotPlayer.App.WinUi;

public sealed partial class BalanceCenterControl : UserControl
{
    private const int PageSize = 20;
    /// <summary>
    /// RefreshAsync skips a reload when the last successful load is younger than this. For example,
    /// with a load at t=0s, a call at t=20s does nothing and a call at t=31s reloads silently.
    /// </summary>
    private static readonly TimeSpan s_cacheLifetime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Has a count of one and is taken with a zero timeout, so at most one load runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private readonly List<BalanceTransaction> _transactions = [];
    private LicenseClient? _licenseClient;
    private AppLogger? _logger;
    private CancellationToken _lifetimeToken;
    private Action<string>? _setStatus;

    /// <summary>
    /// Holds the page number the server returned, not the one requested, and load-more asks for
    /// this value plus one.
    /// </summary>
    private int _page;
    private bool _hasNextPage;
    private bool _loaded;
    /// <summary>
    /// The default value counts as "never loaded", so it always fails the cache-age check;
    /// InvalidateCache and Reset rely on this.
    /// </summary>
    private DateTimeOffset _lastLoadedAt;

    public BalanceCenterControl()
    {
        InitializeComponent();
    }

    internal void Initialize(
        LicenseClient licenseClient,
        AppLogger logger,
        Action<string> setStatus,
        CancellationToken lifetimeToken)
    {
        _licenseClient = licenseClient;
        _logger = logger;
        _setStatus = setStatus;
        _lifetimeToken = lifetimeToken;
    }

    internal Task RefreshAsync()
    {
        // Only the first load shows the loading panel; a later stale reload keeps the current
        // content visible while it runs.
        if (!_loaded) return RefreshCoreAsync(showLoading: true);
        if (DateTimeOffset.UtcNow - _lastLoadedAt < s_cacheLifetime) return Task.CompletedTask;
        return RefreshCoreAsync(showLoading: false);
    }

    /// <summary>
    /// Forces the next RefreshAsync to reload. Because _loaded stays true, that reload runs without
    /// the loading panel.
    /// </summary>
    internal void InvalidateCache() => _lastLoadedAt = default;

    /// <summary>
    /// Returns the control to its never-loaded state, so the next RefreshAsync does a full load
    /// with the loading panel. It does not touch the lock or any load already running.
    /// </summary>
    internal void Reset()
    {
        _transactions.Clear();
        _page = 0;
        _hasNextPage = false;
        _loaded = false;
        _lastLoadedAt = default;
        TransactionsListPanel.Children.Clear();
        BalanceAmountText.Text = "--";
        BalanceUpdatedText.Text = "尚未查询";
        ContentPanel.Visibility = Visibility.Collapsed;
        EmptyStatePanel.Visibility = Visibility.Collapsed;
        LoadMoreFooter.Visibility = Visibility.Collapsed;
        ErrorInfoBar.IsOpen = false;
        LoadingPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Event handlers are async void, and LoadPageAsync catches its own failures, so none escape
    /// here. The loading panel is shown only if nothing has loaded yet.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs args) =>
        await RefreshCoreAsync(showLoading: !_loaded);

    private async void LoadMoreButton_Click(object sender, RoutedEventArgs args) =>
        await LoadPageAsync(_page + 1, append: true, showLoading: false);

    /// <summary>
    /// A refresh always restarts at page 1 and discards the pages appended before.
    /// </summary>
    private async Task RefreshCoreAsync(bool showLoading) =>
        await LoadPageAsync(1, append: false, showLoading);

    private async Task LoadPageAsync(int page, bool append, bool showLoading)
    {
        if (_licenseClient is null) return;
        // When another load holds the lock this returns before the try, so Release in the finally
        // is never called for a lock this call did not take.
        if (!await _operationLock.WaitAsync(0)) return;

        try
        {
            // The lifetime may already have ended; stop before touching controls of a control that
            // is being torn down.
            if (_lifetimeToken.IsCancellationRequested) return;
            SetBusy(true, showLoading, append);

            // The two requests run one after the other, and nothing is applied until both succeed.
            // If either throws, the balance and the list keep their values from the previous load.
            ClientBalance balance = await _licenseClient.GetBalanceAsync(_lifetimeToken);
            BalanceTransactionListResult transactions = await _licenseClient.GetBalanceTransactionsAsync(
                page,
                PageSize,
                _lifetimeToken);

            // The requests may finish after teardown has begun, so the token is checked again
            // before any control is touched.
            if (_lifetimeToken.IsCancellationRequested) return;

            ApplyBalance(balance);
            _page = transactions.Page;
            _hasNextPage = transactions.HasNextPage;
            // A refresh replaces the list; load-more keeps the earlier pages and adds the new
            // items after them.
            if (!append) _transactions.Clear();
            _transactions.AddRange(transactions.Items);
            _loaded = true;
            _lastLoadedAt = DateTimeOffset.UtcNow;
            RenderTransactions();
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Only cancellation caused by the lifetime token is swallowed silently; any other
            // exception, including cancellation from another source, is logged and shown here.
            string message = GetFriendlyError(exception);
            _logger?.Error("持续富区域加载余额或余额明细失败。", exception);

            // A failed append keeps the list and shows the error inline in the footer. A failed
            // refresh opens the info bar and keeps earlier content visible if a load ever
            // succeeded.
            if (append)
            {
                LoadMoreErrorPanel.Visibility = Visibility.Visible;
                _setStatus?.Invoke("加载更多失败。");
            }
            else
            {
                ErrorInfoBar.Message = message;
                ErrorInfoBar.IsOpen = true;
                LoadingPanel.Visibility = Visibility.Collapsed;
                ContentPanel.Visibility = _loaded ? Visibility.Visible : Visibility.Collapsed;
                _setStatus?.Invoke("余额加载失败。");
            }
        }
        finally
        {
            // After teardown the controls are left alone, but the lock is released in every case.
            if (!_lifetimeToken.IsCancellationRequested) SetBusy(false, false, append);
            _operationLock.Release();
        }
    }

    private void ApplyBalance(ClientBalance balance)
    {
        // Always shows two decimals; for example, 12.5 becomes "¥12.50".
        BalanceAmountText.Text = $"¥{balance.Balance:0.00}";
        // A null UpdatedAt shows a fixed message instead of a time.
        BalanceUpdatedText.Text = balance.UpdatedAt is { } updatedAt
            ? $"更新于 {BeijingTime.ToBeijing(updatedAt):yyyy-MM-dd HH:mm}"
            : "还没有充值记录";
    }

    /// <summary>
    /// When busy is false, the other flags are ignored: the loading panel is always hidden and
    /// load-more is always enabled again.
    /// </summary>
    private void SetBusy(bool busy, bool showLoading, bool append)
    {
        RefreshButton.IsEnabled = !busy;
        if (busy)
        {
            if (showLoading) LoadingPanel.Visibility = Visibility.Visible;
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

    private void RenderTransactions()
    {
        // Every card is rebuilt from the whole list on each render, so the work grows with each
        // page appended.
        TransactionsListPanel.Children.Clear();
        ContentPanel.Visibility = Visibility.Visible;
        EmptyStatePanel.Visibility = _transactions.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The footer appears only when there is at least one item and the server reports another
        // page.
        LoadMoreFooter.Visibility = _transactions.Count > 0 && _hasNextPage
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Puts the footer back into its button state and hides any earlier load-more error.
        LoadMoreButton.Visibility = Visibility.Visible;
        LoadMoreErrorPanel.Visibility = Visibility.Collapsed;

        foreach (BalanceTransaction transaction in _transactions)
            TransactionsListPanel.Children.Add(CreateTransactionCard(transaction));
    }

    private Border CreateTransactionCard(BalanceTransaction transaction)
    {
        // Looked up once per card; when it is null, the two caption texts keep their default
        // style.
        Style? captionStyle = TryGetResource<Style>("BelvoDexCaptionTextStyle");

        var content = new StackPanel { Spacing = 6 };

        var firstRow = new Grid();
        firstRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        firstRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        firstRow.ColumnSpacing = 10;
        // An empty or whitespace description falls back to the type label.
        var description = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(transaction.Description)
                ? GetTypeLabel(transaction.Type)
                : transaction.Description,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = GetBrushSafe("BelvoDexTextPrimaryBrush", 26, 26, 26),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        firstRow.Children.Add(description);
        Border typeBadge = CreateTypeBadge(transaction.Type);
        Grid.SetColumn(typeBadge, 1);
        firstRow.Children.Add(typeBadge);
        content.Children.Add(firstRow);

        var secondRow = new Grid();
        secondRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        secondRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        secondRow.ColumnSpacing = 10;
        var createdText = new TextBlock
        {
            Text = BeijingTime.ToBeijing(transaction.CreatedAt).ToString("yyyy-MM-dd HH:mm"),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (captionStyle is not null) createdText.Style = captionStyle;
        secondRow.Children.Add(createdText);
        // Zero counts as positive. For example, 0 shows "+0.00" in the success colour, while -3.5
        // shows "-3.50", because the number format supplies the minus sign itself.
        bool isPositive = transaction.Amount >= 0;
        var amountText = new TextBlock
        {
            Text = $"{(isPositive ? "+" : "")}{transaction.Amount:0.00}",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = isPositive
                ? GetBrushSafe("BelvoDexSuccessBrush", 16, 124, 16)
                : GetBrushSafe("BelvoDexTextPrimaryBrush", 26, 26, 26),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amountText, 1);
        secondRow.Children.Add(amountText);
        content.Children.Add(secondRow);

        var balanceAfterText = new TextBlock
        {
            Text = $"变动后余额 ¥{transaction.BalanceAfter:0.00}",
            TextWrapping = TextWrapping.Wrap
        };
        if (captionStyle is not null) balanceAfterText.Style = captionStyle;
        content.Children.Add(balanceAfterText);

        var card = new Border
        {
            Background = GetBrushSafe("BelvoDexSurfaceBrush", 255, 255, 255),
            BorderBrush = GetBrushSafe("BelvoDexBorderBrush", 212, 212, 212),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Child = content
        };
        return card;
    }

    private Border CreateTypeBadge(BalanceTransactionType type)
    {
        (string backgroundKey, string foregroundKey, byte fallbackChannel) = type switch
        {
            BalanceTransactionType.Recharge => ("BelvoDexSuccessSubtleBrush", "BelvoDexSuccessBrush", (byte)16),
            BalanceTransactionType.Purchase => ("BelvoDexAccentSubtleBrush", "BelvoDexAccentBrush", (byte)96),
            BalanceTransactionType.Refund => ("BelvoDexWarningSubtleBrush", "BelvoDexWarningBrush", (byte)198),
            _ => ("BelvoDexSurfaceSubtleBrush", "BelvoDexTextSecondaryBrush", (byte)104)
        };
        // If the background key fails, every type gets the same light grey. Only the foreground
        // fallback uses the grey level chosen for each type.
        var badge = new Border
        {
            Background = TryGetResource<Brush>(backgroundKey)
                ?? new SolidColorBrush(Color.FromArgb(255, 240, 240, 240)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        var label = new TextBlock
        {
            Text = GetTypeLabel(type),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryGetResource<Brush>(foregroundKey)
                ?? new SolidColorBrush(Color.FromArgb(255, fallbackChannel, fallbackChannel, fallbackChannel))
        };
        badge.Child = label;
        return badge;
    }

    /// <summary>
    /// Adjustment has its own label here but no case in CreateTypeBadge, so its badge uses the
    /// default colours.
    /// </summary>
    private static string GetTypeLabel(BalanceTransactionType type) => type switch
    {
        BalanceTransactionType.Recharge => "充值",
        BalanceTransactionType.Purchase => "消费",
        BalanceTransactionType.Refund => "退款",
        BalanceTransactionType.Adjustment => "调整",
        _ => "其他"
    };

    /// <summary>
    /// Order matters: the known ApiCode cases come first, then the service's own message if it is
    /// not blank, then a generic service message. Any error that is neither a
    /// LicenseClientException nor an HttpRequestException gets the unrecognised-data message.
    /// </summary>
    private static string GetFriendlyError(Exception exception) => exception switch
    {
        LicenseClientException { ApiCode: "Licensing:Unauthorized" or "Login:Required" } =>
            "登录状态已过期，请重新登录后再查看余额。",
        LicenseClientException { ApiCode: "Licensing:AccountDisabled" } =>
            "当前账号不可用，请联系支持。",
        LicenseClientException serviceException when !string.IsNullOrWhiteSpace(serviceException.Message) =>
            serviceException.Message,
        LicenseClientException =>
            "服务暂时不可用，请稍后重试。",
        System.Net.Http.HttpRequestException =>
            "无法连接服务，请检查网络连接后重试。",
        _ =>
            "服务器返回的数据无法识别，请稍后刷新。"
    };

    /// <summary>
    /// Logs both a missing key and a value of the wrong type, reporting the actual type as
    /// "&lt;missing&gt;" when nothing was found, and returns null so each caller chooses its own
    /// fallback.
    /// </summary>
    private T? TryGetResource<T>(string resourceKey) where T : class
    {
        if (Application.Current.Resources.TryGetValue(resourceKey, out object? resource)
            && resource is T typedResource)
        {
            return typedResource;
        }

        string actualType = resource?.GetType().FullName ?? "<missing>";
        _logger?.Error(
            $"应用资源类型不匹配：key={resourceKey}，expected={typeof(T).FullName}，actual={actualType}。将使用安全回退值。");
        return null;
    }

    /// <summary>
    /// The fallback brush is always fully opaque and built from the given channels.
    /// </summary>
    private Brush GetBrushSafe(string resourceKey, byte r, byte g, byte b) =>
        TryGetResource<Brush>(resourceKey)
        ?? new SolidColorBrush(Color.FromArgb(255, r, g, b));
}
