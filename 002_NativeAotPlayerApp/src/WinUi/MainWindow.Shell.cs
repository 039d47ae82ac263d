/*
 * Builds and wires the main player window. The constructor stores the injected services,
 * configures the window chrome, creates the playback status control and subscribes to shell
 * events, syncs the toggle switches, applies the first playback snapshot, and only then starts the
 * license query and announcement load. Guard flags such as _ignoreThemeSelection and
 * _ignoreAudioToggle are raised while the code sets controls itself. This keeps the change
 * handlers from reacting to those programmatic updates. Page names are kept as strings in
 * _currentPage and mapped both ways to PlayerShellPage values. Volume and mute changes are
 * mirrored to the coordinator, to the legacy controls and to the status control's view model.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using NativeAotPlayer.App.Media;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using NativeAotPlayer.Core.Logging;
using WinRT.Interop;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// Formats the assembly version with three components, such as 1.4.2, and falls back to
    /// "unknown" when the assembly carries no version.
    /// </summary>
    private static string ClientVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// Buckets are upper-exclusive. 45 seconds gives "10-60s", and exactly 300 seconds fails "&lt;
    /// 300" and lands in "5-30m". Negative durations fall into "0-10s".
    /// </summary>
    private static string GetDurationBucket(TimeSpan duration) =>
        duration.TotalSeconds switch
        {
            < 10 => "0-10s",
            < 60 => "10-60s",
            < 300 => "1-5m",
            < 1800 => "5-30m",
            _ => "30m+"
        };
    /// <summary>
    /// Requests through this client throw if they run longer than 8 seconds.
    /// </summary>
    private readonly HttpClient _announcementHttpClient = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Its token is handed to the promotion, order and balance centers, so cancelling this source
    /// cancels their work with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Initial and maximum count of 1, so at most one license operation holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _licenseOperationLock = new(1, 1);
    /// <summary>
    /// Same single-holder gate, applied to error dialogs.
    /// </summary>
    private readonly SemaphoreSlim _errorDialogLock = new(1, 1);
    private readonly object _announcementSync = new();
    /// <summary>
    /// A concurrent queue, so images can be enqueued from any thread before being moved into the
    /// list below.
    /// </summary>
    private readonly ConcurrentQueue<PendingAnnouncementImage> _pendingAnnouncementImages = new();
    private readonly List<AnnouncementImageItem> _announcementImages = [];
    /// <summary>
    /// Kept within 0–100 by ApplyModernVolume.
    /// </summary>
    private int _playerVolumePercent = 100;
    private double _playerSpeed = 1;
    private PaymentProduct[] _paymentProducts = [];
    private int _lastTrialWarningMinute = -1;
    private readonly HashSet<int> _shownTrialWarnings = [];
    private string _usageFrequency = "daily";
    /// <summary>
    /// Page key string, mapped to shell pages by GetModernPage and written back by
    /// ModernPlayerShell_NavigationRequested. Any unknown key resolves to Discovery.
    /// </summary>
    private string _currentPage = "Playback";
    private IReadOnlyList<CommonAddress> _commonAddresses = [];
    private int _commonAddressIndex = -1;

    internal MainWindow(
        PlaybackCoordinator coordinator,
        NativeMediaPlayer mediaPlayer,
        LicenseClient licenseClient,
        GrabSessionOptions options,
        AppLogger logger,
        CommonAddressStore commonAddressStore,
        SettingsStore settingsStore,
        AppSettings settings,
        PlaybackHistoryStore playbackHistoryStore,
        ProductAnalyticsStore analyticsStore,
        bool experimentalAudioMode,
        bool experimentalMonoAudio,
        CancellationToken applicationLifetimeToken)
    {
        // Raised before InitializeComponent so that selections made while the XAML loads are
        // ignored by ThemeComboBox_SelectionChanged. It is lowered only after ConfigureWindow.
        _ignoreThemeSelection = true;
        InitializeComponent();
        RootGrid.ActualThemeChanged += OnRootGridActualThemeChanged;
        ConfigureWindow();
        _ignoreThemeSelection = false;
        Title = "AudioX-Player";
        _coordinator = coordinator;
        _mediaPlayer = mediaPlayer;
        _licenseClient = licenseClient;
        _options = options;
        _logger = logger;
        _commonAddressStore = commonAddressStore;
        _playbackHistoryStore = playbackHistoryStore;
        _liveScreenshotStore = new LiveScreenshotStore(null);
        _analyticsStore = analyticsStore;
        _experimentAssignment = NativeAotPlayer.Core.ProductExperimentAssignment.FromInstallationId(_licenseClient.InstallationId);
        _settingsStore = settingsStore;
        // The stored UI mode is replaced with New for this window whatever the saved value was.
        // The other settings are kept.
        _settings = settings with { UiMode = UiModePreference.New };
        // Captures the queue of the thread running the constructor. The status control receives
        // this queue.
        _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        _experimentalAudioMode = experimentalAudioMode;
        _experimentalMonoAudio = experimentalMonoAudio;
        _applicationLifetimeToken = applicationLifetimeToken;
        // Each center gets SetStatus for messages and the window-owned lifetime token, not the
        // application token.
        PromotionCenter.Initialize(_licenseClient, _logger, SetStatus, _lifetimeCts.Token);
        MyOrdersCenter.Initialize(
            _licenseClient,
            _logger,
            SetStatus,
            NavigateToPurchase,
            RefreshLicenseAsync,
            _lifetimeCts.Token);
        BalanceCenter.Initialize(_licenseClient, _logger, SetStatus, _lifetimeCts.Token);
        ApplyTheme(_settings.Theme);
        ApplyBrowserEngine(_settings.BrowserEngine);
        ProductImprovementDataCheckBox.IsChecked = _settings.CollectProductImprovementData;
        _latestPlaybackSnapshot = _coordinator.Snapshot;
        ToolTipService.SetToolTip(LicenseStatusBadge, "授权状态详情");
        ToolTipService.SetToolTip(DeviceStatusButton, "点击查看设备绑定详情");
        // Starts with no binding information until the license query reports one.
        ApplyDeviceBindingStatus(null);
        // Raised while both audio-mode switches are set from the constructor argument, so their
        // toggle handlers can tell this sync from a user change.
        _ignoreAudioToggle = true;
        PlaybackAudioModeSwitch.IsOn = _experimentalAudioMode;
        PlayerExperimentalModeSwitch.IsOn = _experimentalAudioMode;
        _ignoreAudioToggle = false;
        _ignoreMonoAudioToggle = true;
        PlaybackMonoAudioSwitch.IsOn = _experimentalMonoAudio;
        PlayerMonoChannelSwitch.IsOn = _experimentalMonoAudio;
        // The mono switches are usable only when experimental audio mode is on.
        PlaybackMonoAudioSwitch.IsEnabled = _experimentalAudioMode;
        PlayerMonoChannelSwitch.IsEnabled = _experimentalAudioMode;
        _ignoreMonoAudioToggle = false;
        // Subscribed after all fields are set, so handlers never see unassigned services.
        _coordinator.StateChanged += OnStateChanged;
        _licenseClient.PlaybackSessionCreated += OnPlaybackSessionCreated;
        InitializeModernUi();
        SetLoginMode(false);
        SetAccountMode(false);
        VersionInfoText.Text = $"当前版本：{ClientVersion} · Windows x64";
        ApplyLoginGateState();
        ApplyAccountPageState();
        ApplyPlayerControlState();
        EnsureModernShellVisible();
        StartTimedBalanceTimer();
        StartVerificationCodeTimer();
        // Records the experiment variant and warning minutes with the open event, so later events
        // can be grouped by assignment.
        TrackEvent("app_opened", new Dictionary<string, string>
        {
            ["trial_copy_variant"] = _experimentAssignment.TrialCopyVariant,
            ["trial_warning_minutes"] = _experimentAssignment.TrialWarningMinutes.ToString()
        });
        // The snapshot is applied before _initializationCompleted is set, which marks the window
        // as fully set up only after the first render of playback state.
        ApplyPlaybackSnapshot(_latestPlaybackSnapshot);
        _initializationCompleted = true;
        // Network work starts last, after every control has its initial state.
        StartInitialLicenseQuery();
        StartAnnouncementLoad();
    }

    private void ConfigureWindow()
    {
        // Resolves the AppWindow from the native window handle so that presenter settings can be
        // changed.
        AppWindow appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));

        // Border and resize settings apply only to an overlapped presenter. Any other presenter
        // keeps its defaults.
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: true);
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
        }

        // Lets window content draw into the title bar area. The caption buttons remain and are
        // coloured by ApplyTitleBarColors.
        ExtendsContentIntoTitleBar = true;
    }

    private void ApplyTitleBarColors(ThemePreference preference)
    {
        // Without customization support no caption colours are set, and the content theme is still
        // applied by the caller.
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }

        try
        {
            AppWindow appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
            AppWindowTitleBar titleBar = appWindow.TitleBar;
            // Any preference other than Light or Dark follows RootGrid.ActualTheme. A dark actual
            // theme gives white glyphs on dark-gray hover and pressed backgrounds.
            bool isLight = preference switch
            {
                ThemePreference.Light => true,
                ThemePreference.Dark => false,
                _ => RootGrid.ActualTheme == ElementTheme.Light
            };
            Windows.UI.Color foreground = isLight
                ? Windows.UI.Color.FromArgb(255, 26, 26, 26)
                : Windows.UI.Color.FromArgb(255, 255, 255, 255);
            Windows.UI.Color hoverBackground = isLight
                ? Windows.UI.Color.FromArgb(255, 229, 229, 229)
                : Windows.UI.Color.FromArgb(255, 51, 51, 51);
            Windows.UI.Color pressedBackground = isLight
                ? Windows.UI.Color.FromArgb(255, 212, 212, 212)
                : Windows.UI.Color.FromArgb(255, 68, 68, 68);
            // The inactive glyph colour is the same mid-gray in both themes.
            Windows.UI.Color inactiveForeground = Windows.UI.Color.FromArgb(255, 139, 139, 139);
            titleBar.ButtonForegroundColor = foreground;
            titleBar.ButtonHoverForegroundColor = foreground;
            titleBar.ButtonPressedForegroundColor = foreground;
            titleBar.ButtonInactiveForegroundColor = inactiveForeground;
            titleBar.ButtonHoverBackgroundColor = hoverBackground;
            titleBar.ButtonPressedBackgroundColor = pressedBackground;
        }
        catch (ArgumentException error)
        {
            // The rejection is logged and swallowed so that theme application continues with the
            // window content.
            _logger.Error("当前 Windows 运行时拒绝了标题栏主题颜色，继续应用窗口内容主题。", error);
        }
    }

    // Fixed window layout values are owned by App.xaml resources.
    private static int GetLayoutDimension(string resourceKey)
    {
        // The resource must be a double greater than zero. A missing, non-double or non-positive
        // value throws instead of producing a zero-sized window.
        if (Application.Current.Resources[resourceKey] is not double value || value <= 0)
        {
            throw new InvalidOperationException($"缺少有效的布局尺寸资源：{resourceKey}。");
        }

        // Rounded to whole DIPs, for example 1280.6 becomes 1281.
        return (int)Math.Round(value);
    }

    private void ApplyFixedWindowSize()
    {
        // Uses a scale of 1 when the XamlRoot is not yet available.
        double scale = RootGrid.XamlRoot?.RasterizationScale ?? 1;
        // A 16-DIP margin scaled to pixels, never below 1. At scale 1.5 the margin is 24.
        var minimumWindowMargin = Math.Max(1, (int)Math.Round(16 * scale));
        WindowId windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
        var workArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary).WorkArea;
        // Caps the scaled default at the work area minus both margins. With a default of 1200 at
        // scale 1.5 the width is 1800, and on a 1920-wide work area the cap is 1872, so 1800 is
        // used.
        var width = Math.Min((int)Math.Round(GetLayoutDimension("BelvoDexWindowDefaultWidth") * scale), Math.Max(1, workArea.Width - minimumWindowMargin * 2));
        var height = Math.Min((int)Math.Round(GetLayoutDimension("BelvoDexWindowDefaultHeight") * scale), Math.Max(1, workArea.Height - minimumWindowMargin * 2));
        // Centres the window in the work area using integer division. In the example above x
        // becomes workArea.X + 60.
        AppWindow.GetFromWindowId(windowId).MoveAndResize(new RectInt32(
            workArea.X + (workArea.Width - width) / 2,
            workArea.Y + (workArea.Height - height) / 2,
            width,
            height));
    }

    /// <summary>
    /// Each async handler is started with its task discarded, so exceptions must be handled inside
    /// those methods.
    /// </summary>
    private void InitializeModernUi()
    {
        _modernPlaybackStatusControl = new PlaybackStatusControl();
        _modernPlaybackStatusControl.Initialize(_coordinator, _dispatcherQueue, _experimentalAudioMode, _experimentalMonoAudio, _logger);
        _modernPlaybackStatusControl.AttachMediaPlayer(_mediaPlayer);
        _modernPlaybackStatusControl.PauseRequested += (_, _) => _ = TogglePauseResumeAsync();
        _modernPlaybackStatusControl.ResumeRequested += (_, _) => _ = TogglePauseResumeAsync();
        _modernPlaybackStatusControl.StopRequested += (_, _) => StartStop();
        _modernPlaybackStatusControl.ScreenshotRequested += (_, _) => _ = CaptureScreenshotAsync();
        _modernPlaybackStatusControl.ScreenshotFolderRequested += (_, _) => _ = OpenScreenshotFolderAsync();
        _modernPlaybackStatusControl.RechargeRequested += (_, _) =>
        {
            // Closes the status page before moving to the purchase page, so the purchase page is
            // not covered by it.
            ModernPlayerShell.ClosePlaybackStatusPage();
            NavigateToPurchase(null);
        };
        _modernPlaybackStatusControl.VideoFailed += (_, args) => _ = HandleVideoPlaybackFailureAsync(args.Exception);
        _modernPlaybackStatusControl.VolumeChanged += (_, args) => ApplyModernVolume(args.IntValue);
        _modernPlaybackStatusControl.MutedChanged += (_, args) => ApplyModernMuted(args.BoolValue);
        _modernPlaybackStatusControl.ExperimentalAudioModeChanged += (_, args) => ToggleAudioMode(args.BoolValue);
        _modernPlaybackStatusControl.MonoAudioModeChanged += (_, args) => ToggleMonoAudio(args.BoolValue);
        ModernPlayerShell.PlaybackStatusContent = _modernPlaybackStatusControl;
        ModernPlayerShell.PlaybackRequested += ModernPlayerShell_PlaybackRequested;
        ModernPlayerShell.CommonAddressesRequested += ModernPlayerShell_CommonAddressesRequested;
        ModernPlayerShell.PasteRequested += ModernPlayerShell_PasteRequested;
        ModernPlayerShell.PauseResumeRequested += (_, _) => _ = TogglePauseResumeAsync();
        ModernPlayerShell.MuteRequested += (_, _) => ToggleModernMute();
        ModernPlayerShell.PreviousCommonAddressRequested += (_, _) => StartCommonAddressNavigation(-1);
        ModernPlayerShell.NextCommonAddressRequested += (_, _) => StartCommonAddressNavigation(1);
        // The shell reports volume as a double, which is rounded before clamping.
        ModernPlayerShell.VolumeChanged += (_, args) => ApplyModernVolume((int)Math.Round(args.VolumePercent));
        ModernPlayerShell.NavigationRequested += ModernPlayerShell_NavigationRequested;
    }

    private void AttachPageContentToModernShell()
    {
        // Makes the method run once. The flag is set only at the end, so a throw from DetachPage
        // leaves it false and a later call tries again.
        if (_pageContentAttached)
        {
            return;
        }

        // The source pages remain the only page owners while their controls stay
        // alive.  Detach them from both the optional legacy host and the shell's
        // original page before exposing them through the shell.
        if (ShellNavigationView.Content is Panel legacyPageHost)
        {
            // Removal from a panel that does not hold the page is a no-op, so all pages can be
            // removed unconditionally.
            legacyPageHost.Children.Remove(PlaybackPage);
            legacyPageHost.Children.Remove(AccountPage);
            legacyPageHost.Children.Remove(LicensePage);
            legacyPageHost.Children.Remove(PromotionCenter);
            legacyPageHost.Children.Remove(MyOrdersCenter);
            legacyPageHost.Children.Remove(BalanceCenter);
            legacyPageHost.Children.Remove(SettingsPage);
            legacyPageHost.Children.Remove(AboutPage);
        }

        // Frees the notice cards and the playback page from whatever parent they currently have.
        DetachPage(TrialBanner);
        DetachPage(ClipboardSuggestionCard);
        DetachPage(RecentHistoryCard);
        DetachPage(AnnouncementCard);
        DetachPage(PlaybackPage);

        // The shell exposes discovery notices as one plugin section rather than
        // independent banner rows.
        if (PlaybackPage.Content is Panel sourcePlaybackHost)
        {
            sourcePlaybackHost.Children.Remove(TrialBanner);
            sourcePlaybackHost.Children.Remove(ClipboardSuggestionCard);
            sourcePlaybackHost.Children.Remove(RecentHistoryCard);
            sourcePlaybackHost.Children.Remove(AnnouncementCard);
        }

        // Groups the trial banner and clipboard suggestion into one stacked section with 12-pixel
        // spacing.
        var discoveryNotices = new StackPanel { Spacing = 12 };
        discoveryNotices.Children.Add(TrialBanner);
        discoveryNotices.Children.Add(ClipboardSuggestionCard);
        ModernPlayerShell.DiscoveryNoticeContent = discoveryNotices;
        ModernPlayerShell.RecentPlaybackContent = RecentHistoryCard;
        ModernPlayerShell.AnnouncementContent = AnnouncementCard;

        // Re-enter after Detach: plugin content properties are themselves XAML
        // parents, so transferring directly can leave both hosts holding the page.
        AttachPage(LicensePage, () => ModernPlayerShell.MembershipContent == LicensePage, () => ModernPlayerShell.MembershipContent = LicensePage);
        AttachPage(PromotionCenter, () => ModernPlayerShell.PromotionContent == PromotionCenter, () => ModernPlayerShell.PromotionContent = PromotionCenter);
        AttachPage(MyOrdersCenter, () => ModernPlayerShell.OrdersContent == MyOrdersCenter, () => ModernPlayerShell.OrdersContent = MyOrdersCenter);
        AttachPage(BalanceCenter, () => ModernPlayerShell.BalanceContent == BalanceCenter, () => ModernPlayerShell.BalanceContent = BalanceCenter);
        AttachPage(SettingsPage, () => ModernPlayerShell.SettingsContent == SettingsPage, () => ModernPlayerShell.SettingsContent = SettingsPage);
        AttachPage(AccountPage, () => ModernPlayerShell.AccountContent == AccountPage, () => ModernPlayerShell.AccountContent = AccountPage);
        AttachPage(AboutPage, () => ModernPlayerShell.HelpContent == AboutPage, () => ModernPlayerShell.HelpContent = AboutPage);

        void DetachPage(UIElement page)
        {
            // Non-FrameworkElement pages and pages without a parent need no detaching.
            if (page is not FrameworkElement element || element.Parent is not { } parent)
            {
                return;
            }

            switch (parent)
            {
                case Panel panel:
                    panel.Children.Remove(page);
                    return;
                // A ContentControl or Border is cleared only when the page is its direct content.
                // A mismatch falls through to the throw.
                case ContentControl content when content.Content == page:
                    content.Content = null;
                    return;
                case Border border when border.Child == page:
                    border.Child = null;
                    return;
            }

            // Any other parent type cannot be detached generically, so it fails loudly instead of
            // leaving the page with two parents.
            throw new InvalidOperationException($"无法从父容器 {parent.GetType().FullName} 移除页面 {page.GetType().FullName}。");
        }

        void AttachPage(UIElement page, Func<bool> isCurrentContent, Action assign)
        {
            DetachPage(page);
            // Skips the assignment when the slot already holds this page.
            if (!isCurrentContent())
            {
                assign();
            }

            // The page is made visible whether it was newly assigned or already present.
            page.Visibility = Visibility.Visible;
        }

        _pageContentAttached = true;
    }

    private void EnsureModernShellVisible()
    {
        // The shell replaces both the legacy navigation view and the login page, and it opens on
        // the page recorded in _currentPage.
        ModernPlayerShell.Visibility = Visibility.Visible;
        ShellNavigationView.Visibility = Visibility.Collapsed;
        LoginPage.Visibility = Visibility.Collapsed;
        ModernPlayerShell.NavigateTo(GetModernPage(_currentPage));
    }

    /// <summary>
    /// Inverse of the mapping in ModernPlayerShell_NavigationRequested. For example, "About" maps
    /// to Help and Help maps back to "About".
    /// </summary>
    private static PlayerShellPage GetModernPage(string page) => page switch
    {
        "Playback" => PlayerShellPage.Discovery,
        "License" => PlayerShellPage.Membership,
        "Orders" => PlayerShellPage.Orders,
        "Balance" => PlayerShellPage.Balance,
        "Promotion" => PlayerShellPage.Promotion,
        "Settings" => PlayerShellPage.Settings,
        "Account" => PlayerShellPage.Account,
        "About" => PlayerShellPage.Help,
        _ => PlayerShellPage.Discovery
    };

    private void ModernPlayerShell_PlaybackRequested(object? sender, PlaybackRequestedEventArgs args)
    {
        // Copies the shell's request into the legacy address box and checkbox before opening, so
        // StartOpen reads the same values.
        SetPlaybackAddress(args.Address);
        SaveCommonAddressCheckBox.IsChecked = args.SaveToCommonAddress;
        TrackEvent("playback_clicked", null);
        StartOpen(null, args.IncludeVideo);
    }

    private void ModernPlayerShell_CommonAddressesRequested(object? sender, EventArgs args)
    {
        StartCommonAddresses();
    }

    private void ModernPlayerShell_PasteRequested(object? sender, EventArgs args)
    {
        _ = PasteClipboardForModernUiAsync();
    }

    private async Task PasteClipboardForModernUiAsync()
    {
        // After the paste completes, the text box value is copied back, so the shell shows the
        // pasted address.
        await PasteClipboardUrlAsync(openImmediately: true);
        ModernPlayerShell.Address = UrlTextBox.Text;
    }

    private void ModernPlayerShell_NavigationRequested(object? sender, PlayerShellNavigationEventArgs args)
    {
        _currentPage = args.Page switch
        {
            PlayerShellPage.Discovery => "Playback",
            PlayerShellPage.Membership => "License",
            PlayerShellPage.Orders => "Orders",
            PlayerShellPage.Balance => "Balance",
            PlayerShellPage.Promotion => "Promotion",
            PlayerShellPage.Settings => "Settings",
            PlayerShellPage.Account => "Account",
            PlayerShellPage.Help => "About",
            _ => "Playback"
        };
        ReloadPageData(args.Page);
    }

    /// <summary>
    /// Only the promotion, order and balance pages refresh on navigation, without awaiting the
    /// refresh. Other pages keep their current data.
    /// </summary>
    private void ReloadPageData(PlayerShellPage page)
    {
        if (page == PlayerShellPage.Promotion)
        {
            _ = PromotionCenter.RefreshAsync();
        }

        if (page == PlayerShellPage.Orders)
        {
            _ = MyOrdersCenter.RefreshAsync();
        }

        if (page == PlayerShellPage.Balance)
        {
            _ = BalanceCenter.RefreshAsync();
        }
    }

    private void ApplyModernVolume(int percent)
    {
        // Clamps out-of-range input: 130 becomes 100 and -5 becomes 0.
        _playerVolumePercent = Math.Clamp(percent, 0, 100);
        _coordinator.SetVolume(_playerVolumePercent);
        VolumeSlider.Value = _playerVolumePercent;
        VolumeValueText.Text = $"{_playerVolumePercent}%";
        // Raising the volume above zero while muted also unmutes. Setting it to zero leaves the
        // mute state unchanged.
        if (_playerVolumePercent > 0 && _playerMuted)
        {
            ApplyModernMuted(muted: false);
        }

        SynchronizeModernPlaybackSettings();
    }

    private void ApplyModernMuted(bool muted)
    {
        // The flag is stored before the coordinator call, so the later sync pushes the new mute
        // value.
        _playerMuted = muted;
        _coordinator.SetMuted(muted);
        MuteButton.Content = muted ? "取消静音" : "静音";
        // A muted state uses the primary button style, so the active mute stands out.
        MuteButton.Style = (Style)Application.Current.Resources[muted
            ? "BelvoDexPrimaryButtonStyle"
            : "BelvoDexSecondaryButtonStyle"];

        SynchronizeModernPlaybackSettings();
    }

    private void SynchronizeModernPlaybackSettings()
    {
        // Does nothing until the status control and its view model exist.
        _modernPlaybackStatusControl?.ViewModel?.SynchronizeAudioSettings(
            _experimentalAudioMode,
            _experimentalMonoAudio,
            _playerVolumePercent,
            _playerMuted,
            _playerSpeed);
    }

    private void ToggleModernMute()
    {
        // Flips mute, then repaints the shell from the cached snapshot. Active means any state
        // except Idle or Failed, and the final flag is false only for calendar billing.
        ApplyModernMuted(!_playerMuted);
        PlaybackState state = _latestPlaybackSnapshot.State;
        ModernPlayerShell.SetPlaybackPresentation(
            _currentPlaybackTitle,
            _latestPlaybackSnapshot.Message,
            _latestPlaybackSnapshot.CanPause,
            state is not (PlaybackState.Idle or PlaybackState.Failed),
            state == PlaybackState.Paused,
            _playerMuted,
            _playerVolumePercent,
            GetPlaybackLevel(_latestPlaybackSnapshot),
            _latestPlaybackSnapshot.BillingMode != PlaybackBillingMode.Calendar);
    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        // Prefers the playback page width once it is laid out, and otherwise uses the new root
        // size.
        ApplyResponsiveLayout(PlaybackPage.ActualWidth > 0 ? PlaybackPage.ActualWidth : args.NewSize.Width);
    }

    private void ApplyResponsiveLayout(double contentWidth)
    {
        // A zero or negative width, for example before layout, leaves the current layout mode as
        // it is.
        if (contentWidth <= 0)
        {
            return;
        }

        _layoutMode = PlayerUiPolicy.GetLayoutMode(contentWidth);
        LicenseStatusExpiryText.Visibility = Visibility.Visible;
    }

    private void RecentHistoryPanel_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        ArrangeRecentHistoryItems(args.NewSize.Width);
    }

    private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignores the event during construction, when the sender is not a ComboBox, or when the
        // tag is not a string. A tag that fails to parse is also ignored; parsing ignores case, so
        // "dark" becomes Dark.
        if (_ignoreThemeSelection ||
            sender is not ComboBox comboBox ||
            comboBox.SelectedItem is not ComboBoxItem { Tag: string rawPreference } ||
            !Enum.TryParse(rawPreference, ignoreCase: true, out ThemePreference preference))
        {
            return;
        }

        ApplyThemePreference(preference);
    }
}
