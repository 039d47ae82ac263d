/*
 * Loads referral, marketing-points, commission, tier and withdrawal data plus several optional
 * promotion feeds from LicenseClient, keeps the results in fields, and renders them into named
 * XAML elements and cards built in code. Initialize must run before any load or button handler,
 * because the requests dereference _licenseClient with the null-forgiving operator. One
 * SemaphoreSlim gates refreshes, detail queries and mutations, and each takes it with a zero
 * timeout, so an operation started while another runs is dropped instead of queued. Mutations open
 * a validated ContentDialog, call the service, then trigger a full reload. Reset restores every
 * placeholder, and width changes switch several grids between one row and stacked rows at 720
 * pixels.
 */
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Logging;
using NativeAotPlayer.Core.Licensing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NativeAotPlayer.App.WinUi;

public sealed partial class PromotionCenterControl : UserControl
{
    /// <summary>
    /// Shown as the share hint after Reset, and used as the first line of every text that
    /// BuildShareCopy produces.
    /// </summary>
    private const string ShareCopyIntro =
        "通过我的专属链接注册，即可免费领取2小时时长，体验低延迟音频播放✨";

    /// <summary>
    /// A successful load counts as fresh for this long. While a referral overview exists and less
    /// than 60 seconds have passed since _lastLoadedAt, RefreshAsync and PreloadAsync make no
    /// requests.
    /// </summary>
    private static readonly TimeSpan s_cacheLifetime = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Single permit, acquired with a zero timeout by RefreshCoreAsync, RunMutationAsync and
    /// RunDetailQueryAsync. A caller that cannot get it returns at once, so clicks during a load do
    /// nothing. It is not reentrant: code that holds it must release it before calling
    /// RefreshCoreAsync, or the refresh would return without loading.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private LicenseClient? _licenseClient;
    private AppLogger? _logger;
    private Action<string>? _setStatus;
    /// <summary>
    /// Passed to every request. The catch filters check IsCancellationRequested on it to tell
    /// shutdown cancellation apart from a request timeout.
    /// </summary>
    private CancellationToken _lifetimeToken;
    /// <summary>
    /// Also acts as the "has loaded" flag: the cache checks, the showLoading choice and the
    /// commission-tab guard all test it for null.
    /// </summary>
    private ReferralOverview? _referralOverview;
    private MarketingPointsOverview? _marketingPoints;
    private CommissionOverview? _finance;
    private PromotionTasksOverview? _tasks;
    private PagedResultDto<PromotionMaterial>? _materials;
    private PagedResultDto<PromotionMessage>? _messages;
    private PromotionWeeklyReport? _weeklyReport;
    private PartnershipApplication? _partnershipApplication;
    /// <summary>
    /// The link chosen by ApplyPoints. It is null when neither the overview nor the separate link
    /// request supplied one.
    /// </summary>
    private string? _referralLink;
    /// <summary>
    /// UTC time of the last refresh that finished every step. Reset returns it to default, so the
    /// data counts as expired.
    /// </summary>
    private DateTimeOffset _lastLoadedAt;
    /// <summary>
    /// Last layout mode applied by SizeChanged, so grids are rebuilt only when the width crosses
    /// the threshold. It starts false, so a first width of 720 or more leaves the XAML layout
    /// untouched, while a narrower first width triggers a rebuild.
    /// </summary>
    private bool _isNarrowLayout;

    public PromotionCenterControl() => InitializeComponent();

    /// <summary>
    /// Only stores the dependencies and makes no request. Every later load and action depends on
    /// these fields being set.
    /// </summary>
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

    /// <summary>
    /// Skips the load when data exists and is younger than 60 seconds. Otherwise it reloads,
    /// showing the loading panel only when nothing has been loaded yet. Example: data loaded at
    /// 10:00:00 gives a skip at 10:00:45, but at 10:01:00 the difference is exactly 60 seconds,
    /// which is not below the limit, so it reloads without the loading panel.
    /// </summary>
    internal Task RefreshAsync() =>
        _referralOverview is not null && DateTimeOffset.UtcNow - _lastLoadedAt < s_cacheLifetime
            ? Task.CompletedTask
            : RefreshCoreAsync(_referralOverview is null);

    /// <summary>
    /// Same freshness test written the other way round, but it always passes false for showLoading,
    /// so a background warm-up never covers the current view with the loading panel.
    /// </summary>
    internal Task PreloadAsync() =>
        _referralOverview is null || DateTimeOffset.UtcNow - _lastLoadedAt >= s_cacheLifetime
            ? RefreshCoreAsync(false)
            : Task.CompletedTask;

    /// <summary>
    /// Clears every cached result and returns the view to its first-load state: content hidden,
    /// loading panel shown, error bar closed, invitation module selected. It neither takes the
    /// operation lock nor cancels anything, so an operation that finishes later writes its results
    /// over these placeholders.
    /// </summary>
    internal void Reset()
    {
        _referralOverview = null;
        _marketingPoints = null;
        _finance = null;
        _referralLink = null;
        // With _referralOverview now null, the next RefreshAsync reloads and shows the loading
        // panel.
        _lastLoadedAt = default;
        _tasks = null;
        _materials = null;
        _messages = null;
        _weeklyReport = null;
        _partnershipApplication = null;
        MarketingPointsText.Text = "--";
        ReferralCodeText.Text = "--";
        TodayReferralsText.Text = "--";
        TotalReferralsText.Text = "--";
        ReferralLinkText.Text = "--";
        ShareHintText.Text = ShareCopyIntro;
        PointsRuleText.Text = "积分兑换规则正在加载...";
        TaskStatusText.Text = "完成一次分享后，回来查看任务进度。奖励和有效期以平台活动规则为准。";
        WithdrawableCommissionText.Text = "¥ --";
        FrozenCommissionText.Text = "¥ --";
        TotalCommissionEarnedText.Text = "¥ --";
        TotalCommissionWithdrawnText.Text = "¥ --";
        CommissionPolicyText.Text = "提现规则正在加载...";
        SettlementStatusText.Text = "结算状态正在加载...";
        WithdrawalThresholdProgressBar.Value = 0;
        WithdrawalThresholdText.Text = "提现门槛正在加载...";
        TierOverviewText.Text = "--";
        TierNextStepText.Text = "等级规则正在加载...";
        SegmentText.Text = "正在识别当前推广阶段";
        SegmentDetailText.Text = "先完成一次分享，后续数据会在这里持续更新。";
        RealNameStatusText.Text = "尚未提交";
        RealNameDetailText.Text = "申请提现时再完成实名认证即可。";
        RealNameGuideText.Text = "认证审核期间不能提交新的提现申请；审核结果更新后请刷新页面。";
        // Dynamically built tier cards are removed here; ApplyTierProgress rebuilds them on the
        // next load.
        TierProgressListPanel.Children.Clear();
        TierProgressEmptyText.Visibility = Visibility.Collapsed;
        WithdrawalListPanel.Children.Clear();
        // Hides the commission tab button until a load reports that commission is enabled.
        SetCommissionVisibility(false);
        ShowModule(invitation: true);
        // Content becomes visible again only at the end of a RefreshCoreAsync that completes every
        // step.
        ContentPanel.Visibility = Visibility.Collapsed;
        ErrorInfoBar.IsOpen = false;
        LoadingPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the responsive layout only when the width crosses 720 pixels. A zero width, as
    /// reported before measurement or while collapsed, is ignored so it cannot flip the layout to
    /// narrow. Example: 800 to 700 switches to narrow, and 700 to 650 changes nothing.
    /// </summary>
    private void PromotionCenterControl_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (args.NewSize.Width <= 0)
        {
            return;
        }

        var narrow = args.NewSize.Width < 720;
        if (narrow == _isNarrowLayout)
        {
            return;
        }

        _isNarrowLayout = narrow;
        // In narrow mode the header keeps one star column and the refresh button moves to a second
        // row, left-aligned. In wide mode a second auto-width column holds the button on the first
        // row, stretched.
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.RowDefinitions.Clear();
        if (narrow)
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(RefreshButton, 0);
            Grid.SetRow(RefreshButton, 1);
            RefreshButton.HorizontalAlignment = HorizontalAlignment.Left;
        }
        else
        {
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
            });
            HeaderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(RefreshButton, 1);
            Grid.SetRow(RefreshButton, 0);
            RefreshButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        // The stat cards are listed explicitly, in the order they should appear.
        ConfigureResponsiveGrid(PointsStatsGrid, [ReferralCodeCard, TodayReferralCard, TotalReferralCard], narrow);
        ConfigureResponsiveGrid(CommissionStatsGrid, [FrozenCommissionCard, TotalCommissionEarnedCard, TotalCommissionWithdrawnCard], narrow);
        // Takes every FrameworkElement child of this grid in its current child order, so adding an
        // element in XAML adds it to the responsive layout.
        ConfigureResponsiveGrid(TierAndRealNameGrid, TierAndRealNameGrid.Children.OfType<FrameworkElement>().ToArray(), narrow);
        // Share actions stack vertically on narrow widths and sit side by side otherwise.
        ShareActionPanel.Orientation = narrow ? Orientation.Vertical : Orientation.Horizontal;
    }

    /// <summary>
    /// Clears both definition collections and places child i either in row i of a single star
    /// column (narrow) or in column i of a single row (wide). Example with three cards: narrow
    /// gives rows 0 to 2 in column 0, and wide gives three equal 1* columns on row 0.
    /// </summary>
    private static void ConfigureResponsiveGrid(
        Grid grid,
        IReadOnlyList<FrameworkElement> children,
        bool narrow)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        if (narrow)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            for (var index = 0; index < children.Count; index++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(children[index], 0);
                Grid.SetRow(children[index], index);
            }
        }
        else
        {
            for (var index = 0; index < children.Count; index++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                });
                Grid.SetColumn(children[index], index);
                Grid.SetRow(children[index], 0);
            }
        }
    }

    /// <summary>
    /// A manual refresh ignores the 60-second cache and always reloads unless another operation
    /// holds the lock. The loading panel appears only before the first successful load.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs args) =>
        await RefreshCoreAsync(_referralOverview is null);

    /// <summary>
    /// Main load. Optional requests and the points request start first and run concurrently. The
    /// referral overview and points are then awaited and applied, and after that the commission
    /// overview, tier progress and withdrawals are fetched one after another. A failure in a
    /// required request aborts the rest and opens the error bar. Optional requests yield null
    /// through the wrappers instead.
    /// </summary>
    private async Task RefreshCoreAsync(bool showLoading)
    {
        // Zero-timeout attempt: if any operation is running, this call returns and loads nothing.
        if (!await _operationLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Disables the action buttons. The loading panel is raised only when the caller asked
            // for it.
            SetBusy(true, showLoading);
            // Started before the referral overview is awaited so they overlap with it. The wrapper
            // turns timeouts and service errors into null results.
            var referralLinkTask = TryGetOptionalAsync(() => _licenseClient!.GetReferralLinkAsync(_lifetimeToken), "读取推荐链接");
            // Not wrapped, so a points failure propagates to the catch below and aborts the
            // refresh like a referral failure.
            var pointsTask = _licenseClient!.GetMarketingPointsOverviewAsync(_lifetimeToken);
            var tasksTask = TryGetOptionalAsync(() => _licenseClient.GetPromotionTasksOverviewAsync(_lifetimeToken), "读取推广任务");
            var materialsTask = TryGetOptionalAsync(() => _licenseClient.GetPromotionMaterialsAsync(_lifetimeToken), "读取推广素材");
            var messagesTask = TryGetOptionalAsync(() => _licenseClient.GetPromotionMessagesAsync(_lifetimeToken), "读取推广消息");
            var weeklyReportTask = TryGetOptionalAsync(() => _licenseClient.GetPromotionWeeklyReportAsync(_lifetimeToken), "读取推广周报");
            var partnershipTask = TryGetOptionalPartnershipAsync();
            // Required and awaited first, because ApplyPoints, the segment text and the commission
            // flag all depend on it.
            var referral = await _licenseClient.GetReferralOverviewAsync(_lifetimeToken);
            // _referralOverview is set before the points request is awaited. If that request then fails, the
            // cache check in RefreshAsync already sees data while _lastLoadedAt is still old.
            _referralOverview = referral;
            _marketingPoints = await pointsTask;
            // A failed link request arrives here as null, and ApplyPoints then falls back to the
            // overview link or to the placeholder text.
            ApplyPoints(referral, _marketingPoints, await referralLinkTask);
            // These three requests start only now and run one after another. If one fails, the
            // points section stays updated while the content panel keeps its previous visibility.
            var finance = await _licenseClient.GetCommissionOverviewAsync(_lifetimeToken);
            var tier = await _licenseClient.GetCommissionTierProgressAsync(_lifetimeToken);
            var withdrawals = await _licenseClient.GetWithdrawalsAsync(_lifetimeToken);
            _tasks = await tasksTask;
            // Runs after ApplyPoints so that, when tasks exist, its summary replaces the task text
            // ApplyPoints wrote.
            ApplyTasks(_tasks);
            _materials = await materialsTask;
            _messages = await messagesTask;
            _weeklyReport = await weeklyReportTask;
            _partnershipApplication = await partnershipTask;
            // Assigned before ApplyTierProgress, which reads _finance to choose the overall tier
            // summary.
            _finance = finance;
            ApplyFinance(finance);
            ApplyTierProgress(tier);
            ApplyUserSegment(referral.Segment);
            ApplyWithdrawals(withdrawals);
            // When commission is disabled, the commission tab is hidden and the invitation module
            // is forced into view.
            SetCommissionVisibility(referral.CommissionEnabled);
            if (!referral.CommissionEnabled)
            {
                ShowModule(invitation: true);
            }

            // Stamped only after every step has succeeded, so a partial failure leaves the cache
            // expired.
            _lastLoadedAt = DateTimeOffset.UtcNow;
            ErrorInfoBar.IsOpen = false;
            ContentPanel.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
            // 退出或卸载时的正常取消，避免展示假的服务错误。
        }
        catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
        {
            // Only these three exception types are handled here. Any other exception propagates to
            // the caller, which for the button handler is an async void method.
            _logger?.Error("读取推广中心失败。", exception);
            ErrorInfoBar.Message = GetFriendlyError(exception);
            ErrorInfoBar.IsOpen = true;
            _setStatus?.Invoke("推广中心暂时不可用。");
        }
        finally
        {
            // Runs after success, handled failure and shutdown cancellation. SetBusy(false) then
            // re-derives the button states from whatever is cached and hides the loading panel.
            _operationLock.Release();
            SetBusy(false, false);
        }
    }

    /// <summary>
    /// The commission tab follows the flag, while ApplyCommissionButton is made visible in either
    /// case.
    /// </summary>
    private void SetCommissionVisibility(bool enabled)
    {
        CommissionModuleButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ApplyCommissionButton.Visibility = Visibility.Visible;
        if (!enabled)
        {
            ShowModule(invitation: true);
        }
    }

    /// <summary>
    /// Exactly one of the two module panels is visible. The active module's button gets the primary
    /// style and the other gets the secondary style, both read from application resources.
    /// </summary>
    private void ShowModule(bool invitation)
    {
        InvitationModulePanel.Visibility = invitation ? Visibility.Visible : Visibility.Collapsed;
        CommissionModulePanel.Visibility = invitation ? Visibility.Collapsed : Visibility.Visible;
        InvitationModuleButton.Style =
            (Style)Application.Current.Resources[invitation ? "BelvoDexPrimaryButtonStyle" : "BelvoDexSecondaryButtonStyle"];
        CommissionModuleButton.Style =
            (Style)Application.Current.Resources[invitation ? "BelvoDexSecondaryButtonStyle" : "BelvoDexPrimaryButtonStyle"];
    }

    private void InvitationModuleButton_Click(object sender, RoutedEventArgs args) =>
        ShowModule(invitation: true);

    /// <summary>
    /// Switches only when the last loaded overview enables commission, so clicks before a load, or
    /// with commission off, are ignored.
    /// </summary>
    private void CommissionModuleButton_Click(object sender, RoutedEventArgs args)
    {
        if (_referralOverview?.CommissionEnabled == true)
        {
            ShowModule(invitation: false);
        }
    }

    /// <summary>
    /// Fills the balance and referral counts, picks the referral link, rebuilds the share hint and
    /// rule text, and sets whether exchanging is possible.
    /// </summary>
    private void ApplyPoints(
        ReferralOverview referral,
        MarketingPointsOverview points,
        ReferralLink? referralLink)
    {
        MarketingPointsText.Text = $"{points.Balance:N0} 分";
        ReferralCodeText.Text = referral.ReferralCode;
        TodayReferralsText.Text = referral.TodaySuccessfulReferrals.ToString(CultureInfo.InvariantCulture);
        TotalReferralsText.Text = referral.TotalSuccessfulReferrals.ToString(CultureInfo.InvariantCulture);
        // Precedence: a non-blank overview link wins, then the Url from the separate request, then
        // null. Null shows the fallback message and leaves the link line of the share copy empty.
        _referralLink = string.IsNullOrWhiteSpace(referral.ReferralLink)
            ? referralLink?.Url
            : referral.ReferralLink;
        ReferralLinkText.Text = _referralLink ?? "当前服务未提供可复制的推荐链接，请打开推广页面获取。";
        ShareHintText.Text = BuildShareCopy(_referralLink, referral.ReferralCode);
        // Math.Max(1, ...) keeps the displayed rule positive; a configured value of 0 is shown as
        // 1.
        PointsRuleText.Text =
            $"当前规则：每 {Math.Max(1, points.PointsPerTimedHour):N0} 积分可兑换 " +
            $"{Math.Max(1, points.TimedHoursPerRedemptionUnit)} 小时活动时长（不可暂停）。积分永久有效。";
        TaskStatusText.Text = referral.TotalSuccessfulReferrals == 0
            ? "还没有成功推荐记录。复制推荐链接分享给好友，完成首次分享后再回来查看任务进度。"
            : $"已累计成功推荐 {referral.TotalSuccessfulReferrals:N0} 人；新的任务和奖励状态以平台活动规则为准。";
        // Enabled when the balance covers one exchange unit. Example: a balance of 250 with 100
        // points per hour is enabled, and 80 is not. SetBusy recomputes the same condition.
        ExchangePointsButton.IsEnabled = points.Balance >= points.PointsPerTimedHour;
    }

    /// <summary>
    /// A null result (failed request) or an empty list leaves the text written by ApplyPoints in
    /// place.
    /// </summary>
    private void ApplyTasks(PromotionTasksOverview? tasks)
    {
        if (tasks is null || tasks.Tasks.Count == 0)
        {
            return;
        }

        // Counts only tasks whose status is Completed. Expired or cancelled tasks count toward the
        // total but not as completed.
        var completed = tasks.Tasks.Count(task => task.Status == PromotionTaskStatus.Completed);
        TaskStatusText.Text = $"已获取 {tasks.Tasks.Count:N0} 项推广任务，已完成 {completed:N0} 项；打开“积分任务”查看进度和有效期。";
    }

    private void ApplyFinance(CommissionOverview finance)
    {
        WithdrawableCommissionText.Text = FormatMoney(finance.AvailableBalance);
        FrozenCommissionText.Text = FormatMoney(finance.FrozenBalance);
        TotalCommissionEarnedText.Text = FormatMoney(finance.TotalEarned);
        TotalCommissionWithdrawnText.Text = FormatMoney(finance.TotalWithdrawn);
        CommissionPolicyText.Text =
            $"最低提现金额 {FormatMoney(finance.MinimumWithdrawalAmount)}；提现前需通过实名认证。" +
            "申请提交后进入人工审核，审核和到账时间以支付渠道为准。平台不会通过推广中心收集与提现无关的敏感信息。";
        // Negative amounts are floored at zero, and a zero threshold counts as 100 percent.
        // Example: threshold 100 with 35 available gives 35; 150 available gives 150, which is
        // clamped to 100.
        var threshold = Math.Max(0m, finance.MinimumWithdrawalAmount);
        var available = Math.Max(0m, finance.AvailableBalance);
        var progress = threshold <= 0 ? 100d : Math.Clamp((double)(available / threshold * 100m), 0d, 100d);
        WithdrawalThresholdProgressBar.Value = progress;
        // Prefers the server's shortfall when it is positive, otherwise computes threshold minus
        // available, floored at zero. Example: 100 minus 35 gives 65.
        var difference = finance.AmountToMinimumWithdrawal > 0
            ? finance.AmountToMinimumWithdrawal
            : Math.Max(0m, threshold - available);
        // Decided on the clamped values, so a zero threshold always reads as reached.
        WithdrawalThresholdText.Text = available >= threshold
            ? $"已达到提现门槛 {FormatMoney(threshold)}，完成实名认证后可以申请提现。"
            : $"距离提现门槛还差 {FormatMoney(difference)}（当前 {FormatMoney(available)} / {FormatMoney(threshold)}）。";
        var pendingSettlement = Math.Max(0m, finance.PendingSettlementBalance);
        // Three cases: something pending settlement, with an extra sentence when some balance is
        // also frozen; nothing pending but some balance frozen; neither.
        SettlementStatusText.Text = pendingSettlement > 0
            ? $"已结算 {FormatMoney(finance.SettledBalance)}；当前有 {FormatMoney(pendingSettlement)} 待结算。" +
              (finance.FrozenBalance > 0 ? $"另有 {FormatMoney(finance.FrozenBalance)} 已被提现申请占用。" : string.Empty)
            : finance.FrozenBalance > 0
                ? $"当前没有待结算佣金；有 {FormatMoney(finance.FrozenBalance)} 已被提现申请占用。"
                : "当前没有待结算或提现占用金额；新的有效订单会按平台规则进入结算。";
        ApplyRealNameStatus(finance.RealNameStatus);
        // Same rule as in SetBusy, without the busy check. The SetBusy(false) at the end of the
        // refresh evaluates it again.
        CreateWithdrawalButton.IsEnabled = finance.AvailableBalance >= finance.MinimumWithdrawalAmount;
    }

    /// <summary>
    /// Rebuilds one card per direct referral, then picks the overall summary in this order:
    /// _finance tier with a next threshold, _finance at the top tier, the strongest direct
    /// referral, or the not-started text.
    /// </summary>
    private void ApplyTierProgress(CommissionTierProgress tier)
    {
        TierProgressListPanel.Children.Clear();
        // Shows the empty hint only when there are no direct referrals; otherwise the cards below
        // fill the panel.
        TierProgressEmptyText.Visibility = tier.DirectReferrals.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var referral in tier.DirectReferrals)
        {
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
            });
            headerGrid.Children.Add(new TextBlock
            {
                Text = referral.ReferredUserName,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Badge text such as "T2 · 12.5%"; the 0.## format drops trailing zeros, so a rate of
            // 10 shows as "10%".
            var levelText = new TextBlock
            {
                Text = $"T{referral.CurrentTier} · {referral.CurrentRatePercent:0.##}%",
                Foreground = GetBrush("BelvoDexAccentBrush"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            Grid.SetColumn(levelText, 1);
            headerGrid.Children.Add(levelText);
            // The bar value is clamped to 0 to 100. A null next-tier minimum marks the top tier
            // and switches the caption to the top-tier wording.
            var panel = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    headerGrid,
                    new ProgressBar
                    {
                        Minimum = 0,
                        Maximum = 100,
                        Value = Math.Clamp((double)referral.TierProgressPercent, 0d, 100d),
                    },
                    new TextBlock
                    {
                        Text = referral.NextTierMinimumValidPaidAmount is null
                            ? $"有效付费 {FormatMoney(referral.ValidPaidAmount)}，已达到最高等级。"
                            : $"有效付费 {FormatMoney(referral.ValidPaidAmount)}；再增加 {FormatMoney(referral.AmountToNextTier)}，" +
                              $"比例提升至 {referral.NextTierRatePercent:0.##}%。",
                        Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            };
            TierProgressListPanel.Children.Add(new Border
            {
                Background = GetBrush("BelvoDexSurfaceSubtleBrush"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = panel,
            });
        }

        // Remaining amount is the next tier's minimum minus the total valid paid across direct
        // referrals, floored at zero. Example: 500 minus 320 gives 180.
        if (_finance is { CurrentTier: > 0, NextTierMinimumValidPaidAmount: not null })
        {
            TierOverviewText.Text = $"T{_finance.CurrentTier} · {_finance.CurrentRatePercent:0.##}%";
            TierNextStepText.Text =
                $"距离下一等级还差 {FormatMoney(Math.Max(0m, _finance.NextTierMinimumValidPaidAmount.Value - _finance.TotalValidPaidAmountAcrossDirectReferrals))} 有效付费，规则版本 {_finance.RuleVersion}。";
            return;
        }

        // A positive tier with no next minimum means the top tier has been reached.
        if (_finance is { CurrentTier: > 0, NextTierMinimumValidPaidAmount: null })
        {
            TierOverviewText.Text = $"T{_finance.CurrentTier} · {_finance.CurrentRatePercent:0.##}%";
            TierNextStepText.Text = "当前已达到平台最高等级，继续关注新的有效付费进度。";
            return;
        }

        // Used when _finance is missing or its tier is not positive. It takes the referral with
        // the highest tier, breaks ties by the higher rate, and gets null when the list is empty.
        var current = tier.DirectReferrals
            .OrderByDescending(item => item.CurrentTier)
            .ThenByDescending(item => item.CurrentRatePercent)
            .FirstOrDefault();
        if (current is null)
        {
            TierOverviewText.Text = "尚未起步";
            TierNextStepText.Text = "完成好友的有效付费后，这里会显示当前等级、比例和升级进度。";
            return;
        }

        TierOverviewText.Text = $"T{current.CurrentTier} · {current.CurrentRatePercent:0.##}%";
        TierNextStepText.Text = current.NextTierMinimumValidPaidAmount is null
            ? $"当前已达到平台最高等级，累计有效付费 {FormatMoney(current.ValidPaidAmount)}。"
            : $"距离下一等级还差 {FormatMoney(current.AmountToNextTier)} 有效付费，规则版本 {tier.RuleVersion}。";
    }

    /// <summary>
    /// A null status, or any value not listed, maps to the not-submitted texts. The submit button
    /// is hidden while review is pending or approved, and its label changes to resubmit after a
    /// rejection.
    /// </summary>
    private void ApplyRealNameStatus(RealNameVerificationStatus? status)
    {
        RealNameStatusText.Text = status switch
        {
            RealNameVerificationStatus.Pending => "审核中",
            RealNameVerificationStatus.Approved => "已通过",
            RealNameVerificationStatus.Rejected => "未通过，可重新提交",
            _ => "尚未提交",
        };
        RealNameDetailText.Text = status switch
        {
            RealNameVerificationStatus.Pending => "认证资料已安全提交，请等待管理员审核。",
            RealNameVerificationStatus.Approved => "认证已通过，可以提交佣金提现申请。",
            RealNameVerificationStatus.Rejected => "认证未通过，请核对姓名和证件号码后重新提交。",
            _ => "申请提现时再完成实名认证即可。",
        };
        RealNameGuideText.Text = status switch
        {
            RealNameVerificationStatus.Pending => "审核期间不能提交新的提现申请；审核结果更新后请刷新页面。",
            RealNameVerificationStatus.Approved => "请使用与实名信息一致的收款账户，账号只会以脱敏形式出现在记录中。",
            RealNameVerificationStatus.Rejected => "可以重新提交；请按证件信息填写，并避免重复提交相同资料。",
            _ => "现在不需要先实名。只有在你准备申请提现且达到门槛时，才需要完成认证。",
        };
        SubmitRealNameButton.Content = status == RealNameVerificationStatus.Rejected ? "重新提交" : "提交认证";
        SubmitRealNameButton.Visibility = status is RealNameVerificationStatus.Pending or RealNameVerificationStatus.Approved
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Any segment other than Newcomer or Active, Mature included, gets the paid-invitation detail
    /// text.
    /// </summary>
    private void ApplyUserSegment(PromotionUserSegment segment)
    {
        SegmentText.Text = "当前推广阶段：" + GetPromotionSegmentLabel(segment);
        SegmentDetailText.Text = segment switch
        {
            PromotionUserSegment.Newcomer => "优先复制推荐链接并完成一次分享；积分规则和任务入口已准备好。",
            PromotionUserSegment.Active => "已有好友完成推荐但尚未产生有效付费；继续分享，付费后会进入佣金结算。",
            _ => "已有有效付费邀请；重点关注可提现余额、结算状态和等级升级进度。",
        };
    }

    /// <summary>
    /// Rebuilds one card per withdrawal in the order returned. Each card has a header with channel
    /// label and masked account, the amount on the right, a status and time line, optional review,
    /// risk and appeal lines that appear only when non-blank, and the status description last.
    /// </summary>
    private void ApplyWithdrawals(IReadOnlyList<WithdrawalRequest> withdrawals)
    {
        WithdrawalListPanel.Children.Clear();
        WithdrawalsEmptyText.Visibility = withdrawals.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var withdrawal in withdrawals)
        {
            var body = new StackPanel { Spacing = 4 };
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.Children.Add(new TextBlock
            {
                Text = GetPayoutChannelLabel(withdrawal.PayoutChannel) + " · " + withdrawal.PayoutAccountMasked,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            var amountText = new TextBlock
            {
                Text = FormatMoney(withdrawal.Amount),
                Foreground = GetBrush("BelvoDexWarningBrush"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            Grid.SetColumn(amountText, 1);
            headerGrid.Children.Add(amountText);
            body.Children.Add(headerGrid);
            body.Children.Add(new TextBlock
            {
                Text = $"{GetWithdrawalStatusLabel(withdrawal.Status)} · {BeijingTime.ToBeijing(withdrawal.CreatedAt):yyyy-MM-dd HH:mm}",
                Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            if (!string.IsNullOrWhiteSpace(withdrawal.ReviewNote))
            {
                body.Children.Add(new TextBlock
                {
                    Text = "审核说明：" + withdrawal.ReviewNote,
                    Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            if (!string.IsNullOrWhiteSpace(withdrawal.RiskReason))
            {
                body.Children.Add(new TextBlock
                {
                    Text = "风控说明：" + withdrawal.RiskReason,
                    Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            if (!string.IsNullOrWhiteSpace(withdrawal.AppealUrl))
            {
                body.Children.Add(new TextBlock
                {
                    Text = "申诉入口：" + withdrawal.AppealUrl,
                    Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            body.Children.Add(new TextBlock
            {
                Text = GetWithdrawalStatusDescription(withdrawal.Status),
                Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            WithdrawalListPanel.Children.Add(new Border
            {
                Background = GetBrush("BelvoDexSurfaceSubtleBrush"),
                BorderBrush = GetBrush("BelvoDexBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Child = body,
            });
        }
    }

    /// <summary>
    /// Needs a loaded referral code. It builds the same text as the share hint, and the hint and
    /// status change only when the clipboard write succeeds.
    /// </summary>
    private void CopyShareButton_Click(object sender, RoutedEventArgs args)
    {
        if (_referralOverview is null || string.IsNullOrWhiteSpace(_referralOverview.ReferralCode))
        {
            _setStatus?.Invoke("推荐信息尚未加载，请先刷新。");
            return;
        }

        var copy = BuildShareCopy(_referralLink, _referralOverview.ReferralCode);
        if (TryCopyText(copy))
        {
            ShareHintText.Text = "分享文案已复制，去发送给好友吧。";
            _setStatus?.Invoke("分享文案已复制。");
        }
    }

    private void CopyReferralCodeButton_Click(object sender, RoutedEventArgs args)
    {
        // string.IsNullOrWhiteSpace also returns true when the overview is null, so the
        // dereference below runs only with a loaded, non-blank code.
        if (string.IsNullOrWhiteSpace(_referralOverview?.ReferralCode))
        {
            _setStatus?.Invoke("推荐码尚未加载，请先刷新。");
            return;
        }

        if (TryCopyText(_referralOverview.ReferralCode))
        {
            ShareHintText.Text = "推荐码已复制。";
            _setStatus?.Invoke("推荐码已复制。");
        }
    }

    /// <summary>
    /// Three lines: the intro, the link (empty when null), and the code. Callers without an
    /// overview pass an empty code.
    /// </summary>
    private static string BuildShareCopy(string? referralLink, string referralCode) =>
        ShareCopyIntro + "\n" +
        "专属注册链接：" + (referralLink ?? string.Empty) + "\n" +
        "专属推荐码：" + referralCode;

    /// <summary>
    /// Sets plain text and flushes, which keeps the content on the clipboard after the app closes.
    /// Only COMException is caught; it is logged and reported through the status callback.
    /// </summary>
    private bool TryCopyText(string text)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            Clipboard.Flush();
            return true;
        }
        catch (COMException exception)
        {
            _logger?.Error("复制推广内容失败。", exception);
            _setStatus?.Invoke("复制失败，请重试或手动记录。");
            return false;
        }
    }

    /// <summary>
    /// Does nothing until points have been loaded. The hours figure is clamped to at least 1, while
    /// the points figure is shown as the server sent it.
    /// </summary>
    private async void PointsRulesButton_Click(object sender, RoutedEventArgs args)
    {
        if (_marketingPoints is null)
        {
            return;
        }

        await ShowMessageAsync(
            "积分规则",
            $"当前兑换标准：每 {_marketingPoints.PointsPerTimedHour:N0} 积分兑换 {Math.Max(1, _marketingPoints.TimedHoursPerRedemptionUnit)} 小时播放时长。\n\n" +
            "积分不能直接兑换现金；任务奖励、有效期、撤销和活动适用范围以平台发布的规则为准。");
    }

    private async void PointsTasksButton_Click(object sender, RoutedEventArgs args)
    {
        if (_tasks is null || _tasks.Tasks.Count == 0)
        {
            await ShowMessageAsync("积分任务", "当前没有可展示的活动任务。下一步：复制推荐链接并完成一次真实分享，完成后刷新查看活动任务。");
            return;
        }

        // One line per task: title, status label, progress over target, reward, and a due date
        // only when ExpiresAt has a value.
        var summary = string.Join("\n", _tasks.Tasks.Select(task =>
            $"{task.Title} · {GetPromotionTaskStatusLabel(task.Status)} · {task.Progress}/{task.Target} · 奖励 {FormatTaskReward(task)}" +
            (task.ExpiresAt is null ? string.Empty : $" · 截止 {BeijingTime.ToBeijing(task.ExpiresAt.Value):yyyy-MM-dd}")));
        await ShowMessageAsync("积分任务", summary + "\n\n奖励、有效期和活动范围以平台活动规则为准；不会根据本地点击自行发奖。");
    }

    /// <summary>
    /// The ledger is fetched on every click and not cached. RunDetailQueryAsync holds the lock
    /// during the fetch and shows any error after releasing it.
    /// </summary>
    private async void PointsLedgerButton_Click(object sender, RoutedEventArgs args)
    {
        await RunDetailQueryAsync(async () =>
        {
            var ledger = await _licenseClient!.GetPointLedgerAsync(_lifetimeToken);
            var message = ledger.Items.Count == 0
                ? "还没有积分流水；完成一次分享或兑换后，流水会显示在这里。"
                : string.Join(
                    "\n\n",
                    ledger.Items.Select(FormatPointLedgerEntry));
            await ShowMessageAsync("积分流水", message);
        }, "读取积分流水");
    }

    /// <summary>
    /// Uses the materials cached by the last refresh. Each entry shows the title and type label
    /// followed by the full share copy, so the same copy repeats once per material.
    /// </summary>
    private async void MaterialsButton_Click(object sender, RoutedEventArgs args)
    {
        if (_materials is null || _materials.Items.Count == 0)
        {
            await ShowMessageAsync("推广素材", "当前没有可用的推广素材，请稍后刷新。");
            return;
        }

        var shareCopy = BuildShareCopy(_referralLink, _referralOverview?.ReferralCode ?? string.Empty);
        var summary = string.Join("\n", _materials.Items.Select(material =>
            $"{material.Title} · {GetPromotionMaterialTypeLabel(material.Type)}\n{shareCopy}"));
        await ShowMessageAsync("推广素材", summary);
    }

    /// <summary>
    /// Fetches fresh messages on every click and overwrites the _messages cached by the refresh,
    /// even when the list is empty.
    /// </summary>
    private async void MessagesButton_Click(object sender, RoutedEventArgs args)
    {
        await RunDetailQueryAsync(async () =>
        {
            var messages = await _licenseClient!.GetPromotionMessagesAsync(cancellationToken: _lifetimeToken);
            _messages = messages;
            if (messages.Items.Count == 0)
            {
                await ShowMessageAsync("推广消息", "暂无推广消息。");
                return;
            }

            var summary = string.Join("\n", messages.Items.Select(message => $"{(message.IsRead ? "已读" : "未读")} · {message.Title}\n{message.Body}"));
            await ShowMessageAsync("推广消息", summary);
        }, "读取推广消息");
    }

    /// <summary>
    /// Uses the cached weekly report; a failed optional request leaves it null and leads to the
    /// fallback message.
    /// </summary>
    private async void WeeklyReportButton_Click(object sender, RoutedEventArgs args)
    {
        if (_weeklyReport is null)
        {
            await ShowMessageAsync("推广周报", "当前没有可用的推广周报，请稍后刷新。");
            return;
        }

        var message =
            $"{BeijingTime.ToBeijing(_weeklyReport.WeekStart):yyyy-MM-dd} - {BeijingTime.ToBeijing(_weeklyReport.WeekEnd):yyyy-MM-dd}\n" +
            $"邀请 {_weeklyReport.Invitations} 人，成功 {_weeklyReport.SuccessfulInvitations} 人，付费 {_weeklyReport.PaidReferrals} 人\n" +
            $"有效付费 {FormatMoney(_weeklyReport.ValidPaidAmount)}，累计获得 {FormatMoney(_weeklyReport.TotalEarned)}\n" +
            $"距离下一等级 {FormatMoney(_weeklyReport.AmountToNextTier)}，距离提现门槛 {FormatMoney(_weeklyReport.AmountToMinimumWithdrawal)}";
        await ShowMessageAsync("推广周报", message);
    }

    /// <summary>
    /// An application cached from the last refresh or submission is shown with its status, time and
    /// any review note. Otherwise the application form opens.
    /// </summary>
    private async void PartnershipButton_Click(object sender, RoutedEventArgs args)
    {
        if (_partnershipApplication is not null)
        {
            await ShowMessageAsync("合作伙伴申请",
                $"当前状态：{GetPartnershipStatusLabel(_partnershipApplication.Status)}\n" +
                $"提交时间：{BeijingTime.ToBeijing(_partnershipApplication.SubmittedAt):yyyy-MM-dd HH:mm}\n" +
                (string.IsNullOrEmpty(_partnershipApplication.ReviewNote) ? string.Empty : $"审核说明：{_partnershipApplication.ReviewNote}"));
            return;
        }

        var resourceType = new TextBox { Header = "资源类型", PlaceholderText = "例如：社群、内容渠道、主播资源" };
        var resourceScale = new TextBox { Header = "资源规模", PlaceholderText = "例如：5000 人社群、每月 10 万曝光" };
        var contactName = new TextBox { Header = "联系人", PlaceholderText = "请输入联系人姓名" };
        var contact = new TextBox { Header = "联系方式", PlaceholderText = "请输入可联系的手机号或邮箱" };
        var validation = new TextBlock { Foreground = GetBrush("BelvoDexDangerBrush"), TextWrapping = TextWrapping.Wrap };
        var content = new StackPanel { Spacing = 8, Children = { resourceType, resourceScale, contactName, contact, validation } };
        var dialog = CreateDialog("申请合作伙伴", content, "提交申请");
        // Setting Cancel keeps the dialog open with the validation text. Minimum trimmed lengths
        // are 2 for resource type, 1 for scale, 2 for contact name and 3 for contact.
        dialog.PrimaryButtonClick += (_, clickArgs) =>
        {
            if (resourceType.Text.Trim().Length < 2 || resourceScale.Text.Trim().Length < 1 ||
                contactName.Text.Trim().Length < 2 || contact.Text.Trim().Length < 3)
            {
                validation.Text = "请完整填写联系人、联系方式、资源类型和资源规模。";
                clickArgs.Cancel = true;
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await RunMutationAsync(async () =>
        {
            // The two null arguments are sent as they stand, and a new GUID in "D" format is
            // generated for each submission. The returned application is cached, so the next click
            // shows its status instead of the form.
            _partnershipApplication = await _licenseClient!.SubmitPartnershipApplicationAsync(
                resourceType.Text.Trim(),
                resourceScale.Text.Trim(),
                null,
                null,
                contactName.Text.Trim(),
                contact.Text.Trim(),
                Guid.NewGuid().ToString("D"),
                _lifetimeToken);
            await ShowMessageAsync("申请已提交", "合作伙伴申请已提交，请耐心等待平台审核。");
        }, "提交合作伙伴申请");
    }

    private async void CommissionLedgerButton_Click(object sender, RoutedEventArgs args)
    {
        await RunDetailQueryAsync(async () =>
        {
            // Fetched on every click. An entry without a referred user name is shown with the
            // generic friend label.
            var ledger = await _licenseClient!.GetCommissionLedgerAsync(_lifetimeToken);
            var message = ledger.Items.Count == 0
                ? "还没有佣金流水；好友产生有效付费后，结算状态会显示在这里。"
                : string.Join("\n", ledger.Items.Select(entry =>
                    $"{GetCommissionLedgerStatusLabel(entry.Status)} · {FormatMoney(entry.Amount)} · {entry.ReferredUserName ?? "好友"} · {BeijingTime.ToBeijing(entry.CreatedAt):yyyy-MM-dd}"));
            await ShowMessageAsync("收益明细", message);
        }, "读取佣金流水");
    }

    /// <summary>
    /// Uses the cached commission overview and does nothing before the first load.
    /// </summary>
    private async void SettlementInfoButton_Click(object sender, RoutedEventArgs args)
    {
        if (_finance is null)
        {
            return;
        }

        await ShowMessageAsync(
            "佣金结算说明",
            $"累计获得 {FormatMoney(_finance.TotalEarned)}，当前可提现 {FormatMoney(_finance.AvailableBalance)}，" +
            $"待结算 {FormatMoney(_finance.PendingSettlementBalance)}，提现占用 {FormatMoney(_finance.FrozenBalance)}。\n\n" +
            "有效订单、退款冲正、冻结和提现占用均由平台账务处理；这里不计算佣金，也不会改变规则版本。");
    }

    private async void TierRulesButton_Click(object sender, RoutedEventArgs args)
    {
        await RunDetailQueryAsync(async () =>
        {
            // Tiers are listed in ascending tier order regardless of the order the service returns
            // them.
            var rules = await _licenseClient!.GetCommissionRulesAsync(_lifetimeToken);
            var message = rules.Tiers.Count == 0
                ? "当前暂未获取到可展示的等级规则。"
                : string.Join("\n", rules.Tiers
                    .OrderBy(tier => tier.Tier)
                    .Select(tier => $"T{tier.Tier}：有效付费达到 {FormatMoney(tier.MinimumValidPaidAmount)}，佣金比例 {tier.RatePercent:0.##}%"));
            await ShowMessageAsync("全部等级规则", $"规则版本：{rules.Version}\n{message}");
        }, "读取等级规则");
    }

    private async void InvitationsButton_Click(object sender, RoutedEventArgs args)
    {
        // Reads the direct referrals from the commission overview, not from the tier-progress
        // response. When there are none, only the share copy and a hint are shown.
        if (_finance is null || _finance.DirectReferrals.Count == 0)
        {
            await ShowMessageAsync(
                "我的邀请",
                BuildShareCopy(_referralLink, _referralOverview?.ReferralCode ?? string.Empty) +
                "\n\n还没有可展示的邀请记录。好友完成有效付费后，这里会显示脱敏进度。");
            return;
        }

        var message = string.Join("\n", _finance.DirectReferrals.Select(referral =>
            $"{referral.ReferredUserName} · 有效付费 {FormatMoney(referral.ValidPaidAmount)} · " +
            $"T{referral.CurrentTier} · {referral.CurrentRatePercent:0.##}%"));
        await ShowMessageAsync(
            "我的邀请",
            BuildShareCopy(_referralLink, _referralOverview?.ReferralCode ?? string.Empty) +
            "\n\n已返回的直接邀请进度：\n" + message + "\n\n更多注册状态和逐笔贡献以平台明细为准。");
    }

    private async void ExchangePointsButton_Click(object sender, RoutedEventArgs args)
    {
        if (_licenseClient is null || _marketingPoints is null)
        {
            return;
        }

        // Clamped to at least 1 so the modulo check below never divides by zero.
        var exchangeUnit = Math.Max(1, _marketingPoints.PointsPerTimedHour);
        // Range runs from one unit to the balance, but never below one unit. The start value is
        // the smaller of unit and balance; the button is normally disabled when the balance is
        // under one unit.
        var pointsBox = new NumberBox
        {
            Header = "兑换积分",
            Description = $"当前可用 {_marketingPoints.Balance:N0} 积分，每 {exchangeUnit:N0} 积分可兑换 {Math.Max(1, _marketingPoints.TimedHoursPerRedemptionUnit)} 小时。",
            Minimum = exchangeUnit,
            Maximum = Math.Max(exchangeUnit, _marketingPoints.Balance),
            Value = Math.Min(exchangeUnit, _marketingPoints.Balance),
            SmallChange = exchangeUnit,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var validation = new TextBlock { Foreground = GetBrush("BelvoDexDangerBrush"), TextWrapping = TextWrapping.Wrap };
        var dialog = CreateDialog("积分兑换播放时长", new StackPanel { Spacing = 8, Children = { pointsBox, validation } }, "确认兑换");
        dialog.PrimaryButtonClick += (_, clickArgs) =>
        {
            // Rejects a cleared box (NaN), values below 1, above the balance, non-integers, or
            // values that are not a multiple of the unit. Example: with unit 100 and balance 350,
            // 300 passes, while 250 and 400 are rejected.
            if (double.IsNaN(pointsBox.Value) || pointsBox.Value < 1 ||
                pointsBox.Value > _marketingPoints.Balance ||
                pointsBox.Value != Math.Truncate(pointsBox.Value) ||
                (int)pointsBox.Value % exchangeUnit != 0)
            {
                validation.Text = $"请输入不超过可用余额且为 {exchangeUnit:N0} 的整数倍的积分。";
                clickArgs.Cancel = true;
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        await RunMutationAsync(async () =>
        {
            // The checked cast cannot overflow here, because validation already limited the value
            // to the integer balance.
            var redemption = await _licenseClient.RedeemPointsForDurationAsync(checked((int)pointsBox.Value), _lifetimeToken);
            // Uses the points, seconds and remaining balance returned by the service rather than
            // the value that was entered.
            await ShowMessageAsync("兑换成功", $"{redemption.Points:N0} 积分已兑换为 {FormatDuration(redemption.GrantedSeconds)}播放时长，剩余 {redemption.PointsBalance:N0} 积分。");
        }, "兑换积分");
    }

    private async void SubmitRealNameButton_Click(object sender, RoutedEventArgs args)
    {
        await PromptRealNameAsync();
    }

    /// <summary>
    /// Shared by the submit button and the withdrawal flow. The identity number is typed into a
    /// PasswordBox, and that box is cleared both on cancel and right after its value is read.
    /// </summary>
    private async Task PromptRealNameAsync()
    {
        if (_licenseClient is null)
        {
            return;
        }

        var nameBox = new TextBox { Header = "真实姓名", PlaceholderText = "请输入证件上的姓名", MaxLength = 128 };
        var identityBox = new PasswordBox { Header = "证件号码", PlaceholderText = "仅用于实名认证审核", MaxLength = 64 };
        var validation = new TextBlock { Foreground = GetBrush("BelvoDexDangerBrush"), TextWrapping = TextWrapping.Wrap };
        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "证件号码会加密保存，客户端不会保留这次输入。",
                    Style = (Style)Application.Current.Resources["BelvoDexCaptionTextStyle"],
                    TextWrapping = TextWrapping.Wrap,
                },
                nameBox,
                identityBox,
                validation,
            },
        };
        var dialog = CreateDialog("实名认证", content, "安全提交");
        dialog.PrimaryButtonClick += (_, clickArgs) =>
        {
            // Trimmed minimums are 2 characters for the name and 6 for the identity number.
            // Setting Cancel keeps the dialog open.
            if (nameBox.Text.Trim().Length < 2 || identityBox.Password.Trim().Length < 6)
            {
                validation.Text = "请填写至少 2 个字符的姓名和至少 6 个字符的证件号码。";
                clickArgs.Cancel = true;
            }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            identityBox.Password = string.Empty;
            return;
        }

        var legalName = nameBox.Text.Trim();
        var identityNumber = identityBox.Password.Trim();
        // Cleared before the request starts, so the control no longer holds the number while the
        // call runs.
        identityBox.Password = string.Empty;
        await RunMutationAsync(async () =>
        {
            var verification = await _licenseClient.SubmitRealNameAsync(legalName, identityNumber, _lifetimeToken);
            // The status the service returns is shown at once. The refresh that RunMutationAsync
            // runs afterwards then replaces it with the server's overview.
            identityNumber = string.Empty;
            ApplyRealNameStatus(verification.Status);
            await ShowMessageAsync("提交成功", "实名认证资料已提交，请等待审核。");
        }, "提交实名认证");
    }

    private async void CreateWithdrawalButton_Click(object sender, RoutedEventArgs args)
    {
        // Guidance is null only for an approved status; every other status, including null before
        // a load, produces a message.
        var realNameGuidance = _finance?.RealNameStatus switch
        {
            RealNameVerificationStatus.Approved => null,
            RealNameVerificationStatus.Pending => "实名认证正在审核中。审核结果更新后请刷新页面，再提交提现申请。",
            RealNameVerificationStatus.Rejected => "实名认证未通过。请先重新提交认证，审核通过后再申请提现。",
            _ => "申请提现前需要完成实名认证。现在开始认证，认证资料会按平台安全规则处理。",
        };

        // Nothing happens when the client or the commission overview is missing, for example
        // before the first load.
        if (_licenseClient is not null && _finance is not null)
        {
            if (realNameGuidance is not null)
            {
                var prompt = new ContentDialog
                {
                    Title = "提现前需要实名认证",
                    Content = new TextBlock
                    {
                        Text = realNameGuidance,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    PrimaryButtonText = _finance.RealNameStatus is RealNameVerificationStatus.Pending ? null : "去认证",
                    CloseButtonText = "稍后处理",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot,
                };
                if (await prompt.ShowAsync() == ContentDialogResult.Primary)
                {
                    await PromptRealNameAsync();
                }

                return;
            }

            // Ranges from the minimum withdrawal up to the larger of the minimum and the available
            // balance, starting at the minimum.
            var amountBox = new NumberBox
            {
                Header = "提现金额（元）",
                Description = "当前可提现 " + FormatMoney(_finance.AvailableBalance) + "，最低 " + FormatMoney(_finance.MinimumWithdrawalAmount),
                Minimum = (double)_finance.MinimumWithdrawalAmount,
                Maximum = Math.Max((double)_finance.MinimumWithdrawalAmount, (double)_finance.AvailableBalance),
                Value = (double)_finance.MinimumWithdrawalAmount,
                SmallChange = 1,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            };
            var channelBox = new ComboBox
            {
                Header = "收款方式",
                PlaceholderText = "请选择收款方式",
                ItemsSource = new[] { "支付宝", "微信支付", "银行卡" },
                MinWidth = 260,
            };
            var accountBox = new TextBox { Header = "收款账号", PlaceholderText = "请输入与实名信息一致的收款账号", MaxLength = 256 };
            var validation = new TextBlock { Foreground = GetBrush("BelvoDexDangerBrush"), TextWrapping = TextWrapping.Wrap };
            var content = new StackPanel { Spacing = 10, Children = { amountBox, channelBox, accountBox, validation } };
            var dialog = CreateDialog("申请佣金提现", content, "提交申请");
            dialog.PrimaryButtonClick += (_, clickArgs) =>
            {
                // The amount must lie between the minimum and the available balance, a channel
                // must be selected, and the trimmed account must be at least 3 characters long.
                if (double.IsNaN(amountBox.Value) || amountBox.Value < (double)_finance.MinimumWithdrawalAmount ||
                    amountBox.Value > (double)_finance.AvailableBalance || channelBox.SelectedItem is not string ||
                    accountBox.Text.Trim().Length < 3)
                {
                    validation.Text = "请输入不少于 " + FormatMoney(_finance.MinimumWithdrawalAmount) +
                        " 且不超过可提现余额的金额，并填写完整收款信息。";
                    clickArgs.Cancel = true;
                }
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // Reverses GetPayoutChannelLabel, turning the selected display label back into the
            // service code.
            var channel = GetPayoutChannelCode(channelBox.SelectedItem as string);
            await RunMutationAsync(async () =>
            {
                // The double is converted to decimal and rounded to two places, e.g. 50.126
                // becomes 50.13. A new GUID string is generated for each submission.
                await _licenseClient.CreateWithdrawalAsync(decimal.Round((decimal)amountBox.Value, 2), channel, accountBox.Text.Trim(), Guid.NewGuid().ToString("D"), _lifetimeToken);
                await ShowMessageAsync("申请已提交", "佣金已转入审核中余额，可在提现记录中查看进度。");
            }, "提交提现申请");
        }
    }

    /// <summary>
    /// Holds the lock while the operation runs, including any success dialog it shows. The lock is
    /// released before RefreshCoreAsync because that method takes the same lock with a zero wait.
    /// lockHeld stops the finally block from releasing twice. Failures of the operation are shown
    /// in a dialog while the lock is still held; failures of the refresh are handled by the
    /// refresh.
    /// </summary>
    private async Task RunMutationAsync(Func<Task> operation, string operationName)
    {
        if (!await _operationLock.WaitAsync(0))
        {
            return;
        }

        var lockHeld = true;
        try
        {
            SetBusy(true, false);
            await operation();
            _operationLock.Release();
            lockHeld = false;
            await RefreshCoreAsync(false);
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
        {
            _logger?.Error(operationName + "失败。", exception);
            await ShowMessageAsync(operationName + "失败", GetFriendlyError(exception));
        }
        finally
        {
            if (lockHeld)
            {
                _operationLock.Release();
            }

            SetBusy(false, false);
        }
    }

    /// <summary>
    /// Unlike RunMutationAsync, the error is only captured here and shown after the lock is
    /// released and the busy state cleared. Dialogs opened by the operation itself still run while
    /// the lock is held.
    /// </summary>
    private async Task RunDetailQueryAsync(Func<Task> operation, string operationName)
    {
        if (!await _operationLock.WaitAsync(0))
        {
            return;
        }

        Exception? error = null;
        try
        {
            SetBusy(true, false);
            await operation();
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
        {
            error = exception;
        }
        finally
        {
            _operationLock.Release();
            SetBusy(false, false);
        }

        if (error is not null)
        {
            _logger?.Error(operationName + "失败。", error);
            await ShowMessageAsync(operationName + "失败", GetFriendlyError(error));
        }
    }

    /// <summary>
    /// The request delegate is invoked inside the try, so synchronous throws are caught as well.
    /// Shutdown cancellation is rethrown so the refresh stops. Any other cancellation, such as an
    /// HttpClient timeout surfacing as TaskCanceledException, is logged and turned into null, as
    /// are the three service exception types.
    /// </summary>
    private async Task<T?> TryGetOptionalAsync<T>(Func<Task<T>> request, string operationName) where T : class
    {
        try
        {
            return await request();
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException timeout)
        {
            _logger?.Error(operationName + "超时，继续显示基础推广数据。", timeout);
            return null;
        }
        catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
        {
            _logger?.Error(operationName + "失败，继续显示基础推广数据。", exception);
            return null;
        }
    }

    /// <summary>
    /// Same policy as TryGetOptionalAsync, applied to the partnership application request.
    /// </summary>
    private async Task<PartnershipApplication?> TryGetOptionalPartnershipAsync()
    {
        try
        {
            return await _licenseClient!.GetPartnershipApplicationAsync(_lifetimeToken);
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException timeout)
        {
            _logger?.Error("读取合作伙伴申请超时，继续显示基础推广数据。", timeout);
            return null;
        }
        catch (Exception exception) when (exception is LicenseClientException or HttpRequestException or JsonException)
        {
            _logger?.Error("读取合作伙伴申请失败，继续显示基础推广数据。", exception);
            return null;
        }
    }

    /// <summary>
    /// Recomputes every button's enabled state from the cached data on each call. The loading panel
    /// is shown only when busy and asked for, and hidden whenever not busy; being busy without
    /// showLoading leaves it as it was.
    /// </summary>
    private void SetBusy(bool busy, bool showLoading)
    {
        RefreshButton.IsEnabled = !busy;
        ExchangePointsButton.IsEnabled = !busy && _marketingPoints is not null && _marketingPoints.Balance >= _marketingPoints.PointsPerTimedHour;
        SubmitRealNameButton.IsEnabled = !busy;
        CreateWithdrawalButton.IsEnabled = !busy && _finance is not null && _finance.AvailableBalance >= _finance.MinimumWithdrawalAmount;
        if (busy && showLoading)
        {
            LoadingPanel.Visibility = Visibility.Visible;
        }
        else if (!busy)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// XamlRoot must be set for a ContentDialog to display in WinUI 3. The primary button is the
    /// default, so Enter submits and the dialog's validation handler runs.
    /// </summary>
    private ContentDialog CreateDialog(string title, UIElement content, string primaryText) =>
        new()
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primaryText,
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

    /// <summary>
    /// Awaited until the dialog closes, so callers continue only after dismissal. The result is
    /// discarded.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "知道了",
            XamlRoot = XamlRoot,
        };
        _ = await dialog.ShowAsync();
    }

    /// <summary>
    /// Known API codes map to fixed messages. An unknown code uses the exception's own message
    /// unless it is blank. Among the other handled types, HttpRequestException means a connection
    /// problem and anything else, JsonException here, means unreadable data.
    /// </summary>
    private static string GetFriendlyError(Exception exception)
    {
        if (exception is LicenseClientException licenseException)
        {
            return licenseException.ApiCode switch
            {
                "Licensing:Unauthorized" or "Login:Required" => "登录状态已过期，请重新登录后再打开推广中心。",
                "Rewards:InsufficientPoints" => "推广积分不足，请减少兑换数量。",
                "Rewards:InvalidRedemption" => "兑换积分不符合兑换单位，请调整后重试。",
                "Rewards:InvalidPartnerApplication" => "合作伙伴申请信息无效，请检查联系人、联系方式、资源类型和资源规模后重试。",
                "Rewards:RealNameRequired" => "请先完成实名认证，审核通过后再申请提现。",
                "Rewards:RealNameAlreadySubmitted" => "实名认证已提交或该证件已被使用。",
                "Rewards:InsufficientCommission" => "可提现佣金余额不足。",
                "Rewards:InvalidWithdrawal" => "提现信息无效或未达到最低提现金额。",
                _ => string.IsNullOrWhiteSpace(licenseException.Message) ? "服务暂时不可用，请稍后重试。" : licenseException.Message,
            };
        }

        return exception switch
        {
            HttpRequestException => "无法连接服务，请检查网络连接后重试。",
            _ => "服务器返回的数据无法识别，请稍后刷新。",
        };
    }

    /// <summary>
    /// N2 uses the current culture's group and decimal separators, always with two decimals.
    /// </summary>
    private static string FormatMoney(decimal value) => $"¥ {value:N2}";

    /// <summary>
    /// Negative input is clamped to zero and seconds are dropped. At one hour or more the
    /// whole-hour total is shown, so 5400 gives 1 hour 30 minutes, 90000 gives 25 hours 0 minutes,
    /// and 3599 gives 59 minutes.
    /// </summary>
    private static string FormatDuration(long seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1
            ? $"{(long)span.TotalHours} 小时 {span.Minutes} 分钟"
            : $"{span.Minutes} 分钟";
    }

    /// <summary>
    /// Unknown channel codes are displayed unchanged.
    /// </summary>
    private static string GetPayoutChannelLabel(string channel) => channel switch
    {
        "Alipay" => "支付宝",
        "WeChatPay" => "微信支付",
        "BankCard" => "银行卡",
        _ => channel,
    };

    /// <summary>
    /// Inverse of GetPayoutChannelLabel. An unknown label passes through unchanged and null becomes
    /// an empty string.
    /// </summary>
    private static string GetPayoutChannelCode(string? channel) => channel switch
    {
        "支付宝" => "Alipay",
        "微信支付" => "WeChatPay",
        "银行卡" => "BankCard",
        _ => channel ?? string.Empty,
    };

    private static string GetWithdrawalStatusLabel(WithdrawalRequestStatus status) => status switch
    {
        WithdrawalRequestStatus.Pending => "待审核",
        WithdrawalRequestStatus.Approved => "审核通过，待打款",
        WithdrawalRequestStatus.Rejected => "已拒绝",
        WithdrawalRequestStatus.Paid => "已到账",
        WithdrawalRequestStatus.PendingRealName => "待实名认证",
        WithdrawalRequestStatus.RiskBlocked => "风控审核中",
        WithdrawalRequestStatus.Processing => "打款中",
        WithdrawalRequestStatus.Completed => "已完成",
        WithdrawalRequestStatus.Revoked => "已撤销",
        _ => "状态未知",
    };

    /// <summary>
    /// One explanatory sentence per status; unknown values ask the user to refresh.
    /// </summary>
    private static string GetWithdrawalStatusDescription(WithdrawalRequestStatus status) => status switch
    {
        WithdrawalRequestStatus.Pending => "申请已提交，等待人工审核；请勿重复提交相同申请。",
        WithdrawalRequestStatus.Approved => "审核已通过，等待支付渠道处理；到账时间以渠道状态为准。",
        WithdrawalRequestStatus.Rejected => "申请被拒绝，请查看审核说明并核对实名及收款信息后再处理。",
        WithdrawalRequestStatus.Paid => "支付已完成；如实际到账异常，请保留记录并联系支持。",
        WithdrawalRequestStatus.PendingRealName => "请先完成实名认证，审核通过后才能继续提现。",
        WithdrawalRequestStatus.RiskBlocked => "申请命中风控规则，正在人工复核；请查看风险原因或申诉入口。",
        WithdrawalRequestStatus.Processing => "提现已进入打款流程，请等待支付渠道返回结果。",
        WithdrawalRequestStatus.Completed => "提现已完成；如实际到账异常，请保留记录并联系支持。",
        WithdrawalRequestStatus.Revoked => "提现已撤销，金额会按平台账务结果处理。",
        _ => "请刷新查看最新处理结果。",
    };

    private static string GetPromotionSegmentLabel(PromotionUserSegment segment) => segment switch
    {
        PromotionUserSegment.Newcomer => "新手阶段",
        PromotionUserSegment.Active => "活跃阶段",
        PromotionUserSegment.Mature => "成熟阶段",
        _ => "推广阶段",
    };

    private static string GetPromotionTaskStatusLabel(PromotionTaskStatus status) => status switch
    {
        PromotionTaskStatus.Pending => "待开始",
        PromotionTaskStatus.InProgress => "进行中",
        PromotionTaskStatus.Completed => "已完成",
        PromotionTaskStatus.Expired => "已过期",
        PromotionTaskStatus.Cancelled => "已撤销",
        _ => "状态未知",
    };

    private static string GetPromotionMaterialTypeLabel(PromotionMaterialType type) => type switch
    {
        PromotionMaterialType.Text => "文案",
        PromotionMaterialType.Image => "图片",
        PromotionMaterialType.Poster => "海报",
        PromotionMaterialType.Video => "视频",
        _ => "素材",
    };

    private static string GetPartnershipStatusLabel(PartnershipApplicationStatus status) => status switch
    {
        PartnershipApplicationStatus.PendingReview => "审核中",
        PartnershipApplicationStatus.Candidate => "候选合作伙伴",
        PartnershipApplicationStatus.Active => "合作中",
        PartnershipApplicationStatus.Rejected => "已拒绝",
        PartnershipApplicationStatus.Withdrawn => "已撤回",
        _ => "状态未知",
    };

    /// <summary>
    /// Joins a positive points reward and a positive duration reward with the ideographic comma.
    /// When neither is positive, the platform-rule text is used. Example: 50 points and 3600
    /// seconds give both parts, the second as 1 hour 0 minutes.
    /// </summary>
    private static string FormatTaskReward(PromotionTask task)
    {
        var parts = new List<string>();
        if (task.RewardPoints > 0)
        {
            parts.Add($"{task.RewardPoints:N0} 积分");
        }

        if (task.RewardSeconds > 0)
        {
            parts.Add(FormatDuration(task.RewardSeconds));
        }

        return parts.Count == 0 ? "以平台规则为准" : string.Join("、", parts);
    }

    private static string GetCommissionLedgerStatusLabel(CommissionLedgerEntryStatus status) => status switch
    {
        CommissionLedgerEntryStatus.PendingSettlement => "待结算",
        CommissionLedgerEntryStatus.Settled => "已结算",
        CommissionLedgerEntryStatus.Reversed => "已冲正",
        CommissionLedgerEntryStatus.Withdrawn => "已提现",
        _ => "状态未知",
    };

    private static string FormatPointLedgerEntry(PointLedgerEntry entry)
    {
        var dateLabel = FormatPointLedgerDate(entry.CreatedAt);
        // The amount is widened to long before Math.Abs, so int.MinValue does not overflow when
        // the sign is rewritten.
        var pointsLabel = entry.Amount >= 0
            ? $"+{entry.Amount:N0} 积分"
            : $"-{Math.Abs((long)entry.Amount):N0} 积分";
        var sourceLabel = GetPointLedgerSourceLabel(
            entry.Source,
            entry.Description,
            entry.Amount);
        return $"{dateLabel} · {pointsLabel}\n{sourceLabel}";
    }

    /// <summary>
    /// PromotionTask entries are labelled by the TaskKey in their description, with first-share
    /// handled specially. Other known sources map to fixed labels, and unknown sources fall back to
    /// reward or usage depending on the sign of the amount.
    /// </summary>
    private static string GetPointLedgerSourceLabel(string source, string? description, int amount)
    {
        if (string.Equals(source, "PromotionTask", StringComparison.Ordinal))
        {
            var taskKey = ParsePointLedgerDescriptionValue(description, "TaskKey");
            return string.Equals(taskKey, "first-share", StringComparison.Ordinal)
                ? "完成首次分享任务"
                : "完成推广任务";
        }

        return source switch
        {
            "ReferralRegistration" => "邀请好友注册",
            "ReferralFreeTrial" => "邀请好友完成免费试用",
            "ReferralFirstPayment" => "邀请好友首次付费",
            "PointsToTimedLicense" => "积分兑换时长许可",
            _ => amount >= 0 ? "积分奖励" : "积分使用",
        };
    }

    /// <summary>
    /// Reads the description as ';'-separated key=value pairs and returns the trimmed value of the
    /// first pair whose trimmed key matches ordinally. Pairs with no '=' or with '=' first are
    /// skipped. Example: "TaskKey=first-share;Day=1" with key TaskKey gives "first-share".
    /// </summary>
    private static string? ParsePointLedgerDescriptionValue(string? description, string key)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return null;
        }

        foreach (var pair in description.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var pairKey = pair[..separatorIndex].Trim();
            if (string.Equals(pairKey, key, StringComparison.Ordinal))
            {
                return pair[(separatorIndex + 1)..].Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// A default value shows as unknown time. An Unspecified kind is treated as UTC, and other
    /// kinds are converted to UTC. The time is then shown in local time, labelled today or
    /// yesterday with the time of day, or as month, day and time for older entries.
    /// </summary>
    private static string FormatPointLedgerDate(DateTime createdAt)
    {
        if (createdAt == default)
        {
            return "时间未知";
        }

        var utc = createdAt.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(createdAt, DateTimeKind.Utc)
            : createdAt.ToUniversalTime();
        var local = utc.ToLocalTime();
        var localToday = DateTime.Now.Date;
        if (local.Date == localToday)
        {
            return $"今天 {local:HH:mm}";
        }

        if (local.Date == localToday.AddDays(-1))
        {
            return $"昨天 {local:HH:mm}";
        }

        return $"{local:M月d日 HH:mm}";
    }

    /// <summary>
    /// Looks the brush up in application resources and casts it; every key used in this control is
    /// expected there.
    /// </summary>
    private static Brush GetBrush(string key) => (Brush)Application.Current.Resources[key];
}
