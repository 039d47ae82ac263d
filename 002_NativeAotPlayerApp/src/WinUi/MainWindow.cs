/*
 * Handles the main window's user actions for live-room playback: toggling the experimental mono
 * audio mode, opening and stopping playback, refreshing the licence and claiming a trial before
 * play, pasting room links from the clipboard, and building the recent-history and screenshot
 * views. Opening passes a single-flight flag and a check of the coordinator's state, then either
 * keeps the request in pending fields until sign-in or hands it to OpenPlaybackAsync. Paired
 * switches in the two layouts are written together, with an ignore flag raised around the writes.
 * History, screenshots and play records are keyed by the current user name. File and format errors
 * there are logged and shown as hidden or empty views rather than thrown.
 */
using NativeAotPlayer.App;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Logging;
using NativeAotPlayer.Core.Playback;
using NativeAotPlayer.App.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using WinRT.Interop;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Threading;

namespace NativeAotPlayer.App.WinUi;

internal sealed partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// Applies a mono change in order: coordinator first, then the settings store, then the
    /// in-memory fields. A PlaybackException from the coordinator leaves the mode unchanged and
    /// puts both switches back. A save failure (IOException or UnauthorizedAccessException) still
    /// commits the new mode in memory, because the coordinator has already switched, and only
    /// reports that the setting was not persisted.
    /// </summary>
    private void ToggleMonoAudio(bool nextMono)
    {
        // The value matches the current mode, so there is no coordinator call, no save and no
        // status message.
        if (nextMono == _experimentalMonoAudio)
        {
            return;
        }

        try
        {
            _coordinator.SetExperimentalMonoAudio(nextMono);
            // The new record goes into _settings only after Save returns; the save-failure catches
            // below assign _settings themselves.
            var next = _settings with { ExperimentalMonoAudio = nextMono };
            _settingsStore.Save(next);
            _settings = next;
        }
        catch (PlaybackException exception)
        {
            _logger.Error("切换单声道模式失败。", exception);
            // Puts both mono switches back to the unchanged mode, since the coordinator refused
            // the change the user asked for.
            SetMonoAudioToggle(_experimentalMonoAudio);
            SetStatus(ClientErrorPresenter.Format("单声道切换失败，请稍后重试。", "P-SETTINGS-004", exception));
            return;
        }
        catch (IOException exception)
        {
            _logger.Error("单声道模式已切换，但保存设置失败。", exception);
            // The coordinator already runs in the new mode, so memory follows it even though the
            // settings file keeps the old value.
            _experimentalMonoAudio = nextMono;
            _settings = _settings with { ExperimentalMonoAudio = nextMono };
            ApplyAudioChannelVisuals(_latestPlaybackSnapshot.AudioChannels);
            SynchronizeModernPlaybackSettings();
            SetStatus(ClientErrorPresenter.Format("单声道模式已切换，但设置未能保存。", "P-SETTINGS-005", exception));
            return;
        }
        catch (UnauthorizedAccessException exception)
        {
            // Handled the same way as the IOException case, but with its own error code.
            _logger.Error("单声道模式已切换，但没有权限保存设置。", exception);
            _experimentalMonoAudio = nextMono;
            _settings = _settings with { ExperimentalMonoAudio = nextMono };
            ApplyAudioChannelVisuals(_latestPlaybackSnapshot.AudioChannels);
            SynchronizeModernPlaybackSettings();
            SetStatus(ClientErrorPresenter.Format("单声道模式已切换，但设置未能保存。", "P-SETTINGS-006", exception));
            return;
        }

        // On success the field is set before ApplyAudioChannelVisuals, so the notice and switches
        // are redrawn from the new mode.
        _experimentalMonoAudio = nextMono;
        ApplyAudioChannelVisuals(_latestPlaybackSnapshot.AudioChannels);
        SynchronizeModernPlaybackSettings();
        SetStatus(nextMono ? "已开启实验单声道，仅处理左声道。" : "已关闭实验单声道，恢复双声道处理。");
    }

    /// <summary>
    /// Writes both audio-mode switches with _ignoreAudioToggle raised around the writes, then
    /// refreshes the modern playback settings view.
    /// </summary>
    private void SetAudioToggle(bool value)
    {
        _ignoreAudioToggle = true;
        PlaybackAudioModeSwitch.IsOn = value;
        PlayerExperimentalModeSwitch.IsOn = value;
        _ignoreAudioToggle = false;
        SynchronizeModernPlaybackSettings();
    }

    /// <summary>
    /// Mono counterpart of SetAudioToggle: both mono switches are set under _ignoreMonoAudioToggle,
    /// then the modern settings are re-synced.
    /// </summary>
    private void SetMonoAudioToggle(bool value)
    {
        _ignoreMonoAudioToggle = true;
        PlaybackMonoAudioSwitch.IsOn = value;
        PlayerMonoChannelSwitch.IsOn = value;
        _ignoreMonoAudioToggle = false;
        SynchronizeModernPlaybackSettings();
    }

    /// <summary>
    /// Asks PlayerUiPolicy for the notice and level-row state, based on the two experimental flags
    /// and the channel count, and applies it. Both mono switches are then re-synced to the stored
    /// mode; unlike SetMonoAudioToggle, this does not refresh the modern settings.
    /// </summary>
    private void ApplyAudioChannelVisuals(int audioChannels)
    {
        var state = PlayerUiPolicy.GetAudioChannelUiState(
            _experimentalAudioMode,
            _experimentalMonoAudio,
            audioChannels);

        AudioExperimentNoticePanel.Visibility = state.ShowNotice
            ? Visibility.Visible
            : Visibility.Collapsed;
        AudioExperimentNoticeText.Text = state.Notice;
        // The right-level row shows only when the policy state asks for the right level.
        RightAudioLevelRow.Visibility = state.ShowRightLevel
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Both switches are forced to the field value under the ignore flag, so the two layouts
        // show the same mono state after every redraw.
        _ignoreMonoAudioToggle = true;
        PlaybackMonoAudioSwitch.IsOn = _experimentalMonoAudio;
        PlayerMonoChannelSwitch.IsOn = _experimentalMonoAudio;
        _ignoreMonoAudioToggle = false;
    }

    /// <summary>
    /// Validates the URL box and hands a normalized room address to OpenPlaybackAsync. The optional
    /// overrides replace the parsed share title and the video toggle.
    /// </summary>
    private void StartOpen(
        string? shareTitleOverride = null,
        bool? includeVideoOverride = null)
    {
        // Single-flight gate for opening: only the caller that flips _openRequestPending from 0 to
        // 1 proceeds. Every early return below must reset it to 0, or opening stays blocked until
        // restart; on the success path OpenPlaybackAsync resets it in its finally block.
        if (Interlocked.CompareExchange(ref _openRequestPending, 1, 0) != 0)
        {
            return;
        }

        // The snapshot state is read once, and only this copy is checked below.
        var state = _coordinator.Snapshot.State;
        // Opening is allowed only from Idle or Failed, so a new room never starts on top of one
        // that is still loading or playing.
        var canOpen = state is PlaybackState.Idle or PlaybackState.Failed;
        if (!canOpen)
        {
            _ = Interlocked.Exchange(ref _openRequestPending, 0);
            SetErrorStatus("当前已有播放操作正在进行，请先停止后再打开新的直播。");
            return;
        }

        // Surrounding spaces are trimmed before parsing; a box holding only spaces becomes empty
        // and fails the next check.
        var url = UrlTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            _ = Interlocked.Exchange(ref _openRequestPending, 0);
            TrackEvent("link_validation_failed");
            SetErrorStatus("请输入直播页 URL。");
            return;
        }

        // The parser decides whether the link is supported and also supplies the normalized Url
        // and the Platform used below.
        if (!LiveRoomUrlParser.TryParse(url, out var resolvedAddress))
        {
            _ = Interlocked.Exchange(ref _openRequestPending, 0);
            TrackEvent("link_validation_failed");
            SetErrorStatus("未识别到支持的直播平台地址（抖音、淘宝、小红书或快手），请检查链接。");
            return;
        }

        var normalizedUrl = resolvedAddress.Url;
        TrackEvent("link_validation_succeeded");

        // An indeterminate (null) checkbox counts as unchecked.
        var saveCommonAddress = SaveCommonAddressCheckBox.IsChecked ?? false;
        // The share title is extracted from the raw entered text rather than from normalizedUrl,
        // and one platform value uses its own extractor.
        var shareTitle = shareTitleOverride
            ?? (resolvedAddress.Platform == LivePlatform.Kuaishou
                ? DouyinPageUrlParser.TryExtractKuaishouShareTitle(url)
                : DouyinPageUrlParser.TryExtractShareTitle(url));
        var includeVideo = includeVideoOverride ?? ModernPlayerShell.IncludeVideo;

        // When no one is signed in, the whole request is kept in the _pending fields and the gate
        // is released before the login view is shown; nothing is opened here.
        if (_licenseClient.CurrentUser is null)
        {
            _pendingPlaybackUrl = normalizedUrl;
            _pendingPlaybackShareTitle = shareTitle;
            _pendingPlaybackSaveCommonAddress = saveCommonAddress;
            _pendingPlaybackIncludeVideo = includeVideo;
            _ = Interlocked.Exchange(ref _openRequestPending, 0);
            TrackEvent("auth_gate_shown");
            ShowAccountLogin();
            return;
        }

        // Cleared before the async open, so screenshots taken while the new room loads use the
        // default title instead of the previous room's.
        _currentPlaybackTitle = null;
        // Fire-and-forget: exceptions are handled inside OpenPlaybackAsync. The snapshot is applied
        // right away so the UI reflects the state before the async work runs.
        _ = OpenPlaybackAsync(
            normalizedUrl,
            includeVideo,
            shareTitle,
            saveCommonAddress);
        ApplyPlaybackSnapshot(_coordinator.Snapshot);
    }

    /// <summary>
    /// Uses the same single-flight pattern as StartOpen, with _stopRequestPending. Both stop
    /// buttons are disabled at once so a second click cannot queue another stop. Nothing in this
    /// method resets the flag or re-enables the buttons.
    /// </summary>
    private void StartStop()
    {
        if (Interlocked.CompareExchange(ref _stopRequestPending, 1, 0) != 0)
        {
            return;
        }

        StopButton.IsEnabled = false;
        PlayerStopButton.IsEnabled = false;
        _ = StopAsync();
    }

    /// <summary>
    /// Under _licenseOperationLock, refreshes sign-in, the profile and the licence in that order,
    /// then caches the timed balance and the calendar flag. The summary is stored and the window
    /// redrawn on the UI thread. The lock is released in finally even when a call throws or the
    /// token cancels; the exception still reaches the caller.
    /// </summary>
    private async Task RefreshPlaybackLicenseStateAsync(CancellationToken cancellationToken)
    {
        await _licenseOperationLock.WaitAsync(cancellationToken);
        try
        {
            await _licenseClient.EnsureAuthenticatedAsync(cancellationToken);
            await _licenseClient.GetMeAsync(cancellationToken);
            var license = await _licenseClient.GetLicenseAsync(cancellationToken);
            var hasActiveCalendarAuthorization = HasActiveCalendarAuthorization(license);
            // Clamped at zero; for example, a TimedRemainingSeconds of -5 is stored as 0.
            _licenseTimedRemainingSeconds = Math.Max(0, license.TimedRemainingSeconds);
            _calendarLicenseActive = hasActiveCalendarAuthorization;
            _licenseSummaryKnown = true;
            // The fields above are written on whichever thread the awaits resumed on; only the
            // summary and the snapshot redraw are marshalled to the UI thread.
            RunOnUi(() =>
            {
                _latestLicenseSummary = license;
                ApplyPlaybackSnapshot(_coordinator.Snapshot);
            });
        }
        finally
        {
            _licenseOperationLock.Release();
        }
    }

    /// <summary>
    /// Claims the free trial only when one is available and there is neither an active calendar
    /// licence nor any timed balance; otherwise it returns at once. After a claim, the per-session
    /// trial warnings and prompts are reset and the licence is read again.
    /// </summary>
    private async Task PrepareTrialForPlaybackAsync(CancellationToken cancellationToken)
    {
        if (!_freeTrialAvailable || _calendarLicenseActive || _licenseTimedRemainingSeconds > 0)
        {
            return;
        }

        await _licenseClient.EnsureAuthenticatedAsync(cancellationToken);
        await _licenseClient.ClaimFreeTrialAsync(cancellationToken);
        // The local flags change only after ClaimFreeTrialAsync returns; if it throws,
        // _freeTrialAvailable stays true and a later open tries the claim again.
        _freeTrialAvailable = false;
        _freeTrialSession = true;
        _lastTrialWarningMinute = -1;
        _shownTrialWarnings.Clear();
        _trialEndPromptShown = false;
        _firstRechargeOfferShown = false;
        TrackEvent("trial_activated");
        await RefreshLicenseAsync(cancellationToken);
        SetStatus("免费体验已激活，首次播放开始计时。");
    }

    /// <summary>
    /// Records a play for the signed-in account and reloads the history views; without an account
    /// nothing is stored. File, permission and JSON errors are only logged, so they do not
    /// propagate to the caller.
    /// </summary>
    private void SavePlaybackHistory(
        string url,
        string pageTitle)
    {
        var account = _licenseClient.CurrentUser?.UserName;
        if (string.IsNullOrWhiteSpace(account))
        {
            return;
        }

        try
        {
            // A null title falls back to a default label.
            _playbackHistoryStore.AddOrUpdate(account, pageTitle ?? "直播音频", url, null);
            LoadPlaybackHistory();
        }
        catch (IOException exception)
        {
            _logger.Error("保存播放历史失败。", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("保存播放历史时没有文件权限。", exception);
        }
        catch (JsonException exception)
        {
            _logger.Error("播放历史文件格式无效。", exception);
        }
    }

    /// <summary>
    /// Auto-suggest path: it runs only while the URL box is empty, so typed text is not replaced,
    /// and it stays silent when the clipboard holds nothing usable.
    /// </summary>
    private async Task PasteClipboardUrlIfSupportedAsync()
    {
        if (!string.IsNullOrWhiteSpace(UrlTextBox.Text))
        {
            return;
        }

        await PasteClipboardUrlAsync(showUnavailableMessage: false, suggestOnly: true);
    }

    /// <summary>
    /// Fills the URL box from clipboard text, but only when LiveRoomUrlParser accepts it; the box
    /// gets the trimmed raw text, not the normalized URL. showUnavailableMessage controls whether
    /// misses and failures are reported, and suggestOnly only changes the success wording.
    /// </summary>
    private async Task PasteClipboardUrlAsync(bool showUnavailableMessage = true, bool suggestOnly = false)
    {
        try
        {
            var clipboard = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (!clipboard.Contains(StandardDataFormats.Text))
            {
                if (showUnavailableMessage)
                {
                    SetStatus("剪贴板里没有直播地址");
                }

                return;
            }

            // The trimmed text is what gets parsed and pasted.
            var text = (await clipboard.GetTextAsync()).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                if (showUnavailableMessage)
                {
                    SetStatus("剪贴板里没有直播地址");
                }

                return;
            }

            if (LiveRoomUrlParser.TryParse(text, out _))
            {
                UrlTextBox.Text = text;
                SetStatus(suggestOnly ? "检测到平台直播链接，已自动粘贴，可直接播放" : "已粘贴平台直播链接");
                return;
            }

            if (showUnavailableMessage)
            {
                SetStatus("剪贴板里没有支持的平台直播链接");
            }
        }
        catch (InvalidOperationException exception)
        {
            // The failure is always logged but is shown to the user only when messages are
            // enabled.
            _logger.Error("读取剪贴板失败。", exception);
            if (showUnavailableMessage)
            {
                SetErrorStatus("读取剪贴板失败，请重试。");
            }
        }
    }

    /// <summary>
    /// Pastes like the form above; with openImmediately a newly pasted room is then opened through
    /// StartOpen, so sign-in and the licence check apply as for the open button.
    /// </summary>
    private async Task PasteClipboardUrlAsync(bool openImmediately)
    {
        // A new paste is detected by comparing the box text before and after. If the clipboard
        // holds the link already in the box, nothing is opened.
        var previous = UrlTextBox.Text;
        await PasteClipboardUrlAsync(showUnavailableMessage: true, suggestOnly: false);
        if (openImmediately && UrlTextBox.Text != previous)
        {
            StartOpen();
        }
    }

    /// <summary>
    /// Rebuilds the recent-history list for the signed-in account. Screenshot history is refreshed
    /// first, then up to six entries become buttons in RecentHistoryPanel, laid out by
    /// ArrangeRecentHistoryItems. When signed out, the panel is emptied and hidden, and the count
    /// reads zero.
    /// </summary>
    private void LoadPlaybackHistory()
    {
        LoadScreenshotHistory();

        var account = _licenseClient.CurrentUser?.UserName;
        if (string.IsNullOrWhiteSpace(account))
        {
            RecentHistoryCard.Visibility = Visibility.Collapsed;
            RecentHistoryPanel.Children.Clear();
            RecentHistoryPanel.ColumnDefinitions.Clear();
            RecentHistoryPanel.RowDefinitions.Clear();
            RecentHistoryCountText.Text = "0 条";
            return;
        }

        try
        {
            var entries = _playbackHistoryStore.Load(account);
            // Theme resources are looked up with hard-coded colour and font fallbacks, so a
            // missing or mistyped resource still yields a usable brush. The two styles have no
            // fallback and are applied only when found.
            var subtleBrush = TryGetApplicationResource<Brush>("BelvoDexAccentSubtleBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 232, 232));
            var accentBrush = TryGetApplicationResource<Brush>("BelvoDexAccentBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 96, 96, 110));
            var primaryBrush = TryGetApplicationResource<Brush>("BelvoDexTextPrimaryBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 26, 26));
            var tertiaryBrush = TryGetApplicationResource<Brush>("BelvoDexTextTertiaryBrush")
                ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 139, 139, 139));
            var fontFamily = TryGetApplicationResource<FontFamily>("BelvoDexFontFamily")
                ?? new FontFamily("Segoe UI");
            var captionStyle = TryGetApplicationResource<Style>("BelvoDexCaptionTextStyle");
            var historyButtonStyle = TryGetApplicationResource<Style>("BelvoDexHistoryButtonStyle");

            // The children and both definition collections are cleared before rebuilding, so
            // repeated loads do not stack buttons.
            RecentHistoryPanel.Children.Clear();
            RecentHistoryPanel.ColumnDefinitions.Clear();
            RecentHistoryPanel.RowDefinitions.Clear();

            // For example, with 10 stored entries, the first 6 in store order are built and the
            // count reads "6 条", while the card's visibility below uses all 10.
            var recentEntries = entries.Take(6).ToArray();
            RecentHistoryCountText.Text = $"{recentEntries.Length} 条";
            foreach (var entry in recentEntries)
            {
                // Each button's content is a three-column grid: an icon tile, the text stack in
                // the star column, and a chevron.
                var content = new Grid
                {
                    Margin = new Thickness(14, 12, 12, 12),
                    ColumnSpacing = 12
                };
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                content.Children.Add(new Border
                {
                    Width = 34,
                    Height = 34,
                    Background = subtleBrush,
                    CornerRadius = new CornerRadius(10),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new FontIcon
                    {
                        Glyph = "\uE768",
                        FontSize = 15,
                        Foreground = accentBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });

                var textStack = new StackPanel
                {
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                textStack.Children.Add(new TextBlock
                {
                    Text = entry.Name,
                    FontFamily = fontFamily,
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = primaryBrush,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                var meta = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7
                };
                var dateText = new TextBlock
                {
                    Text = entry.LastPlayedAtUtc.ToLocalTime().ToString("MM-dd HH:mm")
                };
                if (captionStyle is not null)
                {
                    dateText.Style = captionStyle;
                }

                meta.Children.Add(dateText);
                meta.Children.Add(new Border
                {
                    Width = 3,
                    Height = 3,
                    Margin = new Thickness(0, 0, 1, 0),
                    Background = tertiaryBrush,
                    CornerRadius = new CornerRadius(2),
                    VerticalAlignment = VerticalAlignment.Center
                });
                var countText = new TextBlock
                {
                    Text = $"已播放 {entry.PlayCount} 次"
                };
                if (captionStyle is not null)
                {
                    countText.Style = captionStyle;
                }

                meta.Children.Add(countText);
                textStack.Children.Add(meta);
                Grid.SetColumn(textStack, 1);
                content.Children.Add(textStack);

                var chevron = new FontIcon
                {
                    Glyph = "\uE76C",
                    FontSize = 13,
                    Foreground = tertiaryBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(chevron, 2);
                content.Children.Add(chevron);

                // The entry is kept in Tag, so the button's handlers can tell which history item
                // it stands for.
                var button = new Button
                {
                    Content = content,
                    Tag = entry,
                    Margin = new Thickness(0, 0, 0, 2),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                };
                if (historyButtonStyle is not null)
                {
                    button.Style = historyButtonStyle;
                }

                // The accessible name joins the name, local time and play count, because the
                // visible content is split across separate text blocks.
                AutomationProperties.SetName(
                    button,
                    $"{entry.Name}，{entry.LastPlayedAtUtc.ToLocalTime():MM-dd HH:mm}，已播放 {entry.PlayCount} 次");

                // Buttons are recreated on every load, and the handlers are attached only to these
                // new instances.
                button.Click += RecentHistoryButton_Click;
                button.PointerEntered += RecentHistoryButton_PointerEntered;
                button.PointerExited += RecentHistoryButton_PointerExited;
                RecentHistoryPanel.Children.Add(button);
            }

            // Uses the panel's current ActualWidth, which WinUI reports as 0 before the first
            // layout pass.
            ArrangeRecentHistoryItems(RecentHistoryPanel.ActualWidth);
            // Visibility depends on entries.Count, not on the six buttons shown, so the card hides
            // only when the account has no history at all.
            RecentHistoryCard.Visibility = entries.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (IOException exception)
        {
            _logger.Error("读取播放历史失败。", exception);
            RecentHistoryCard.Visibility = Visibility.Collapsed;
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("读取播放历史时没有文件权限。", exception);
            RecentHistoryCard.Visibility = Visibility.Collapsed;
        }
        catch (JsonException exception)
        {
            _logger.Error("播放历史文件格式无效。", exception);
            RecentHistoryCard.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Passes the signed-in user's screenshots to the modern status control. It passes an empty
    /// list when signed out or when reading fails, and does nothing when the control is null.
    /// </summary>
    private void LoadScreenshotHistory()
    {
        var account = _licenseClient.CurrentUser?.UserName;
        if (string.IsNullOrWhiteSpace(account))
        {
            _modernPlaybackStatusControl?.LoadScreenshotHistory(Array.Empty<LiveScreenshotEntry>());
            return;
        }

        try
        {
            _modernPlaybackStatusControl?.LoadScreenshotHistory(_liveScreenshotStore.Load(account));
        }
        catch (IOException exception)
        {
            _logger.Error("读取历史截图失败。", exception);
            _modernPlaybackStatusControl?.LoadScreenshotHistory(Array.Empty<LiveScreenshotEntry>());
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("读取历史截图时没有文件权限。", exception);
            _modernPlaybackStatusControl?.LoadScreenshotHistory(Array.Empty<LiveScreenshotEntry>());
        }
    }

    /// <summary>
    /// Saves the current video frame as a screenshot for the signed-in account. It needs an account
    /// and the status control, then a frame, and then writes through _liveScreenshotStore under the
    /// window's lifetime token. On success it shows the image, reloads the screenshot history and
    /// reports the file name; file, permission and encoding errors become status messages.
    /// </summary>
    private async Task CaptureScreenshotAsync()
    {
        var account = _licenseClient.CurrentUser?.UserName;
        var control = _modernPlaybackStatusControl;
        if (string.IsNullOrWhiteSpace(account) || control is null)
        {
            SetStatus("请先登录后再保存截图。");
            return;
        }

        if (!control.TryGetCurrentVideoFrame(out var frame))
        {
            SetStatus("当前没有可保存的直播画面。");
            return;
        }

        try
        {
            var entry = await _liveScreenshotStore.SaveAsync(
                account,
                _currentPlaybackTitle ?? "实时直播",
                frame.Width,
                frame.Height,
                frame.BgraPixels,
                _lifetimeCts.Token);
            control.ShowCapturedScreenshot(entry.FilePath, entry.CreatedAtLocal);
            LoadScreenshotHistory();
            TrackEvent("live_screenshot_saved");
            SetStatus($"截图已保存：{Path.GetFileName(entry.FilePath)}");
        }
        catch (IOException exception)
        {
            _logger.Error("保存直播截图失败。", exception);
            SetErrorStatus("保存截图失败，请检查截图文件夹权限。");
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("保存直播截图时没有文件权限。", exception);
            SetErrorStatus("保存截图失败，请检查截图文件夹权限。");
        }
        catch (InvalidOperationException exception)
        {
            _logger.Error("编码直播截图失败。", exception);
            SetErrorStatus("当前画面无法编码为图片。");
        }
    }

    /// <summary>
    /// Does synchronous work behind a Task signature. It creates the screenshot folder if missing,
    /// then opens it through the shell with UseShellExecute. Each of the four caught exception
    /// types is logged and reported the same way, and the method returns a completed task.
    /// </summary>
    private Task OpenScreenshotFolderAsync()
    {
        try
        {
            var folderPath = _liveScreenshotStore.StorageDirectory;
            // CreateDirectory does nothing when the folder already exists, so the folder also
            // opens before any screenshot has been saved.
            Directory.CreateDirectory(folderPath);
            Process.Start(new ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }
        catch (ArgumentException exception)
        {
            _logger.Error("打开截图文件夹失败。", exception);
            SetStatus("无法打开截图文件夹，请检查文件夹路径。");
        }
        catch (IOException exception)
        {
            _logger.Error("打开截图文件夹失败。", exception);
            SetStatus("无法打开截图文件夹，请检查文件夹路径。");
        }
        catch (InvalidOperationException exception)
        {
            _logger.Error("打开截图文件夹失败。", exception);
            SetStatus("无法打开截图文件夹，请检查文件夹路径。");
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("打开截图文件夹失败。", exception);
            SetStatus("无法打开截图文件夹，请检查文件夹路径。");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves a resource by key: themed dictionaries are tried first through
    /// TryGetThemedResource, then the application's top-level dictionary, and the value must be a
    /// T. On a miss or a type mismatch it logs the key with the expected and actual types and
    /// returns null, so each caller applies its own fallback.
    /// </summary>
    private T? TryGetApplicationResource<T>(string resourceKey) where T : class
    {
        var resources = Application.Current.Resources;
        if (TryGetThemedResource<T>(resources, resourceKey, out var themed))
        {
            return themed;
        }

        if (resources.TryGetValue(resourceKey, out var value) && value is T typed)
        {
            return typed;
        }

        // A null value, as with a missing key, is logged as <missing>; otherwise the wrong type's
        // full name is logged.
        var actualType = value?.GetType().FullName ?? "<missing>";
        _logger.Error($"应用资源类型不匹配：key={resourceKey}，expected={typeof(T).FullName}，actual={actualType}。将使用安全回退值。", null);
        return null;
    }
}
