/*
 * Handles the main window's control events: theme, browser engine, data-collection and
 * default-settings changes, player controls, the clipboard address suggestion, the login and
 * account forms, and the licensing and payment buttons. Settings handlers replace the immutable
 * `_settings` record with `with` and persist it through `_settingsStore.Save`. In most of them, IO
 * and permission failures are logged and shown through `SetStatus` with a coded message. Guard
 * flags such as `_ignoreBrowserEngineSelection` and `_ignoreThemeSelection` are raised while code
 * changes a selection, so the matching handlers can ignore the change. A playback request made
 * before login is parked in the `_pendingPlaybackUrl` fields and replayed once by
 * `ResumePendingPlaybackIfAny`.
 */
using System.IO;
using System.Text;
using System.Globalization;
using System.Net.Http.Headers;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.System.Display;
using Windows.Graphics;
using WinRT.Interop;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using Microsoft.Win32;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// Applies the theme to the visible UI before recording and saving it. If saving throws an IO
    /// or permission error, the new theme stays on screen and only the status line reports that it
    /// was not persisted.
    /// </summary>
    private void ApplyThemePreference(ThemePreference preference)
    {
        ApplyTheme(preference);
        // `_settings` is a record replaced via `with`, so the in-memory value changes even when
        // the following Save fails.
        _settings = _settings with { Theme = preference };
        try
        {
            _settingsStore.Save(_settings);
        }
        catch (IOException exception)
        {
            _logger.Error("保存主题设置失败。", exception);
            SetStatus(ClientErrorPresenter.Format("主题已切换，但设置未能保存。关闭程序前请检查本地目录权限。", "P-SETTINGS-007", exception));
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("保存主题设置时没有文件权限。", exception);
            SetStatus(ClientErrorPresenter.Format("主题已切换，但设置未能保存。没有权限写入本地配置。", "P-SETTINGS-008", exception));
        }
    }

    private void ProductImprovementDataCheckBox_Click(object sender, RoutedEventArgs args)
    {
        // IsChecked is a nullable bool; comparing with true treats the indeterminate null state as
        // disabled.
        var enabled = ProductImprovementDataCheckBox.IsChecked == true;
        try
        {
            _settings = _settings with { CollectProductImprovementData = enabled };
            _settingsStore.Save(_settings);
            SetStatus(enabled ? "已开启匿名产品改进数据。" : "已关闭产品改进数据，后续不再记录新的匿名埋点。");
        }
        catch (IOException exception)
        {
            _logger.Error("保存产品改进数据设置失败。", exception);
            ProductImprovementDataCheckBox.IsChecked = _settings.CollectProductImprovementData;
            SetStatus(ClientErrorPresenter.Format("设置未能保存，请检查本地目录权限。", "P-SETTINGS-011", exception));
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("保存产品改进数据设置时没有文件权限。", exception);
            ProductImprovementDataCheckBox.IsChecked = _settings.CollectProductImprovementData;
            SetStatus(ClientErrorPresenter.Format("设置未能保存，没有权限写入本地配置。", "P-SETTINGS-012", exception));
        }
    }

    private void RestoreDefaultSettingsButton_Click(object sender, RoutedEventArgs args)
    {
        // Starts from AppSettings.Default but forces UiMode to its default value. The following
        // steps push each restored value into the controls and the coordinator so the UI matches
        // the saved record.
        _settings = AppSettings.Default with { UiMode = default };
        _settingsStore.Save(_settings);
        ApplyTheme(_settings.Theme);
        ApplyBrowserEngine(_settings.BrowserEngine);
        ProductImprovementDataCheckBox.IsChecked = _settings.CollectProductImprovementData;
        // The audio flags are copied into the window fields first, then handed to the coordinator
        // and the toggles, keeping all three in step.
        _experimentalAudioMode = _settings.ExperimentalAudioMode;
        _experimentalMonoAudio = _settings.ExperimentalMonoAudio;
        _coordinator.SetExperimentalAudioMode(_experimentalAudioMode);
        _coordinator.SetExperimentalMonoAudio(_experimentalMonoAudio);
        SetAudioToggle(_experimentalAudioMode);
        SetMonoAudioToggle(_experimentalMonoAudio);
        EnsureModernShellVisible();
        ApplyPlayerControlState();
        // Channel visuals are redrawn from the last cached snapshot, then the coordinator's
        // current snapshot is applied on top.
        ApplyAudioChannelVisuals(_latestPlaybackSnapshot.AudioChannels);
        ApplyPlaybackSnapshot(_coordinator.Snapshot);
        LocalDataStatusText.Text = "已恢复默认设置。";
        SetStatus("默认设置已恢复。");
    }

    private void ExportDiagnosticsButton_Click(object sender, RoutedEventArgs args)
    {
        // The file name carries a local timestamp to the second, e.g.
        // belvoDex-diagnostics-20240102-030405.txt, so two exports within the same second target
        // the same path and the later one overwrites the earlier.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"belvoDex-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        // The snapshot is read once, so every playback line in the report comes from the same
        // state. When AudioPlayback is null, output is reported as False and the queue as 0 ms.
        var snapshot = _coordinator.Snapshot;
        // A collection expression of lines joined with the platform newline. The "O" format on a
        // local DateTime gives an ISO 8601 round-trip timestamp including the UTC offset.
        var report = string.Join(Environment.NewLine, [
            "belvoDex 客户端诊断信息",
            $"生成时间：{DateTime.Now:O}",
            "客户端版本：" + ClientVersion,
            $"系统：{Environment.OSVersion}",
            $"运行时：{Environment.Version}",
            $"播放状态：{snapshot.State}",
            "播放阶段：" + snapshot.Message,
            $"音频输出：{snapshot.AudioPlayback?.HasOutput ?? false}",
            $"音频队列：{snapshot.AudioPlayback?.QueueMilliseconds ?? 0} ms",
            $"匿名数据：{_settings.CollectProductImprovementData}"]);
        // WriteAllText creates the file, or replaces an existing one, with UTF-8 text.
        File.WriteAllText(path, report);
        LocalDataStatusText.Text = "诊断信息已导出到桌面：" + Path.GetFileName(path);
    }

    /// <summary>
    /// Event handlers must be async void, so this awaits the dialog task directly.
    /// </summary>
    private async void ManageDevicesButton_Click(object sender, RoutedEventArgs args)
    {
        await ShowDeviceManagementDialogAsync();
    }

    private async Task ShowDeviceManagementDialogAsync()
    {
        // Device management runs inside RunLicenseOperationAsync with a loading message. The
        // lambda receives the operation's cancellation token and passes it to ManageDevicesAsync,
        // and the closing status is set only after that call returns.
        await RunLicenseOperationAsync("正在加载设备...", async cancellationToken =>
        {
            await ManageDevicesAsync(cancellationToken);
            SetStatus("设备管理已关闭。");
        }, false, null);
    }

    private async void ContactSupportButton_Click(object sender, RoutedEventArgs args)
    {
        // Builds a plain-text block with client version, OS, the engine label taken from
        // `_options`, and the playback state and stage.
        var diagnostics = new StringBuilder();
        diagnostics.AppendLine("客户端版本：" + ClientVersion);
        diagnostics.AppendLine($"系统：{Environment.OSVersion}");
        diagnostics.AppendLine($"抓流引擎：{GetBrowserEngineLabel(_options.BrowserEngine)}");
        diagnostics.AppendLine($"播放状态：{_coordinator.Snapshot.State}");
        diagnostics.AppendLine("播放阶段：" + _coordinator.Snapshot.Message);
        // The P-SUPPORT-001 diagnostic line is added only when a license summary exists and is
        // valid; a null summary counts as not valid.
        if (_latestLicenseSummary?.IsValid == true)
        {
            diagnostics.AppendLine(ClientErrorPresenter.Diagnostics("P-SUPPORT-001", diagnostics: "hasAccess=true"));
        }
        // The saved-or-not result picks between the two success messages below.
        var copied = await TrySaveSupportDiagnosticsAsync(diagnostics.ToString());
        try
        {
            // The launch task is discarded, so only exceptions thrown while building the Uri or
            // starting the call reach the catch below, and the status is set without waiting for
            // the launch.
            _ = Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.vendor.example/download.html"));
            SetStatus(copied
                ? "已打开转码接口下载页，诊断信息已保存到“文稿\\belvoDex\\diagnostics-最近诊断.txt”。"
                : "已打开转码接口下载页；诊断信息未能保存，请反馈失败或重启客户端后重试。");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.Error("打开转码接口下载页失败。", exception);
            SetStatus(ClientErrorPresenter.Format("无法打开转码接口下载页；诊断信息未能保存，请反馈失败。", "P-SUPPORT-002", exception));
        }
    }

    private void BrowserEngineComboBox_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Returns early while ApplyBrowserEngine is setting the selection in code. It also returns
        // unless the selected item is a ComboBoxItem whose string Tag parses, case-insensitively,
        // to a BrowserEngine name.
        if (_ignoreBrowserEngineSelection
            || BrowserEngineComboBox.SelectedItem is not ComboBoxItem item
            || item.Tag is not string tag
            || !Enum.TryParse<BrowserEngine>(tag, true, out var engine))
        {
            return;
        }

        // Both `_options`, read at runtime (for example for the support diagnostics label), and
        // `_settings` are updated. The switch therefore takes effect even when the save below
        // fails.
        _options = _options with { BrowserEngine = engine };
        _settings = _settings with { BrowserEngine = engine };
        try
        {
            _settingsStore.Save(_settings);
            SetStatus("抓流引擎已切换为" + GetBrowserEngineLabel(engine) + "。");
        }
        catch (IOException exception)
        {
            _logger.Error("保存抓流引擎设置失败。", exception);
            SetStatus(ClientErrorPresenter.Format("抓流引擎已切换，但设置未能保存。", "P-SETTINGS-009", exception));
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("保存抓流引擎设置时没有文件权限。", exception);
            SetStatus(ClientErrorPresenter.Format("抓流引擎已切换，但没有权限保存设置。", "P-SETTINGS-010", exception));
        }
    }

    private void ApplyBrowserEngine(BrowserEngine engine)
    {
        // The flag brackets the index change so the SelectionChanged handler ignores it.
        // ExternalCdp maps to index 1 and every other engine to index 0.
        _ignoreBrowserEngineSelection = true;
        BrowserEngineComboBox.SelectedIndex = engine == BrowserEngine.ExternalCdp ? 1 : 0;
        _ignoreBrowserEngineSelection = false;
    }

    /// <summary>
    /// Uses the same two-way split: any engine other than ExternalCdp is labelled as the automatic
    /// mode.
    /// </summary>
    private static string GetBrowserEngineLabel(BrowserEngine engine)
        => engine == BrowserEngine.ExternalCdp
            ? "外部 Chrome/Edge CDP"
            : "自动模式（HTTP + 外部 Chrome/Edge CDP）";

    private void ApplyTheme(ThemePreference preference)
    {
        // Any preference other than Light or Dark maps to ElementTheme.Default, which follows the
        // system theme.
        RootGrid.RequestedTheme = preference switch
        {
            ThemePreference.Light => ElementTheme.Light,
            ThemePreference.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };

        // ActualTheme 依赖可视化树。用户在播放过程中切换主题时，
        // 可视化边界刷新可能晚于事件参数；直接传入已验证的偏好值，
        // 才能保证窗口标题栏、外层卡片和播放器始终为同一种主题。
        if (_rootGridLoaded)
        {
            ApplyTitleBarColors(preference);
        }
        // The common-address window is themed only when it is currently open.
        _commonAddressWindow?.ApplyTheme(preference);
        // Both theme combo boxes share one index mapping: 0 follows the system, 1 is light and 2
        // is dark. The ignore flag stays raised while both are set.
        _ignoreThemeSelection = true;
        var modeIndex = preference switch
        {
            ThemePreference.Light => 1,
            ThemePreference.Dark => 2,
            _ => 0
        };
        ThemeComboBox.SelectedIndex = modeIndex;
        SettingsThemeComboBox.SelectedIndex = modeIndex;
        _ignoreThemeSelection = false;
        ThemeModeText.Text = preference switch
        {
            ThemePreference.Light => "浅色主题",
            ThemePreference.Dark => "深色主题",
            _ => "跟随 Windows 系统"
        };
    }

    private void OpenButton_Click(object sender, RoutedEventArgs args)
    {
        // The analytics event is recorded before the open request starts.
        TrackEvent("playback_clicked");
        StartOpen();
    }

    private void StopButton_Click(object sender, RoutedEventArgs args)
    {
        StartStop();
    }

    private void PauseResumeButton_Click(object sender, RoutedEventArgs args)
    {
        // Pause/resume runs fire-and-forget, so the click returns immediately.
        _ = TogglePauseResumeAsync();
    }

    private void CommonAddressesButton_Click(object sender, RoutedEventArgs args)
    {
        StartCommonAddresses();
    }

    private void TrialBannerActionButton_Click(object sender, RoutedEventArgs args)
    {
        // There are three outcomes. In a trial session the button goes to the License page. If a
        // trial can still be claimed, it claims one. Otherwise it records the same event and
        // focuses the address box.
        if (_freeTrialSession)
        {
            NavigateToPage("License");
            return;
        }

        if (_freeTrialAvailable)
        {
            TrackEvent("trial_primary_cta_clicked");
            StartClaimFreeTrial();
            return;
        }

        TrackEvent("trial_primary_cta_clicked");
        FocusPlaybackAddress();
        SetStatus("已准备免费体验，粘贴直播地址后点击“解析并播放”。");
    }

    private void LicenseTrialActionButton_Click(object sender, RoutedEventArgs args)
    {
        TrackEvent("trial_license_cta_clicked");
        // If a trial can be claimed, this claims it; otherwise it sends the user to the Playback
        // page with the address focused.
        if (_freeTrialAvailable)
        {
            StartClaimFreeTrial();
            return;
        }

        NavigateToPage("Playback");
        FocusPlaybackAddress();
    }

    private async void PasteUrlButton_Click(object sender, RoutedEventArgs args)
    {
        // Pasting with openImmediately starts playback as soon as a usable address is read.
        await PasteClipboardUrlAsync(openImmediately: true);
    }

    private void ClearUrlButton_Click(object sender, RoutedEventArgs args)
    {
        // Clearing also drops the clipboard suggestion so it cannot be applied afterwards.
        SetPlaybackAddress(string.Empty);
        ClipboardSuggestionCard.Visibility = Visibility.Collapsed;
        _clipboardCandidateUrl = null;
        FocusPlaybackAddress();
        SetStatus("已清空输入，可以粘贴新的直播地址。");
    }

    private void UseClipboardSuggestionButton_Click(object sender, RoutedEventArgs args)
    {
        // With no candidate left, the card is just hidden.
        if (string.IsNullOrWhiteSpace(_clipboardCandidateUrl))
        {
            ClipboardSuggestionCard.Visibility = Visibility.Collapsed;
            return;
        }

        SetPlaybackAddress(_clipboardCandidateUrl);
        // The candidate is consumed, so the same suggestion is applied at most once.
        _clipboardCandidateUrl = null;
        ClipboardSuggestionCard.Visibility = Visibility.Collapsed;
        FocusPlaybackAddress();
        TrackEvent("clipboard_url_accepted");
        SetStatus("已填入剪贴板直播地址，可以点击“解析并播放”。");
    }

    private void DismissClipboardSuggestionButton_Click(object sender, RoutedEventArgs args)
    {
        _clipboardCandidateUrl = null;
        ClipboardSuggestionCard.Visibility = Visibility.Collapsed;
        SetStatus("已忽略剪贴板地址。");
    }

    private void RootGrid_Loaded(object sender, RoutedEventArgs args)
    {
        // Setting the flag first lets ApplyTheme update title-bar colors from now on. The shell
        // attachment is queued on the dispatcher and runs after this handler returns, and the
        // clipboard read runs fire-and-forget in suggestion mode without an unavailable message.
        _rootGridLoaded = true;
        ApplyFixedWindowSize();
        ApplyTitleBarColors(_settings.Theme);
        _ = _dispatcherQueue.TryEnqueue(AttachPageContentToModernShell);
        _ = TryReadClipboardUrlAsync(showUnavailableMessage: false, suggestOnly: true);
        LoadPlaybackHistory();
    }

    private void OnRootGridActualThemeChanged(FrameworkElement sender, object args)
    {
        // Payment options are re-rendered only when products are loaded; history and orders
        // refresh only after the root grid has loaded.
        if (_paymentProducts.Length > 0)
        {
            RenderPaymentProductOptions();
        }

        if (_rootGridLoaded)
        {
            LoadPlaybackHistory();
            MyOrdersCenter.RefreshTheme();
        }
    }

    private void AudioModeToggle_Toggled(object sender, RoutedEventArgs args)
    {
        // Ignored while code is setting the toggle, or when the sender is not a
        // ModeSegmentedSwitch.
        if (_ignoreAudioToggle || sender is not ModeSegmentedSwitch toggle)
        {
            return;
        }

        ToggleAudioMode(toggle.IsOn);
    }

    private void VolumeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs args)
    {
        // After disposal nothing reaches the coordinator.
        if (_disposed)
        {
            return;
        }

        // Math.Round uses banker's rounding, so a slider value of 50.5 becomes 50 and 51.5 becomes
        // 52.
        _playerVolumePercent = (int)Math.Round(args.NewValue);
        VolumeValueText.Text = $"{_playerVolumePercent}%";
        _coordinator.SetVolume(_playerVolumePercent);
        // Raising the volume above 0 while muted unmutes playback, but dragging to 0 does not
        // mute.
        if (_playerVolumePercent > 0 && _playerMuted)
        {
            _playerMuted = false;
            _coordinator.SetMuted(false);
            MuteButton.Content = "静音";
        }
    }

    private void MuteButton_Click(object sender, RoutedEventArgs args)
    {
        // Flips the mute state; the primary button style marks the muted state.
        _playerMuted = !_playerMuted;
        _coordinator.SetMuted(_playerMuted);
        MuteButton.Content = _playerMuted ? "取消静音" : "静音";
        MuteButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[_playerMuted
            ? "BelvoDexPrimaryButtonStyle"
            : "BelvoDexSecondaryButtonStyle"];
    }

    private void SpeedButton_Click(object sender, RoutedEventArgs args)
    {
        // Speed cannot change in experimental audio mode; the button Tag is parsed with the
        // invariant culture, so a tag like "1.05" reads the same whatever the decimal separator.
        if (_experimentalAudioMode || sender is not Button button
            || button.Tag is not string text
            || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
        {
            return;
        }

        // Stores and applies the speed, then highlights the clicked button among the four speed
        // buttons and shows the others as quiet.
        _playerSpeed = speed;
        _coordinator.SetPlaybackSpeed(speed);
        foreach (var item in new[] { SpeedButton10, SpeedButton105, SpeedButton11, SpeedButton12 })
        {
            item.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[item == button
                ? "BelvoDexPrimaryButtonStyle"
                : "BelvoDexQuietButtonStyle"];
        }
    }

    private void LoginSubmitButton_Click(object sender, RoutedEventArgs args)
    {
        _ = StartLoginSubmitAsync();
    }

    private void LoginSendVerificationCodeButton_Click(object sender, RoutedEventArgs args)
    {
        _ = SendLoginVerificationCodeAsync();
    }

    private void LoginRegisterButton_Click(object sender, RoutedEventArgs args)
    {
        // In password-reset mode the button returns to login; otherwise it toggles between
        // register and login.
        if (_loginPasswordResetMode)
        {
            SetLoginMode(register: false);
            return;
        }

        SetLoginMode(!_loginRegisterMode);
    }

    private void LoginForgotPasswordButton_Click(object sender, RoutedEventArgs args)
    {
        SetLoginPasswordResetMode();
    }

    private void LoginButton_Click(object sender, RoutedEventArgs args)
    {
        // A signed-out user sees the login form; a signed-in user goes to the Account page.
        if (_licenseClient.CurrentUser is null)
        {
            ShowAccountLogin();
            return;
        }

        NavigateToPage("Account");
    }

    private void LoginLaterButton_Click(object sender, RoutedEventArgs args)
    {
        // Re-applies the login gate and leaves the user on the address box; playback still
        // requires login.
        ApplyLoginGateState();
        FocusPlaybackAddress();
        SetStatus("可以先浏览播放器并准备直播链接，开始播放前需要登录。");
    }

    private void ShowAccountLogin()
    {
        // The hint depends on whether a playback request is waiting for login.
        SetAccountMode(false);
        NavigateToPage("Account");
        AccountFormStatusText.Text = string.IsNullOrWhiteSpace(_pendingPlaybackUrl)
            ? "登录后即可开始播放；当前输入会保留。"
            : "登录成功后将自动继续播放当前直播。";
        AccountUserNameTextBox.Focus(FocusState.Programmatic);
    }

    private void ResumePendingPlaybackIfAny()
    {
        if (string.IsNullOrWhiteSpace(_pendingPlaybackUrl))
        {
            return;
        }

        // The request is copied into locals and the fields cleared before StartOpen, so it replays
        // at most once and anything StartOpen stores in those fields is not cleared afterwards.
        var url = _pendingPlaybackUrl;
        var shareTitle = _pendingPlaybackShareTitle;
        var saveCommonAddress = _pendingPlaybackSaveCommonAddress;
        var includeVideo = _pendingPlaybackIncludeVideo;
        _pendingPlaybackUrl = null;
        _pendingPlaybackShareTitle = null;
        _pendingPlaybackSaveCommonAddress = false;
        _pendingPlaybackIncludeVideo = false;
        SetPlaybackAddress(url);
        // Both the classic checkbox and the modern shell receive the save flag, matching how
        // SetPlaybackAddress keeps both address inputs in step.
        SaveCommonAddressCheckBox.IsChecked = saveCommonAddress;
        ModernPlayerShell.SaveToCommonAddress = saveCommonAddress;
        SetStatus("登录成功，正在继续原来的播放请求。");
        StartOpen(shareTitle, includeVideo);
    }

    /// <summary>
    /// The modern UI counts as active only while its shell is visible.
    /// </summary>
    private bool IsModernUiActive => ModernPlayerShell.Visibility == Visibility.Visible;

    private void SetPlaybackAddress(string address)
    {
        // Writes the address to both the classic text box and the modern shell.
        UrlTextBox.Text = address;
        ModernPlayerShell.Address = address;
    }

    private void FocusPlaybackAddress()
    {
        if (IsModernUiActive)
        {
            ModernPlayerShell.FocusAddress();
            return;
        }

        UrlTextBox.Focus(FocusState.Programmatic);
    }

    private void AccountLoginModeButton_Click(object sender, RoutedEventArgs args)
    {
        SetAccountMode(false);
    }

    private void AccountRegisterModeButton_Click(object sender, RoutedEventArgs args)
    {
        TrackEvent("registration_started");
        SetAccountMode(true);
    }

    private void AccountForgotPasswordButton_Click(object sender, RoutedEventArgs args)
    {
        if (_accountPasswordResetMode)
        {
            SetAccountMode(register: false);
            return;
        }

        SetAccountPasswordResetMode();
    }

    private void AccountPasswordBox_PasswordChanged(object sender, RoutedEventArgs args)
    {
        // Hints appear only in register or reset mode. An empty password shows the neutral rule, a
        // valid one shows success and anything else shows danger; the confirm hint is then
        // refreshed because it compares against this box.
        if (!_accountRegisterMode && !_accountPasswordResetMode)
        {
            return;
        }

        var password = AccountPasswordBox.Password;
        if (password.Length == 0)
        {
            AccountPasswordHintText.Text = "密码长度为 8-128 位，且必须包含字母和数字。";
            AccountPasswordHintText.Foreground = GetThemeBrush("BelvoDexTextTertiaryBrush");
        }
        else if (IsPasswordValid(password))
        {
            AccountPasswordHintText.Text = "✓ 密码符合要求。";
            AccountPasswordHintText.Foreground = GetThemeBrush("BelvoDexSuccessBrush");
        }
        else
        {
            AccountPasswordHintText.Text = "密码长度为 8-128 位，且必须包含字母和数字。";
            AccountPasswordHintText.Foreground = GetThemeBrush("BelvoDexDangerBrush");
        }
        UpdateAccountConfirmPasswordHint();
    }

    private void AccountConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs args)
    {
        UpdateAccountConfirmPasswordHint();
    }

    private void UpdateAccountConfirmPasswordHint()
    {
        // The confirm hint is hidden outside register/reset mode, and also when the confirm box is
        // hidden or empty. Otherwise an ordinal, case-sensitive comparison requires the two
        // passwords to match character for character.
        if ((!_accountRegisterMode && !_accountPasswordResetMode)
            || AccountConfirmPasswordBox.Visibility != Visibility.Visible
            || AccountConfirmPasswordBox.Password.Length == 0)
        {
            AccountConfirmPasswordHintText.Visibility = Visibility.Collapsed;
            return;
        }

        var matches = string.Equals(AccountPasswordBox.Password, AccountConfirmPasswordBox.Password, StringComparison.Ordinal);
        AccountConfirmPasswordHintText.Text = matches ? "✓ 两次输入一致。" : "两次输入的密码不一致。";
        AccountConfirmPasswordHintText.Foreground = GetThemeBrush(matches ? "BelvoDexSuccessBrush" : "BelvoDexDangerBrush");
        AccountConfirmPasswordHintText.Visibility = Visibility.Visible;
    }

    private void AccountSubmitButton_Click(object sender, RoutedEventArgs args)
    {
        _ = StartAccountSubmitAsync();
    }

    private void AccountSendVerificationCodeButton_Click(object sender, RoutedEventArgs args)
    {
        _ = SendAccountVerificationCodeAsync();
    }

    private void QueryLicenseButton_Click(object sender, RoutedEventArgs args)
    {
        StartQueryLicense();
    }

    private void RedeemCardButton_Click(object sender, RoutedEventArgs args)
    {
        StartRedeemCard();
    }

    private void ClaimFreeTrialButton_Click(object sender, RoutedEventArgs args)
    {
        StartClaimFreeTrial();
    }

    private void PaymentProductButton_Click(object sender, RoutedEventArgs args)
    {
        // Clicks count only from a Button whose Tag carries a PaymentProduct.
        if (sender is not Button button || button.Tag is not PaymentProduct product)
        {
            return;
        }

        SelectPaymentProduct(product);
    }

    private void UsageFrequencyRadioButton_Checked(object sender, RoutedEventArgs args)
    {
        if (sender is not RadioButton radioButton || radioButton.Tag is not string frequency)
        {
            return;
        }

        // The frequency is stored even before initialization completes, but the recommendation
        // refresh and status wait until then. Any tag other than "daily" gets the occasional-use
        // message.
        _usageFrequency = frequency;
        if (!_initializationCompleted)
        {
            return;
        }

        RefreshRecommendedPaymentProduct();
        SetStatus(frequency == "daily"
            ? "已选择“几乎每天使用”，将优先推荐周期套餐。"
            : "已选择“偶尔使用”，将优先推荐计时套餐。");
    }

    private void CreatePaymentButton_Click(object sender, RoutedEventArgs args)
    {
        _ = StartPaymentAsync();
    }

    private void ReferralCenterButton_Click(object sender, RoutedEventArgs args)
    {
        NavigateToPage("Promotion");
        SetStatus("已打开推广中心。");
    }

    private static StackPanel CreateDetailRow(string label, string value)
    {
        // Each detail row uses a fixed 88-wide label column so values line up across rows, and
        // long values wrap.
        var panel = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 12
        };
        panel.Children.Add(new TextBlock { Text = label, Width = 88, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BelvoDexCaptionTextStyle"] });
        panel.Children.Add(new TextBlock { Text = value, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BelvoDexBodyTextStyle"], TextWrapping = TextWrapping.Wrap });
        return panel;
    }
}
