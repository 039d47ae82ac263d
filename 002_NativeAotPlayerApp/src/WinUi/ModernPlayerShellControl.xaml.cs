/*
 * Hosts a media player shell: page navigation, an address entry area, a player bar, a playback
 * status panel that slides up over the page, and an authorization card with an account menu. The
 * host pushes state in through dependency properties and setter methods, and the control reports
 * user intent by raising events rather than acting on it. Each property change goes through a
 * static callback into an Update method. Those methods return early while their named elements are
 * unavailable, so the Loaded handler runs them all again. Two flags stop feedback loops: one while
 * the navigation selection is synced from SelectedPage, one while playback values are written into
 * the slider.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace NativeAotPlayer.App.WinUi;

public sealed partial class ModernPlayerShellControl : UserControl
{
    /// <summary>
    /// Defaults to Discovery. Each change runs UpdatePageSelection, which syncs the navigation view
    /// and shows only the matching page.
    /// </summary>
    public static readonly DependencyProperty SelectedPageProperty =
        DependencyProperty.Register(
            nameof(SelectedPage),
            typeof(PlayerShellPage),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(PlayerShellPage.Discovery, OnSelectedPageChanged));

    /// <summary>
    /// The default matches the placeholder used by SetPlaybackPresentation and
    /// UpdatePlaybackPresentation for blank titles. Every playback property shares one callback
    /// that repaints the whole player bar, not just the value that changed.
    /// </summary>
    public static readonly DependencyProperty PlaybackTitleProperty =
        DependencyProperty.Register(
            nameof(PlaybackTitle),
            typeof(string),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata("暂无播放", OnPlaybackPresentationChanged));

    public static readonly DependencyProperty PlaybackStatusProperty =
        DependencyProperty.Register(
            nameof(PlaybackStatus),
            typeof(string),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata("等待播放", OnPlaybackPresentationChanged));

    public static readonly DependencyProperty PlaybackIsPausedProperty =
        DependencyProperty.Register(
            nameof(PlaybackIsPaused),
            typeof(bool),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(false, OnPlaybackPresentationChanged));

    public static readonly DependencyProperty PlaybackCanPauseProperty =
        DependencyProperty.Register(
            nameof(PlaybackCanPause),
            typeof(bool),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(false, OnPlaybackPresentationChanged));

    /// <summary>
    /// Defaults to true, so the main player button acts as pause/resume until the host says billing
    /// is not timed. When false, that button becomes a mute toggle.
    /// </summary>
    public static readonly DependencyProperty PlaybackIsTimedBillingProperty =
        DependencyProperty.Register(
            nameof(PlaybackIsTimedBilling),
            typeof(bool),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(true, OnPlaybackPresentationChanged));

    public static readonly DependencyProperty PlaybackCanStopProperty =
        DependencyProperty.Register(
            nameof(PlaybackCanStop),
            typeof(bool),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(false, OnPlaybackPresentationChanged));

    public static readonly DependencyProperty PlaybackIsMutedProperty =
        DependencyProperty.Register(
            nameof(PlaybackIsMuted),
            typeof(bool),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(false, OnPlaybackPresentationChanged));

    /// <summary>
    /// The CLR setter clamps to 0–100, but a value set through SetValue or a binding skips that
    /// setter. UpdatePlaybackPresentation clamps again before writing it to the slider.
    /// </summary>
    public static readonly DependencyProperty VolumePercentProperty =
        DependencyProperty.Register(
            nameof(VolumePercent),
            typeof(double),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(100d, OnPlaybackPresentationChanged));

    public static readonly DependencyProperty PlaybackLevelProperty =
        DependencyProperty.Register(
            nameof(PlaybackLevel),
            typeof(double),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(0d, OnPlaybackPresentationChanged));

    /// <summary>
    /// Content slots: null means the slot shows its built-in default element. All eleven slot
    /// properties share OnContentSlotChanged, which re-evaluates every slot at once.
    /// </summary>
    public static readonly DependencyProperty RecentPlaybackContentProperty =
        DependencyProperty.Register(
            nameof(RecentPlaybackContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty DiscoveryNoticeContentProperty =
        DependencyProperty.Register(
            nameof(DiscoveryNoticeContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty AnnouncementContentProperty =
        DependencyProperty.Register(
            nameof(AnnouncementContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty PlaybackStatusContentProperty =
        DependencyProperty.Register(
            nameof(PlaybackStatusContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty MembershipContentProperty =
        DependencyProperty.Register(
            nameof(MembershipContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty OrdersContentProperty =
        DependencyProperty.Register(
            nameof(OrdersContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty BalanceContentProperty =
        DependencyProperty.Register(
            nameof(BalanceContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty PromotionContentProperty =
        DependencyProperty.Register(
            nameof(PromotionContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty SettingsContentProperty =
        DependencyProperty.Register(
            nameof(SettingsContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty AccountContentProperty =
        DependencyProperty.Register(
            nameof(AccountContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    public static readonly DependencyProperty HelpContentProperty =
        DependencyProperty.Register(
            nameof(HelpContent),
            typeof(object),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(null, OnContentSlotChanged));

    /// <summary>
    /// Opens or closes AccountMenu at the authorization card through OnAccountMenuVisibleChanged.
    /// </summary>
    public static readonly DependencyProperty IsAccountMenuVisibleProperty =
        DependencyProperty.Register(
            nameof(IsAccountMenuVisible),
            typeof(bool),
            typeof(ModernPlayerShellControl),
            new PropertyMetadata(false, OnAccountMenuVisibleChanged));

    /// <summary>
    /// True while UpdatePlaybackPresentation writes into controls. It keeps
    /// VolumeSlider_ValueChanged from treating the programmatic slider value as a user change and
    /// re-raising VolumeChanged. It also blocks a nested repaint.
    /// </summary>
    private bool _updatingPresentation;
    /// <summary>
    /// True while UpdatePageSelection assigns ShellNavigation.SelectedItem. This makes
    /// ShellNavigation_SelectionChanged ignore that assignment instead of raising
    /// NavigationRequested again.
    /// </summary>
    private bool _suppressNavigationEvent;
    /// <summary>
    /// The target state of the status panel, not its current position. The close animation's
    /// Completed handler reads it, so a reopen during the close animation is not undone.
    /// </summary>
    private bool _playbackStatusPanelOpen;
    /// <summary>
    /// The last started panel animation. It is stopped before a new one starts, so two animations
    /// never drive the same transform.
    /// </summary>
    private Storyboard _playbackStatusPanelStoryboard;
    /// <summary>
    /// The tier and expiry flag are cached so the card can be repainted with new brushes on a theme
    /// change without the host calling SetAuthorizationStatus again.
    /// </summary>
    private AuthorizationStatusTier _authorizationTier = AuthorizationStatusTier.None;
    private bool _authorizationExpiringSoon;

    public ModernPlayerShellControl()
    {
        InitializeComponent();
        Loaded += ModernPlayerShellControl_Loaded;
        // Brushes here are looked up once by theme name and assigned in code, not bound as theme
        // resources. Without this handler, a light/dark switch would leave the card and mode badge
        // in the old theme's colours.
        ActualThemeChanged += (_, _) =>
        {
            ApplyAuthorizationTierVisuals();
            UpdateDiscoveryMediaModeVisuals();
        };
    }

    /// <summary>
    /// Reflects the discovery mode switch directly. It is the same value passed as the third
    /// argument of PlaybackRequestedEventArgs.
    /// </summary>
    public bool IncludeVideo => DiscoveryMediaModeSwitch.IsOn;

    /// <summary>
    /// Sets the card text at once, then stores tier and expiry so ApplyAuthorizationTierVisuals,
    /// and any later theme change, can choose the matching glyph and brushes.
    /// </summary>
    public void SetAuthorizationStatus(
        string account,
        string details,
        AuthorizationStatusTier tier = AuthorizationStatusTier.None,
        bool expiringSoon = false)
    {
        HeaderAuthorizationAccountText.Text = account;
        HeaderAuthorizationStatusText.Text = details;
        _authorizationTier = tier;
        _authorizationExpiringSoon = expiringSoon;
        ApplyAuthorizationTierVisuals();
    }

    private void ApplyAuthorizationTierVisuals()
    {
        // Returns without effect if any of the four elements is unavailable. Loaded calls this
        // method again, so the stored tier is applied then.
        if (AuthorizationStatusIcon is null
            || AuthorizationStatusIconBadge is null
            || AuthorizationStatusCard is null
            || HeaderAuthorizationStatusText is null)
        {
            return;
        }

        string glyph;
        string iconKey;
        string subtleKey;
        string surfaceKey;
        string textKey;
        bool accentBorder = false;

        // Maps the tier to a glyph and five theme brush keys. Example: Timed with expiringSoon
        // true picks the warning brushes, and Timed without it picks accent and secondary text.
        // Only Lifetime sets accentBorder.
        switch (_authorizationTier)
        {
            case AuthorizationStatusTier.Lifetime:
                glyph = "\uED01";
                iconKey = "BelvoDexPremiumBrush";
                subtleKey = "BelvoDexPremiumSubtleBrush";
                surfaceKey = "BelvoDexPremiumSubtleBrush";
                textKey = "BelvoDexPremiumBrush";
                accentBorder = true;
                break;
            case AuthorizationStatusTier.Activity:
                glyph = "\uE823";
                iconKey = "BelvoDexSuccessBrush";
                subtleKey = "BelvoDexSuccessSubtleBrush";
                surfaceKey = "BelvoDexAccentSubtleBrush";
                textKey = "BelvoDexSuccessBrush";
                break;
            case AuthorizationStatusTier.Calendar:
                glyph = "\uE787";
                iconKey = "BelvoDexSuccessBrush";
                subtleKey = "BelvoDexSuccessSubtleBrush";
                surfaceKey = "BelvoDexAccentSubtleBrush";
                textKey = "BelvoDexSuccessBrush";
                break;
            case AuthorizationStatusTier.Timed:
                if (_authorizationExpiringSoon)
                {
                    glyph = "\uE823";
                    iconKey = "BelvoDexWarningBrush";
                    subtleKey = "BelvoDexWarningSubtleBrush";
                    surfaceKey = "BelvoDexAccentSubtleBrush";
                    textKey = "BelvoDexWarningBrush";
                }
                else
                {
                    glyph = "\uE823";
                    iconKey = "BelvoDexAccentBrush";
                    subtleKey = "BelvoDexSurfaceSubtleBrush";
                    surfaceKey = "BelvoDexAccentSubtleBrush";
                    textKey = "BelvoDexTextSecondaryBrush";
                }
                break;
            // Covers None and any other tier value: the neutral glyph with tertiary and secondary
            // text brushes.
            default:
                glyph = "\uE77B";
                iconKey = "BelvoDexTextTertiaryBrush";
                subtleKey = "BelvoDexSurfaceSubtleBrush";
                surfaceKey = "BelvoDexAccentSubtleBrush";
                textKey = "BelvoDexTextSecondaryBrush";
                break;
        }

        AuthorizationStatusIcon.Glyph = glyph;
        AuthorizationStatusIcon.Foreground = ResolveThemeBrush(iconKey);
        AuthorizationStatusIconBadge.Background = ResolveThemeBrush(subtleKey);
        AuthorizationStatusCard.Background = ResolveThemeBrush(surfaceKey);
        HeaderAuthorizationStatusText.Foreground = ResolveThemeBrush(textKey);
        // Lifetime gets a 1-pixel border in the premium brush. Every other tier gets zero
        // thickness and a transparent brush, so no stale border stays from a previous tier.
        AuthorizationStatusCard.BorderThickness = new Thickness(accentBorder ? 1 : 0);
        AuthorizationStatusCard.BorderBrush = accentBorder
            ? ResolveThemeBrush("BelvoDexPremiumBrush")
            : new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
    }

    /// <summary>
    /// Lookup order: the application theme dictionary for the current theme, then the merged
    /// dictionaries' theme dictionaries, then a direct key lookup on the application resources.
    /// ActualTheme Dark maps to "Dark", and anything else maps to "Light".
    /// </summary>
    private Brush ResolveThemeBrush(string key)
    {
        var resources = Application.Current?.Resources;
        if (resources is not null)
        {
            var themeKey = ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
            if (TryGetThemedBrush(resources, themeKey, key, out var themed))
            {
                return themed;
            }
            if (resources.TryGetValue(key, out var value)
                && value is Brush brush)
            {
                return brush;
            }
        }

        // A missing key, or a missing Application.Current, yields a transparent brush rather than
        // an exception, so the element simply draws nothing.
        return new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
    }

    /// <summary>
    /// Searches the top-level ThemeDictionaries first, then each merged dictionary's
    /// ThemeDictionaries in order, and returns the first Brush found. Merged dictionaries nested
    /// deeper than one level are not searched here.
    /// </summary>
    private static bool TryGetThemedBrush(
        ResourceDictionary resources,
        string themeKey,
        string resourceKey,
        out Brush value)
    {
        if (resources.ThemeDictionaries.TryGetValue(themeKey, out var themeObject)
            && themeObject is ResourceDictionary themeDictionary
            && themeDictionary.TryGetValue(resourceKey, out var localValue)
            && localValue is Brush localBrush)
        {
            value = localBrush;
            return true;
        }

        foreach (var merged in resources.MergedDictionaries)
        {
            if (merged.ThemeDictionaries.TryGetValue(themeKey, out var mergedThemeObject)
                && mergedThemeObject is ResourceDictionary mergedDictionary
                && mergedDictionary.TryGetValue(resourceKey, out var mergedValue)
                && mergedValue is Brush mergedBrush)
            {
                value = mergedBrush;
                return true;
            }
        }

        // On failure the out value is a transparent brush. ResolveThemeBrush only uses it when the
        // method returns true.
        value = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        return false;
    }

    /// <summary>
    /// Marks the press handled so it does not bubble to parent handlers. A press while Membership
    /// is already selected does nothing. Otherwise it selects Membership and raises
    /// NavigationRequested once. The page change runs UpdatePageSelection under suppression, so the
    /// navigation view does not raise a second event.
    /// </summary>
    private void AuthorizationStatusCard_PointerPressed(object sender, PointerRoutedEventArgs args)
    {
        args.Handled = true;
        if (SelectedPage == PlayerShellPage.Membership)
        {
            return;
        }

        SelectedPage = PlayerShellPage.Membership;
        NavigationRequested?.Invoke(this, new PlayerShellNavigationEventArgs(PlayerShellPage.Membership));
    }

    /// <summary>
    /// The control only raises these events. The host decides how to play, paste, mute or navigate,
    /// and pushes the outcome back through the properties and setters.
    /// </summary>
    public event EventHandler<PlaybackRequestedEventArgs> PlaybackRequested;
    public event EventHandler PasteRequested;
    public event EventHandler CommonAddressesRequested;
    public event EventHandler PauseResumeRequested;
    public event EventHandler MuteRequested;
    public event EventHandler PreviousCommonAddressRequested;
    public event EventHandler NextCommonAddressRequested;
    public event EventHandler<PlayerShellVolumeChangedEventArgs> VolumeChanged;
    public event EventHandler<PlayerShellNavigationEventArgs> NavigationRequested;
    public event EventHandler AccountSwitchRequested;

    public PlayerShellPage SelectedPage
    {
        get => (PlayerShellPage)GetValue(SelectedPageProperty);
        set => SetValue(SelectedPageProperty, value);
    }

    public string PlaybackTitle
    {
        get => (string)GetValue(PlaybackTitleProperty);
        set => SetValue(PlaybackTitleProperty, value);
    }

    public string PlaybackStatus
    {
        get => (string)GetValue(PlaybackStatusProperty);
        set => SetValue(PlaybackStatusProperty, value);
    }

    public bool PlaybackIsPaused
    {
        get => (bool)GetValue(PlaybackIsPausedProperty);
        set => SetValue(PlaybackIsPausedProperty, value);
    }

    public bool PlaybackCanPause
    {
        get => (bool)GetValue(PlaybackCanPauseProperty);
        set => SetValue(PlaybackCanPauseProperty, value);
    }

    public bool PlaybackIsTimedBilling
    {
        get => (bool)GetValue(PlaybackIsTimedBillingProperty);
        set => SetValue(PlaybackIsTimedBillingProperty, value);
    }

    public bool PlaybackCanStop
    {
        get => (bool)GetValue(PlaybackCanStopProperty);
        set => SetValue(PlaybackCanStopProperty, value);
    }

    public bool PlaybackIsMuted
    {
        get => (bool)GetValue(PlaybackIsMutedProperty);
        set => SetValue(PlaybackIsMutedProperty, value);
    }

    public double VolumePercent
    {
        get => (double)GetValue(VolumePercentProperty);
        set => SetValue(VolumePercentProperty, Math.Clamp(value, 0, 100));
    }

    public double PlaybackLevel
    {
        get => (double)GetValue(PlaybackLevelProperty);
        set => SetValue(PlaybackLevelProperty, Math.Clamp(value, 0, 100));
    }

    /// <summary>
    /// A null value is stored as an empty string, so ResolveAndPlayButton_Click can call Trim on
    /// the getter's result without a null check.
    /// </summary>
    public string Address
    {
        get => AddressTextBox.Text;
        set => AddressTextBox.Text = value ?? string.Empty;
    }

    public bool SaveToCommonAddress
    {
        // An indeterminate check box reads as false.
        get => SaveToCommonAddressCheckBox.IsChecked ?? false;
        set => SaveToCommonAddressCheckBox.IsChecked = value;
    }

    public object RecentPlaybackContent
    {
        get => GetValue(RecentPlaybackContentProperty);
        set => SetValue(RecentPlaybackContentProperty, value);
    }

    public object DiscoveryNoticeContent
    {
        get => GetValue(DiscoveryNoticeContentProperty);
        set => SetValue(DiscoveryNoticeContentProperty, value);
    }

    public object AnnouncementContent
    {
        get => GetValue(AnnouncementContentProperty);
        set => SetValue(AnnouncementContentProperty, value);
    }

    public object PlaybackStatusContent
    {
        get => GetValue(PlaybackStatusContentProperty);
        set => SetValue(PlaybackStatusContentProperty, value);
    }

    public object MembershipContent
    {
        get => GetValue(MembershipContentProperty);
        set => SetValue(MembershipContentProperty, value);
    }

    public object OrdersContent
    {
        get => GetValue(OrdersContentProperty);
        set => SetValue(OrdersContentProperty, value);
    }

    public object BalanceContent
    {
        get => GetValue(BalanceContentProperty);
        set => SetValue(BalanceContentProperty, value);
    }

    public object PromotionContent
    {
        get => GetValue(PromotionContentProperty);
        set => SetValue(PromotionContentProperty, value);
    }

    public object SettingsContent
    {
        get => GetValue(SettingsContentProperty);
        set => SetValue(SettingsContentProperty, value);
    }

    public object AccountContent
    {
        get => GetValue(AccountContentProperty);
        set => SetValue(AccountContentProperty, value);
    }

    public object HelpContent
    {
        get => GetValue(HelpContentProperty);
        set => SetValue(HelpContentProperty, value);
    }

    /// <summary>
    /// Shows the account menu at the authorization card. Closing the menu sets this back to false,
    /// so a toggle bound TwoWay follows the menu.
    /// </summary>
    public bool IsAccountMenuVisible
    {
        get => (bool)GetValue(IsAccountMenuVisibleProperty);
        set => SetValue(IsAccountMenuVisibleProperty, value);
    }

    /// <summary>
    /// Changes the page programmatically without raising NavigationRequested. Only user actions in
    /// the navigation view or on the authorization card raise that event.
    /// </summary>
    public void NavigateTo(PlayerShellPage page)
    {
        SelectedPage = page;
    }

    public void OpenPlaybackStatusPage()
    {
        SetPlaybackStatusPanelOpen(true);
    }

    public void ClosePlaybackStatusPage()
    {
        SetPlaybackStatusPanelOpen(false);
    }

    /// <summary>
    /// Blank or whitespace title and status become the same placeholders the properties default to.
    /// Each assignment that changes a value fires the shared callback, so the bar may repaint
    /// several times in one call. Volume and level are clamped to 0–100 by their setters.
    /// </summary>
    public void SetPlaybackPresentation(
        string title,
        string status,
        bool canPause,
        bool canStop,
        bool isPaused,
        bool isMuted,
        double volumePercent,
        double playbackLevel = 0,
        bool isTimedBilling = true)
    {
        PlaybackTitle = string.IsNullOrWhiteSpace(title) ? "暂无播放" : title;
        PlaybackStatus = string.IsNullOrWhiteSpace(status) ? "等待播放" : status;
        PlaybackCanPause = canPause;
        PlaybackCanStop = canStop;
        PlaybackIsPaused = isPaused;
        PlaybackIsMuted = isMuted;
        PlaybackIsTimedBilling = isTimedBilling;
        VolumePercent = volumePercent;
        PlaybackLevel = playbackLevel;
    }

    private static void OnSelectedPageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is ModernPlayerShellControl control)
        {
            control.UpdatePageSelection();
        }
    }

    private static void OnPlaybackPresentationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is ModernPlayerShellControl control)
        {
            control.UpdatePlaybackPresentation();
        }
    }

    private static void OnAccountMenuVisibleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not ModernPlayerShellControl control)
        {
            return;
        }

        // True shows the flyout anchored on the authorization card, and false hides it.
        if ((bool)args.NewValue)
        {
            control.AccountMenu.ShowAt(control.AuthorizationStatusCard);
        }
        else
        {
            control.AccountMenu.Hide();
        }
    }

    /// <summary>
    /// Light dismiss closes the menu without touching the property, so it is reset here. That keeps
    /// a two-way binding in step, and the resulting Hide call acts on a menu that is already
    /// closed.
    /// </summary>
    private void AccountMenu_Closed(object sender, object args)
    {
        IsAccountMenuVisible = false;
    }

    private void AccountSwitchMenuItem_Click(object sender, RoutedEventArgs args)
    {
        AccountSwitchRequested?.Invoke(this, EventArgs.Empty);
    }

    private static void OnContentSlotChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is ModernPlayerShellControl control)
        {
            control.UpdateContentSlots();
        }
    }

    /// <summary>
    /// Property callbacks that ran before the named elements existed returned early. Re-running
    /// every refresh here applies all the values set so far.
    /// </summary>
    private void ModernPlayerShellControl_Loaded(object sender, RoutedEventArgs args)
    {
        UpdateContentSlots();
        UpdatePlaybackPresentation();
        UpdatePageSelection();
        ApplyAuthorizationTierVisuals();
        UpdateDiscoveryMediaModeVisuals();
    }

    /// <summary>
    /// Ignores changes made by UpdatePageSelection, items without a string Tag, and tags that do
    /// not parse to PlayerShellPage. Example: an item tagged "Orders" selects
    /// PlayerShellPage.Orders.
    /// </summary>
    private void ShellNavigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (_suppressNavigationEvent
            || args.SelectedItem is not NavigationViewItem item
            || item.Tag is not string tag
            || !Enum.TryParse<PlayerShellPage>(tag, out var page))
        {
            return;
        }

        // Setting SelectedPage runs UpdatePageSelection, which selects the same item again under
        // suppression and toggles page visibility. Only then is the host told.
        SelectedPage = page;
        NavigationRequested?.Invoke(this, new PlayerShellNavigationEventArgs(page));
    }

    private void UpdatePageSelection()
    {
        if (ShellNavigation is null)
        {
            return;
        }

        _suppressNavigationEvent = true;
        try
        {
            // Searches menu and footer items and selects the first whose Tag parses to the current
            // page. If none matches, the navigation highlight is left as it was, but page
            // visibility below is still updated.
            foreach (var item in ShellNavigation.MenuItems.Concat(ShellNavigation.FooterMenuItems).OfType<NavigationViewItem>())
            {
                if (item.Tag is not string tag
                    || !Enum.TryParse<PlayerShellPage>(tag, out var page)
                    || page != SelectedPage)
                {
                    continue;
                }

                ShellNavigation.SelectedItem = item;
                break;
            }
        }
        finally
        {
            _suppressNavigationEvent = false;
        }

        // At most one page area is visible: the built-in Discovery page or one of the content
        // slots. The playback status panel is an overlay and is not switched here.
        DiscoveryPage.Visibility = SelectedPage == PlayerShellPage.Discovery
            ? Visibility.Visible
            : Visibility.Collapsed;
        MembershipPageSlot.Visibility = SelectedPage == PlayerShellPage.Membership
            ? Visibility.Visible
            : Visibility.Collapsed;
        OrdersPageSlot.Visibility = SelectedPage == PlayerShellPage.Orders
            ? Visibility.Visible
            : Visibility.Collapsed;
        BalancePageSlot.Visibility = SelectedPage == PlayerShellPage.Balance
            ? Visibility.Visible
            : Visibility.Collapsed;
        PromotionPageSlot.Visibility = SelectedPage == PlayerShellPage.Promotion
            ? Visibility.Visible
            : Visibility.Collapsed;
        SettingsPageSlot.Visibility = SelectedPage == PlayerShellPage.Settings
            ? Visibility.Visible
            : Visibility.Collapsed;
        AccountPageSlot.Visibility = SelectedPage == PlayerShellPage.Account
            ? Visibility.Visible
            : Visibility.Collapsed;
        HelpPageSlot.Visibility = SelectedPage == PlayerShellPage.Help
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns while elements are unavailable, or when already inside a repaint, so writes
    /// triggered from within cannot recurse.
    /// </summary>
    private void UpdatePlaybackPresentation()
    {
        if (CurrentTitleText is null || _updatingPresentation)
        {
            return;
        }

        _updatingPresentation = true;
        try
        {
            var title = string.IsNullOrWhiteSpace(PlaybackTitle) ? "暂无播放" : PlaybackTitle;
            var status = string.IsNullOrWhiteSpace(PlaybackStatus) ? "等待播放" : PlaybackStatus;
            CurrentTitleText.Text = title;
            CurrentStatusText.Text = status;
            FullPagePlaybackTitleText.Text = title;
            var timedBilling = PlaybackIsTimedBilling;
            // The main button has two roles. With timed billing it pauses or resumes, and the icon
            // shows the action it will take. Without timed billing it toggles mute. Example:
            // timedBilling false and muted true show the Mute symbol with the unmute label.
            PauseResumeIcon.Symbol = timedBilling
                ? (PlaybackIsPaused ? Symbol.Play : Symbol.Pause)
                : (PlaybackIsMuted ? Symbol.Mute : Symbol.Volume);
            var pauseResumeName = timedBilling
                ? (PlaybackIsPaused ? "继续播放" : "暂停播放")
                : (PlaybackIsMuted ? "取消静音" : "静音");
            AutomationProperties.SetName(PauseResumeButton, pauseResumeName);
            // The tooltip text changes with the same two roles, explaining how pausing or muting
            // relates to billing in each mode.
            ToolTipService.SetToolTip(PauseResumeButton, timedBilling
                ? (PlaybackIsPaused ? "继续播放，恢复计时扣减" : "暂停播放，暂停期间不计费")
                : (PlaybackIsMuted ? "取消静音，恢复声音" : "静音 · 到期授权不按秒扣费，无需暂停"));
            // In timed mode a paused stream stays resumable even when PlaybackCanPause is false.
            // In untimed mode the button follows PlaybackCanStop.
            PauseResumeButton.IsEnabled = timedBilling
                ? (PlaybackCanPause || PlaybackIsPaused)
                : PlaybackCanStop;
            MuteIcon.Symbol = PlaybackIsMuted ? Symbol.Mute : Symbol.Volume;
            AutomationProperties.SetName(MuteButton, PlaybackIsMuted ? "取消静音" : "静音");
            // Written inside the _updatingPresentation guard, so the slider's ValueChanged handler
            // returns without raising VolumeChanged.
            VolumeSlider.Value = Math.Clamp(VolumePercent, 0, 100);
            PlaybackLevelBar.Value = Math.Clamp(PlaybackLevel, 0, 100);
        }
        finally
        {
            _updatingPresentation = false;
        }
    }

    /// <summary>
    /// Keeps enabled state, visible label, accessible name and tooltip on one string, so screen
    /// readers and tooltips match the label.
    /// </summary>
    public void SetPlaybackRequestState(bool enabled, string content)
    {
        ResolveAndPlayButton.IsEnabled = enabled;
        ResolveAndPlayButton.Content = content;
        AutomationProperties.SetName(ResolveAndPlayButton, content);
        ToolTipService.SetToolTip(ResolveAndPlayButton, content);
    }

    public void SetPlaybackRequestEnabled(bool enabled)
    {
        // Keeps the current label when it is a string. Otherwise it falls back to the default
        // label.
        SetPlaybackRequestState(enabled, ResolveAndPlayButton.Content as string ?? "打开并播放");
    }

    public void FocusAddress()
    {
        AddressTextBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// RecentPlaybackSlot stands in as the readiness check for all slot elements.
    /// </summary>
    private void UpdateContentSlots()
    {
        if (RecentPlaybackSlot is null)
        {
            return;
        }

        SetContentSlot(RecentPlaybackSlot, RecentPlaybackContent, RecentPlaybackDefault);
        SetContentSlot(DiscoveryNoticeSlot, DiscoveryNoticeContent, DiscoveryNoticeDefault);
        SetContentSlot(AnnouncementSlot, AnnouncementContent, AnnouncementDefault);
        SetContentSlot(PlaybackStatusContentSlot, PlaybackStatusContent, PlaybackStatusPageDefault);
        SetContentSlot(MembershipPageSlot, MembershipContent, MembershipPageDefault);
        SetContentSlot(OrdersPageSlot, OrdersContent, OrdersPageDefault);
        SetContentSlot(BalancePageSlot, BalanceContent, BalancePageDefault);
        SetContentSlot(PromotionPageSlot, PromotionContent, PromotionPageDefault);
        SetContentSlot(SettingsPageSlot, SettingsContent, SettingsPageDefault);
        SetContentSlot(AccountPageSlot, AccountContent, AccountPageDefault);
        SetContentSlot(HelpPageSlot, HelpContent, HelpPageDefault);
    }

    /// <summary>
    /// A null content value falls back to the slot's default element. The reference check skips
    /// reassigning content the slot already holds, so an unchanged element is not replaced.
    /// </summary>
    private static void SetContentSlot(ContentControl slot, object content, UIElement defaultContent)
    {
        var nextContent = content ?? defaultContent;
        if (!ReferenceEquals(slot.Content, nextContent))
        {
            slot.Content = nextContent;
        }
    }

    /// <summary>
    /// The address is trimmed first. An empty or whitespace-only entry only moves keyboard focus to
    /// the box and raises nothing. Otherwise the trimmed address, the save flag and the video
    /// switch state go out in one event.
    /// </summary>
    private void ResolveAndPlayButton_Click(object sender, RoutedEventArgs args)
    {
        var address = Address.Trim();
        if (address.Length == 0)
        {
            AddressTextBox.Focus(FocusState.Keyboard);
            return;
        }

        PlaybackRequested?.Invoke(this, new PlaybackRequestedEventArgs(address, SaveToCommonAddress, DiscoveryMediaModeSwitch.IsOn));
    }

    private void DiscoveryMediaModeSwitch_Toggled(object sender, RoutedEventArgs args)
    {
        UpdateDiscoveryMediaModeVisuals();
    }

    /// <summary>
    /// Runs on toggle, on load and on theme change, so badge text and brushes always match both the
    /// switch and the current theme.
    /// </summary>
    private void UpdateDiscoveryMediaModeVisuals()
    {
        if (DiscoveryMediaModeSwitch is null
            || DiscoveryModeBadge is null
            || DiscoveryModeBadgeText is null)
        {
            return;
        }

        if (DiscoveryMediaModeSwitch.IsOn)
        {
            DiscoveryModeBadgeText.Text = "超低延迟 · 音画全流";
            DiscoveryModeBadge.Background = ResolveThemeBrush("BelvoDexWarningSubtleBrush");
            DiscoveryModeBadgeText.Foreground = ResolveThemeBrush("BelvoDexWarningBrush");
        }
        else
        {
            DiscoveryModeBadgeText.Text = "仅音频 · 超低延迟";
            DiscoveryModeBadge.Background = ResolveThemeBrush("BelvoDexAccentSubtleBrush");
            DiscoveryModeBadgeText.Foreground = ResolveThemeBrush("BelvoDexAccentBrush");
        }
    }

    private void PasteAddressButton_Click(object sender, RoutedEventArgs args)
    {
        PasteRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CommonAddressesButton_Click(object sender, RoutedEventArgs args)
    {
        CommonAddressesRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mirrors the dual role set in UpdatePlaybackPresentation. In untimed mode this button and
    /// MuteButton both raise MuteRequested.
    /// </summary>
    private void PauseResumeButton_Click(object sender, RoutedEventArgs args)
    {
        if (PlaybackIsTimedBilling)
        {
            PauseResumeRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            MuteRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void MuteButton_Click(object sender, RoutedEventArgs args)
    {
        MuteRequested?.Invoke(this, EventArgs.Empty);
    }

    private void PreviousCommonAddressButton_Click(object sender, RoutedEventArgs args)
    {
        PreviousCommonAddressRequested?.Invoke(this, EventArgs.Empty);
    }

    private void NextCommonAddressButton_Click(object sender, RoutedEventArgs args)
    {
        NextCommonAddressRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Toggles from the stored target state, so a click during an animation reverses toward the
    /// other end.
    /// </summary>
    private void PlaybackSummaryButton_Click(object sender, RoutedEventArgs args)
    {
        SetPlaybackStatusPanelOpen(!_playbackStatusPanelOpen);
    }

    /// <summary>
    /// Walks from the tapped element up the visual tree to PlayerBar. A tap inside a button or
    /// slider is left to that control, and any other tap on the bar opens the status panel. A
    /// source that is not a DependencyObject also opens it.
    /// </summary>
    private void PlayerBar_Tapped(object sender, TappedRoutedEventArgs args)
    {
        if (args.OriginalSource is DependencyObject source)
        {
            for (var current = source; current is not null && current != PlayerBar; current = VisualTreeHelper.GetParent(current))
            {
                if (current is ButtonBase or Slider)
                {
                    return;
                }
            }
        }

        SetPlaybackStatusPanelOpen(true);
    }

    private void ClosePlaybackStatusButton_Click(object sender, RoutedEventArgs args)
    {
        SetPlaybackStatusPanelOpen(false);
    }

    /// <summary>
    /// Records the target state first, so a pending close completion can see it, then stops any
    /// running panel animation. The overlay must already use a TranslateTransform, or this throws.
    /// </summary>
    private void SetPlaybackStatusPanelOpen(bool isOpen)
    {
        _playbackStatusPanelOpen = isOpen;
        _playbackStatusPanelStoryboard?.Stop();

        if (PlaybackStatusPageOverlay.RenderTransform is not TranslateTransform transform)
        {
            throw new InvalidOperationException("Playback status panel transform is not configured.");
        }

        // The slide distance is the root grid's height with a floor of 320. Example: before layout
        // ActualHeight is 0, so the panel slides 320 pixels.
        var panelHeight = Math.Max(RootGrid.ActualHeight, 320);
        // On open the overlay is made visible and placed fully below before animating to 0. On
        // close it animates from wherever the transform currently is down to the panel height.
        if (isOpen)
        {
            PlaybackStatusPageOverlay.Visibility = Visibility.Visible;
            transform.Y = panelHeight;
        }

        // 280 ms with cubic ease-out: the motion starts fast and settles at the end.
        var animation = new DoubleAnimation
        {
            From = isOpen ? panelHeight : transform.Y,
            To = isOpen ? 0 : panelHeight,
            Duration = new Duration(TimeSpan.FromMilliseconds(280)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, transform);
        Storyboard.SetTargetProperty(animation, nameof(TranslateTransform.Y));

        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        if (!isOpen)
        {
            // After a close finishes, the overlay is collapsed and its offset reset, unless a
            // reopen has set the target state back to open in the meantime.
            storyboard.Completed += (_, _) =>
            {
                if (!_playbackStatusPanelOpen)
                {
                    transform.Y = 0;
                    PlaybackStatusPageOverlay.Visibility = Visibility.Collapsed;
                }
            };
        }

        _playbackStatusPanelStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Ignores values written by UpdatePlaybackPresentation. For a user change, assigning
    /// VolumePercent clamps it and repaints the bar, and the clamped value is what goes out in
    /// VolumeChanged.
    /// </summary>
    private void VolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs args)
    {
        if (_updatingPresentation)
        {
            return;
        }

        VolumePercent = args.NewValue;
        VolumeChanged?.Invoke(this, new PlayerShellVolumeChangedEventArgs(VolumePercent));
    }
}
