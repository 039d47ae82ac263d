/*
 * A two-segment on/off switch: two buttons sit over a track whose highlight pill is half the track
 * wide and slides to the active half. Every change to the five dependency properties, plus load,
 * theme change and enabled change, funnels into UpdateVisuals. UpdateVisuals rewrites labels,
 * icons, automation names, foreground brushes and opacity, then places the pill through
 * AnimateIndicator. Clicks go through SetValueFromUser, the one place that raises Toggled, so
 * setting IsOn from code updates the visuals but raises no event.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace NativeAotPlayer.App.WinUi;

public sealed partial class ModeSegmentedSwitch : UserControl
{
    /// <summary>
    /// Selected segment, where false means the Off half is active; like the other four properties,
    /// its change callback refreshes the visuals.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(
            nameof(IsOn),
            typeof(bool),
            typeof(ModeSegmentedSwitch),
            new PropertyMetadata(false, OnVisualPropertyChanged));

    /// <summary>
    /// Besides the visible Off label, this text becomes the automation name of OffButton.
    /// </summary>
    public static readonly DependencyProperty OffContentProperty =
        DependencyProperty.Register(
            nameof(OffContent),
            typeof(string),
            typeof(ModeSegmentedSwitch),
            new PropertyMetadata("关闭", OnVisualPropertyChanged));

    public static readonly DependencyProperty OnContentProperty =
        DependencyProperty.Register(
            nameof(OnContent),
            typeof(string),
            typeof(ModeSegmentedSwitch),
            new PropertyMetadata("开启", OnVisualPropertyChanged));

    /// <summary>
    /// An empty or null glyph collapses the icon instead of showing a blank one.
    /// </summary>
    public static readonly DependencyProperty OffIconGlyphProperty =
        DependencyProperty.Register(
            nameof(OffIconGlyph),
            typeof(string),
            typeof(ModeSegmentedSwitch),
            new PropertyMetadata(string.Empty, OnVisualPropertyChanged));

    public static readonly DependencyProperty OnIconGlyphProperty =
        DependencyProperty.Register(
            nameof(OnIconGlyph),
            typeof(string),
            typeof(ModeSegmentedSwitch),
            new PropertyMetadata(string.Empty, OnVisualPropertyChanged));

    public ModeSegmentedSwitch()
    {
        InitializeComponent();
        IsEnabledChanged += OnIsEnabledChanged;
        Loaded += OnLoaded;
        ActualThemeChanged += OnActualThemeChanged;

        // The pill needs the track's real width, which is known only after layout. This handler
        // resizes the pill and snaps it without animation, e.g. a 200-wide track gives a 100-wide
        // pill at X=100 when on and X=0 when off. A zero width is ignored.
        TrackGrid.SizeChanged += (s, e) =>
        {
            if (e.NewSize.Width > 0)
            {
                var halfWidth = e.NewSize.Width / 2.0;
                ActivePill.Width = halfWidth;
                PillTranslate.X = IsOn ? halfWidth : 0;
            }
        };
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public string OffContent
    {
        get => (string)GetValue(OffContentProperty);
        set => SetValue(OffContentProperty, value);
    }

    public string OnContent
    {
        get => (string)GetValue(OnContentProperty);
        set => SetValue(OnContentProperty, value);
    }

    public string OffIconGlyph
    {
        get => (string)GetValue(OffIconGlyphProperty);
        set => SetValue(OffIconGlyphProperty, value);
    }

    public string OnIconGlyph
    {
        get => (string)GetValue(OnIconGlyphProperty);
        set => SetValue(OnIconGlyphProperty, value);
    }

    public event RoutedEventHandler? Toggled;

    /// <summary>
    /// Shared by all five properties; it asks for animation only once the control is loaded, so
    /// values set during construction or XAML parsing apply instantly.
    /// </summary>
    private static void OnVisualPropertyChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        if (sender is ModeSegmentedSwitch control)
        {
            control.UpdateVisuals(animate: control.IsLoaded);
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        UpdateVisuals();
    }

    private void OnActualThemeChanged(FrameworkElement sender, object args)
    {
        UpdateVisuals();
    }

    private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        UpdateVisuals();
    }

    private void OffButton_Click(object sender, RoutedEventArgs args)
    {
        SetValueFromUser(false);
    }

    private void OnButton_Click(object sender, RoutedEventArgs args)
    {
        SetValueFromUser(true);
    }

    /// <summary>
    /// A click on the segment that is already active returns early, so Toggled fires only on a real
    /// change. Assigning IsOn runs the property callback first; the explicit animated refresh
    /// follows, and only then is Toggled raised, so handlers see the new value.
    /// </summary>
    private void SetValueFromUser(bool value)
    {
        if (value == IsOn)
        {
            return;
        }

        IsOn = value;
        UpdateVisuals(animate: true);
        Toggled?.Invoke(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Rebuilds every state-dependent visual from the current property values and only assigns
    /// values, so calling it repeatedly gives the same result.
    /// </summary>
    private void UpdateVisuals(bool animate = false)
    {
        // 在初始化组件阶段，事件可能在 StackPanel 等子元素被赋值之前触发，提前退出防止空引用。
        if (OffText == null || OnText == null || OffButton == null || OnButton == null)
        {
            return;
        }

        OffText.Text = OffContent;
        OnText.Text = OnContent;
        AutomationProperties.SetName(OffButton, OffContent);
        AutomationProperties.SetName(OnButton, OnContent);

        // 配置图标
        if (OffIcon != null)
        {
            if (!string.IsNullOrEmpty(OffIconGlyph))
            {
                OffIcon.Glyph = OffIconGlyph;
                OffIcon.Visibility = Visibility.Visible;
            }
            else
            {
                OffIcon.Visibility = Visibility.Collapsed;
            }
        }

        if (OnIcon != null)
        {
            if (!string.IsNullOrEmpty(OnIconGlyph))
            {
                OnIcon.Glyph = OnIconGlyph;
                OnIcon.Visibility = Visibility.Visible;
            }
            else
            {
                OnIcon.Visibility = Visibility.Collapsed;
            }
        }

        // 动态获取使用的画刷，并确保优先匹配当前实际主题，解决默认中性主题的颜色问题
        var activeBrush = GetLocalOrThemeBrush("SwitchActiveForeground");
        var inactiveBrush = GetLocalOrThemeBrush("SwitchInactiveForeground");

        // The active side gets the active brush and SemiBold, the other side the inactive brush
        // and Normal; e.g. with IsOn false, OffText is active and SemiBold. Brushes are looked up
        // on every call, so rerunning this after a theme change picks up the new colours.
        OffText.Foreground = IsOn ? inactiveBrush : activeBrush;
        OnText.Foreground = IsOn ? activeBrush : inactiveBrush;
        OffText.FontWeight = IsOn ? FontWeights.Normal : FontWeights.SemiBold;
        OnText.FontWeight = IsOn ? FontWeights.SemiBold : FontWeights.Normal;

        if (OffIcon != null)
        {
            OffIcon.Foreground = IsOn ? inactiveBrush : activeBrush;
        }

        if (OnIcon != null)
        {
            OnIcon.Foreground = IsOn ? activeBrush : inactiveBrush;
        }

        // A disabled control is dimmed as a whole to 0.56 opacity rather than restyling each part.
        Opacity = IsEnabled ? 1.0 : 0.56;
        AnimateIndicator(animate);
    }

    /// <summary>
    /// Sizes the pill to half the current track width and moves it to X=0 for off or X=half for on.
    /// With a zero width it returns and leaves placement to the SizeChanged handler.
    /// </summary>
    private void AnimateIndicator(bool animate)
    {
        if (TrackGrid == null || ActivePill == null || PillTranslate == null)
        {
            return;
        }

        var totalWidth = TrackGrid.ActualWidth;
        if (totalWidth <= 0)
        {
            return;
        }

        var halfWidth = totalWidth / 2.0;
        ActivePill.Width = halfWidth;
        var targetTranslate = IsOn ? halfWidth : 0;

        // Before load, or when no animation is asked for, the pill jumps straight to its target.
        if (!animate || !IsLoaded)
        {
            PillTranslate.X = targetTranslate;
            return;
        }

        // With only To set, the animation starts from the pill's current X, so a click during a
        // running slide continues from where the pill is. A fresh storyboard is built on each call
        // and no reference to it is kept.
        var animation = new DoubleAnimation
        {
            To = targetTranslate,
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };

        Storyboard.SetTarget(animation, PillTranslate);
        Storyboard.SetTargetProperty(animation, "X");

        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    /// <summary>
    /// Hover recolours only the inactive segment, so this reacts only while IsOn is true; the
    /// active segment keeps its active brush.
    /// </summary>
    private void OffButton_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (IsOn && OffText != null)
        {
            var hoverBrush = GetLocalOrThemeBrush("SwitchInactiveHoverForeground");
            OffText.Foreground = hoverBrush;
            if (OffIcon != null)
            {
                OffIcon.Foreground = hoverBrush;
            }
        }
    }

    /// <summary>
    /// Restores the inactive brush on exit. The IsOn check keeps this from overwriting the Off side
    /// if it became active while the pointer was over it.
    /// </summary>
    private void OffButton_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (IsOn && OffText != null)
        {
            var normalBrush = GetLocalOrThemeBrush("SwitchInactiveForeground");
            OffText.Foreground = normalBrush;
            if (OffIcon != null)
            {
                OffIcon.Foreground = normalBrush;
            }
        }
    }

    /// <summary>
    /// Mirror of the Off handlers for the On segment, acting only while IsOn is false.
    /// </summary>
    private void OnButton_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!IsOn && OnText != null)
        {
            var hoverBrush = GetLocalOrThemeBrush("SwitchInactiveHoverForeground");
            OnText.Foreground = hoverBrush;
            if (OnIcon != null)
            {
                OnIcon.Foreground = hoverBrush;
            }
        }
    }

    private void OnButton_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!IsOn && OnText != null)
        {
            var normalBrush = GetLocalOrThemeBrush("SwitchInactiveForeground");
            OnText.Foreground = normalBrush;
            if (OnIcon != null)
            {
                OnIcon.Foreground = normalBrush;
            }
        }
    }

    /// <summary>
    /// Resolves a brush by key, and the first match wins. The order is the control's theme
    /// dictionary for the current theme, then the control's own resources, then the app's theme
    /// dictionary, then each merged app dictionary's theme dictionary in order, then the app
    /// resources. If none match, it falls back to a near-black brush for the light theme or a
    /// near-white brush for the dark theme.
    /// </summary>
    private Brush GetLocalOrThemeBrush(string key)
    {
        // Only Dark maps to the Dark dictionary key; every other theme value is looked up under
        // Light.
        var currentTheme = ActualTheme == ElementTheme.Dark ? "Dark" : "Light";

        // 1. 优先匹配 Control 本地字典内当前主题的值
        if (Resources.ThemeDictionaries.TryGetValue(currentTheme, out var dictObj) &&
            dictObj is ResourceDictionary dict &&
            dict.TryGetValue(key, out var res) &&
            res is Brush b)
        {
            return b;
        }

        // 2. 退回使用 Control 本地的（无主题或非当前主题）值
        if (Resources.TryGetValue(key, out var localRes) && localRes is Brush localBrush)
        {
            return localBrush;
        }

        // 3. 退回到 App.Current.Resources 中优先当前主题匹配的值
        if (Microsoft.UI.Xaml.Application.Current?.Resources is { } appResources)
        {
            if (appResources.ThemeDictionaries.TryGetValue(currentTheme, out var appDictObj) &&
                appDictObj is ResourceDictionary appDict &&
                appDict.TryGetValue(key, out var appThemeRes) &&
                appThemeRes is Brush bTheme)
            {
                return bTheme;
            }

            foreach (var mergedDict in appResources.MergedDictionaries)
            {
                if (mergedDict.ThemeDictionaries.TryGetValue(currentTheme, out var mergedDictObj) &&
                    mergedDictObj is ResourceDictionary mergedDictTheme &&
                    mergedDictTheme.TryGetValue(key, out var mergedResTheme) &&
                    mergedResTheme is Brush mergedBrushTheme)
                {
                    return mergedBrushTheme;
                }
            }

            // An untargeted app-level entry is used only after no theme-matched brush was found
            // anywhere above.
            if (appResources.TryGetValue(key, out var appRes) && appRes is Brush appBrush)
            {
                return appBrush;
            }
        }

        // 4. 兜底颜色
        return ActualTheme != ElementTheme.Dark ? new SolidColorBrush(Color.FromArgb(255, 24, 24, 27)) : new SolidColorBrush(Color.FromArgb(255, 240, 240, 244));
    }
}
