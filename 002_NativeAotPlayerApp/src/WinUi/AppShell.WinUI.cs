/*
 * Keeps the main window's playback, billing and trial UI in step with playback snapshots.
 * Snapshots arrive two ways: OnStateChanged is pushed a snapshot and moves onto the UI thread, and
 * a repeating 500 ms dispatcher timer pulls the coordinator's current snapshot. Both paths store
 * it in _latestPlaybackSnapshot and call ApplyPlaybackSnapshot, which updates the status, audio,
 * player and trial visuals. License state in _latestLicenseSummary, _calendarLicenseActive and
 * _licenseTimedRemainingSeconds is only read here. Once-per-session flags stop trial prompts and
 * analytics events from repeating on every tick, and the audio-mode toggle reconciles the UI
 * according to which step failed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;

namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow
{
    /// <summary>
    /// Shows only the first and last four characters of the trimmed id. For example, "ABCD1234EFGH"
    /// becomes "ABCD••••EFGH". Ids of eight characters or fewer show only bullets, so no part of a
    /// short id is shown, and a null or blank id shows placeholder text.
    /// </summary>
    private static string MaskInstallationId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "未生成";
        }

        var trimmed = value.Trim();
        return trimmed.Length <= 8 ? "••••" : $"{trimmed[..4]}••••{trimmed[^4..]}";
    }

    private void OnStateChanged(PlaybackSnapshot snapshot)
    {
        RunOnUi(() =>
        {
            // The old state is read before the field is overwritten so that the move into Idle can
            // be detected below.
            var previous = _latestPlaybackSnapshot.State;
            _latestPlaybackSnapshot = snapshot;
            // While Playing, ApplyAudioPlaybackVisuals writes StatusText again on the next line,
            // so this message is shown only in other states.
            StatusText.Text = snapshot.Message;
            ApplyPlaybackSnapshot(snapshot);
            if (snapshot.State is PlaybackState.Idle or PlaybackState.Failed)
            {
                _modernPlaybackStatusControl?.StopVideo();
                _currentSessionIncludesVideo = false;
            }
            // This fires only on the transition into Idle, not on every Idle snapshot. The refresh
            // task is discarded and stops when the window's lifetime token is cancelled.
            if (snapshot.State == PlaybackState.Idle && previous != PlaybackState.Idle)
            {
                _ = RefreshLicenseAfterPlaybackSessionAsync(_lifetimeCts.Token);
            }
        });
    }

    private void StartTimedBalanceTimer()
    {
        // The timer comes from the window's dispatcher queue, so Tick runs on the UI thread. That
        // is why the tick handler updates controls without RunOnUi.
        _timedBalanceTimer = _dispatcherQueue.CreateTimer();
        _timedBalanceTimer.Interval = TimeSpan.FromMilliseconds(500);
        _timedBalanceTimer.IsRepeating = true;
        _timedBalanceTimer.Tick += OnTimedBalanceTimerTick;
        _timedBalanceTimer.Start();
    }

    private void OnTimedBalanceTimerTick(DispatcherQueueTimer sender, object args)
    {
        // Polling keeps elapsed time, balance and level meters moving between state-change events,
        // which may not come for each second of playback.
        var snapshot = _coordinator.Snapshot;
        _latestPlaybackSnapshot = snapshot;
        ApplyPlaybackSnapshot(snapshot);
        _modernPlaybackStatusControl?.ViewModel?.Refresh();
        ApplyActivityLicenseSummary(_latestLicenseSummary);
        ApplyAuthorizationShellStatus(_latestLicenseSummary);
        ApplyTrialCountdown(snapshot);
        // This runs on every tick with its task discarded, so the continuation check is invoked
        // twice a second.
        _ = CheckContinuationPromptAsync();
    }

    private void ApplyPlaybackSnapshot(PlaybackSnapshot snapshot)
    {
        ApplyPlaybackStatusVisuals(snapshot);
        ApplyAudioPlaybackVisuals(snapshot);
        ApplyPlayerVisuals(snapshot);
        var playbackVm = _modernPlaybackStatusControl?.ViewModel;
        if (playbackVm is not null)
        {
            playbackVm.SetStreamTitle(_currentPlaybackTitle, GetCommonAddressName(snapshot.PageUrl));
            playbackVm.UpdateLicenseInfo(_latestLicenseSummary, _calendarLicenseActive, _licenseTimedRemainingSeconds);
        }

        // If the mode is neither Calendar nor Timed, the text only says whether any license
        // (calendar or timed balance) could be picked.
        var isTimedMode = snapshot.BillingMode == PlaybackBillingMode.Timed;
        BillingModeText.Text = snapshot.BillingMode switch
        {
            PlaybackBillingMode.Calendar => "当前使用到期授权，不支持暂停",
            PlaybackBillingMode.Timed when snapshot.State == PlaybackState.Paused => "计时模式已暂停，不再扣除余额",
            PlaybackBillingMode.Timed => "计时模式播放中，按实际播放秒数扣除",
            _ => _calendarLicenseActive || _licenseTimedRemainingSeconds > 0 ? "系统会自动选择可用授权" : "暂无可用授权"
        };
        // The two pause buttons are never both visible. PauseResumeButton shows in timed mode
        // before playback is resumable, and it is disabled then because pauseResumeEnabled is
        // false. PlayerPauseResumeButton shows once the state is Playing or Paused.
        var isResumable = snapshot.State is PlaybackState.Playing or PlaybackState.Paused;
        PauseResumeButton.Visibility = isTimedMode && !isResumable ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        PlayerPauseResumeButton.Visibility = isTimedMode && isResumable ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        var pauseResumeLabel = snapshot.State == PlaybackState.Paused ? "继续播放" : "暂停播放";
        PauseResumeButton.Content = pauseResumeLabel;
        PlayerPauseResumeButton.Content = pauseResumeLabel;
        var pauseResumeToolTip = snapshot.State == PlaybackState.Paused
            ? "继续播放，恢复计时扣减"
            : "暂停播放，暂停期间不计费";
        ToolTipService.SetToolTip(PauseResumeButton, pauseResumeToolTip);
        ToolTipService.SetToolTip(PlayerPauseResumeButton, pauseResumeToolTip);
        // The pattern binds first, so this reads as isTimedMode && (Playing or Paused).
        var pauseResumeEnabled = isTimedMode && snapshot.State is PlaybackState.Playing or PlaybackState.Paused;
        PauseResumeButton.IsEnabled = pauseResumeEnabled;
        PlayerPauseResumeButton.IsEnabled = pauseResumeEnabled;
        // Opening is allowed only from Idle or Failed and while no open request is in flight. The
        // pending flag is read with Volatile.Read so that a write made on another thread is seen.
        var canOpen = snapshot.State is PlaybackState.Idle or PlaybackState.Failed && Volatile.Read(ref _openRequestPending) == 0;
        // This relies on the numeric order of PlaybackState: any state strictly between Idle and
        // Playing is treated as still resolving the stream.
        var openLabel = snapshot.State is > PlaybackState.Idle and < PlaybackState.Playing
            ? "正在解析…"
            : snapshot.State == PlaybackState.Failed
                ? "重新解析"
                : _licenseClient.CurrentUser is null ? "解析并免费试听" : "打开并播放";
        OpenButton.IsEnabled = canOpen;
        ModernPlayerShell.SetPlaybackRequestState(canOpen, openLabel);
        OpenButton.Opacity = canOpen ? 1 : 0.6;
        OpenButton.Content = openLabel;
        // Stop stays disabled while a stop request is already pending, which keeps a second click
        // from sending a second stop.
        StopButton.IsEnabled = snapshot.State is not (PlaybackState.Idle or PlaybackState.Failed) && Volatile.Read(ref _stopRequestPending) == 0;
        PlayerStopButton.IsEnabled = StopButton.IsEnabled;
        StopButton.Opacity = StopButton.IsEnabled ? 1 : 0.5;
        PlayerStopButton.Opacity = PlayerStopButton.IsEnabled ? 1 : 0.5;

        // Once playback is Playing or Paused, the input and onboarding cards give way to the
        // player card. Its opacity is reset to 1 so the reveal animation starts from a visible
        // card.
        var hasActivePlayback = snapshot.State is not (PlaybackState.Idle or PlaybackState.Failed);
        OpenButton.Visibility = hasActivePlayback ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        StopButton.Visibility = hasActivePlayback && !isResumable ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        PlayerStopButton.Visibility = isResumable ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        PlaybackInputCard.Visibility = isResumable ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        OnboardingCard.Visibility = isResumable ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        PlaybackPlayerCard.Visibility = isResumable ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        PlaybackPlayerCard.Opacity = isResumable ? 1 : 0;
        // This is edge-triggered through _playerCardWasVisible, so the reveal animation plays once
        // per move into a resumable state and not on every tick.
        if (isResumable && !_playerCardWasVisible)
        {
            AnimatePlayerCardReveal();
        }

        _playerCardWasVisible = isResumable;
        // The last argument is true for any billing mode except Calendar, including the unset
        // mode.
        ModernPlayerShell.SetPlaybackPresentation(
            _currentPlaybackTitle,
            snapshot.Message,
            snapshot.CanPause,
            snapshot.State is not (PlaybackState.Idle or PlaybackState.Failed),
            snapshot.State == PlaybackState.Paused,
            _playerMuted,
            _playerVolumePercent,
            GetPlaybackLevel(snapshot),
            snapshot.BillingMode != PlaybackBillingMode.Calendar);
        ApplyTrialUi(snapshot);
    }

    /// <summary>
    /// The cases are checked in order, and the first match wins: no signed-in user hides all trial
    /// UI, then a pending activity card, then a running free trial with balance left, then an
    /// unclaimed trial. Any other case hides the trial UI.
    /// </summary>
    private void ApplyTrialUi(PlaybackSnapshot snapshot)
    {
        if (_licenseClient.CurrentUser is null)
        {
            TrialBanner.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            TrialSidebarItem.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            LicenseTrialCard.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }

        TrialSidebarItem.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        LicenseTrialCard.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

        var pendingTrialCard = HasActiveActivityAuthorization(_latestLicenseSummary);
        var pendingTrialRemainingSeconds = GetActivityRemainingSeconds(_latestLicenseSummary);
        if (pendingTrialCard)
        {
            TrialBanner.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            TrialSidebarDetailText.Text = "卡包待激活 · 邀请体验剩余 " + PlayerUiPolicy.FormatDurationCn(pendingTrialRemainingSeconds);
            LicenseTrialStatusText.Text = "30 分钟体验卡已存入卡包，不影响当前邀请时长（剩余 " + PlayerUiPolicy.FormatDurationCn(pendingTrialRemainingSeconds) + "）。";
            LicenseTrialActionButton.Content = "立即激活卡片";
            return;
        }

        // In timed mode the snapshot's live balance is used; otherwise the license-reported timed
        // seconds are used.
        var timedSeconds = snapshot.BillingMode == PlaybackBillingMode.Timed
            ? snapshot.TimedRemainingSeconds
            : _licenseTimedRemainingSeconds;
        if (_freeTrialSession && timedSeconds > 0)
        {
            var label = FormatTimedBalance(timedSeconds);
            TrialBanner.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            TrialBannerTitleText.Text = "免费体验剩余 " + label;
            TrialBannerDetailText.Text = "体验期间无需支付；结束后可购买套餐继续播放。";
            TrialBannerActionButton.Content = "查看套餐";
            TrialSidebarText.Text = "免费体验";
            TrialSidebarDetailText.Text = "剩余 " + label;
            LicenseTrialStatusText.Text = "免费体验剩余 " + label + "，播放时自动扣减，暂停时不消耗。";
            LicenseTrialActionButton.Content = "查看套餐";
            return;
        }

        if (_freeTrialAvailable)
        {
            // ActivityExpiresAt is compared against DateTime.UtcNow, so it must hold a UTC time
            // for this check to be correct.
            var activityExpired = _latestLicenseSummary?.ActivityExpiresAt is { } activityExpiresAt
                                  && activityExpiresAt <= DateTime.UtcNow;
            var title = activityExpired
                ? "邀请体验已到期 · 30 分钟卡待激活"
                : _experimentAssignment.TrialCopyVariant == "benefit" ? "免费听 30 分钟，无需支付" : "新用户可免费体验 30 分钟";
            TrialBanner.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            TrialBannerTitleText.Text = title;
            TrialBannerDetailText.Text = activityExpired
                ? "一键激活卡片，无缝继续播放；不会重复扣除邀请时长。"
                : "体验卡已存入卡包，激活后播放时扣减，先体验效果再决定是否购买。";
            TrialBannerActionButton.Content = activityExpired ? "立即激活 30 分钟" : "激活免费体验";
            TrialSidebarText.Text = "免费体验卡";
            TrialSidebarDetailText.Text = "30 分钟待激活";
            LicenseTrialStatusText.Text = activityExpired
                ? "邀请体验已到期，你仍有一张 30 分钟体验卡可立即激活。"
                : "你已获得 30 分钟免费体验卡，激活后播放时扣减，无需支付。";
            LicenseTrialActionButton.Content = "立即激活卡片";
            return;
        }

        TrialBanner.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        TrialSidebarItem.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        LicenseTrialCard.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// This is called on every timer tick. Each prompt below is guarded by a flag or set so it
    /// fires at most once per session. The method does nothing outside a free-trial session or
    /// while an activity authorization is active.
    /// </summary>
    private void ApplyTrialCountdown(PlaybackSnapshot snapshot)
    {
        if (!_freeTrialSession || HasActiveActivityAuthorization(_latestLicenseSummary))
        {
            return;
        }

        var isTimedMode = snapshot.BillingMode == PlaybackBillingMode.Timed;
        var remaining = isTimedMode ? snapshot.TimedRemainingSeconds : _licenseTimedRemainingSeconds;
        // Minutes are rounded up, so 241 seconds counts as 5 minutes and 1 second counts as 1.
        var remainingMinutes = (int)Math.Ceiling(remaining / 60.0);

        if (remaining <= 0)
        {
            // The end prompt needs the balance at zero, playback stopped or failed, and either
            // timed mode or a TimedBalanceExhausted error. _trialEndPromptShown then blocks it for
            // the rest of the session.
            if ((isTimedMode || snapshot.ErrorCode == PlaybackErrorCode.TimedBalanceExhausted)
                && !_trialEndPromptShown
                && snapshot.State is PlaybackState.Idle or PlaybackState.Failed)
            {
                _trialEndPromptShown = true;
                TrackEvent("trial_ended");
                _ = EvaluateTrialDurationReminderAsync();
            }
            return;
        }

        // The recharge offer opens once the balance is at or under 300 seconds (five minutes) and
        // is not shown again.
        if (remaining <= 300 && !_firstRechargeOfferShown)
        {
            _firstRechargeOfferShown = true;
            TrackEvent("trial_recharge_offer_shown");
            _ = ShowTrialExpiringDialogAsync();
        }

        var warningStep = _experimentAssignment.TrialWarningMinutes;
        // HashSet.Add returns false once the step is recorded, so the warning fires once for the
        // experiment's step. For example, with a step of 10 and 541 seconds left, ceiling(9.02) is
        // 10 and the warning shows.
        if (remainingMinutes <= warningStep && _shownTrialWarnings.Add(warningStep))
        {
            _lastTrialWarningMinute = warningStep;
            TrackEvent("trial_warning_shown", new Dictionary<string, string> { ["remaining_minutes"] = remainingMinutes.ToString() });
            SetStatus("免费体验还剩约 " + remainingMinutes + " 分钟，可提前查看套餐。");
        }
    }

    /// <summary>
    /// The card scales from 94% to a slight overshoot of 101.5% at 58% of the 360 ms, then settles
    /// at full size.
    /// </summary>
    private void AnimatePlayerCardReveal()
    {
        var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(PlaybackPlayerCard);
        var compositor = visual.Compositor;
        var animation = compositor.CreateVector3KeyFrameAnimation();
        animation.InsertKeyFrame(0f, new System.Numerics.Vector3(0.94f, 0.94f, 1f));
        animation.InsertKeyFrame(0.58f, new System.Numerics.Vector3(1.015f, 1.015f, 1f));
        animation.InsertKeyFrame(1f, System.Numerics.Vector3.One);
        animation.Duration = TimeSpan.FromMilliseconds(360);
        visual.StartAnimation("Scale", animation);
    }

    private void ApplyPlayerVisuals(PlaybackSnapshot snapshot)
    {
        // When no title is known, the fallback text depends on whether audio is playing or paused.
        PlayerTitleText.Text = _currentPlaybackTitle ?? (snapshot.State is PlaybackState.Playing or PlaybackState.Paused ? "直播音频" : "等待直播标题");
        PlayerElapsedText.Text = FormatElapsed(snapshot.Elapsed);
        PlayerElapsedLabelText.Text = "当前加速时长";
        PlayerEyebrowText.Text = _experimentalAudioMode ? "GARNELIN / EXPERIMENTAL SESSION" : "GARNELIN / LIVE SESSION";
    }

    /// <summary>
    /// The level is 0 unless the state is Playing or Paused and audio level data is available. Each
    /// channel is clamped to 0–100. Stereo reports the louder channel, while mono or forced mono
    /// reports the left one. For example, left 40 and right 75 gives 75 in stereo and 40 in mono.
    /// </summary>
    private int GetPlaybackLevel(PlaybackSnapshot snapshot)
    {
        if (snapshot.State is not (PlaybackState.Playing or PlaybackState.Paused)
            || snapshot.AudioPlayback?.IsAvailable != true)
        {
            return 0;
        }

        var left = Math.Clamp(snapshot.AudioPlayback.LeftLevel, 0, 100);
        var right = Math.Clamp(snapshot.AudioPlayback.RightLevel, 0, 100);
        return !_experimentalMonoAudio && snapshot.AudioChannels != 1 ? Math.Max(left, right) : left;
    }

    /// <summary>
    /// Negative spans are clamped to zero. Hours come from TotalHours, so they are not wrapped at a
    /// day: 25 h 3 min 4 s gives "25:03:04".
    /// </summary>
    internal static string FormatElapsed(TimeSpan elapsed)
    {
        var safeElapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        return $"{(int)safeElapsed.TotalHours:00}:{safeElapsed.Minutes:00}:{safeElapsed.Seconds:00}";
    }

    private void ApplyPlaybackStatusVisuals(PlaybackSnapshot snapshot)
    {
        var statusLabel = PlayerUiPolicy.GetPlaybackStatusLabel(snapshot);

        // The switch arms are tried in order. Playing with audio output is success, and Playing
        // without output is a warning. A Failed state labelled as insufficient authorization is a
        // warning rather than a danger.
        var (backgroundKey, foregroundKey) = snapshot.State switch
        {
            PlaybackState.Playing when snapshot.AudioPlayback?.HasOutput == true => ("BelvoDexSuccessSubtleBrush", "BelvoDexSuccessBrush"),
            PlaybackState.Playing => ("BelvoDexWarningSubtleBrush", "BelvoDexWarningBrush"),
            PlaybackState.Failed when statusLabel == "授权不足" => ("BelvoDexWarningSubtleBrush", "BelvoDexWarningBrush"),
            PlaybackState.Failed => ("BelvoDexDangerSubtleBrush", "BelvoDexDangerBrush"),
            PlaybackState.Paused => ("BelvoDexWarningSubtleBrush", "BelvoDexWarningBrush"),
            _ => ("BelvoDexAccentSubtleBrush", "BelvoDexAccentBrush")
        };

        PlaybackStatusText.Text = statusLabel;
        PlaybackSummaryText.Text = statusLabel;
        // The player status prefers a "sound playing" message over the policy label only once
        // output is actually detected.
        PlayerStatusText.Text = snapshot.State == PlaybackState.Playing && snapshot.AudioPlayback?.HasOutput == true
            ? "声音播放中"
            : statusLabel;
        PlaybackStatusBadge.Background = GetThemeBrush(backgroundKey);
        PlaybackStatusText.Foreground = GetThemeBrush(foregroundKey);
    }

    private void ApplyAudioPlaybackVisuals(PlaybackSnapshot snapshot)
    {
        var playback = snapshot.AudioPlayback;
        // The audio-detected event is tracked once; _audioDetectedForSession blocks repeats on
        // later ticks.
        if (playback?.HasOutput == true && !_audioDetectedForSession)
        {
            _audioDetectedForSession = true;
            TrackEvent("playback_audio_detected");
        }
        BrowserStatusText.Text = PlayerUiPolicy.GetBrowserStatusLabel(snapshot.State);
        AudioOutputStatusText.Text = PlayerUiPolicy.GetAudioOutputStatusLabel(snapshot);
        _ = snapshot.FlvSelection;
        FlvInfoPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        StatusText.Text = snapshot.State == PlaybackState.Playing
            ? playback?.HasOutput == true ? "声音播放中，低延迟音频正在输出" : "直播链路已启动，正在等待声音输出"
            : snapshot.Message;

        // The level panel needs both available audio data and a Playing or Paused state; the
        // pattern binds before &&.
        var showAudioLevel = playback?.IsAvailable == true && snapshot.State is PlaybackState.Playing or PlaybackState.Paused;
        AudioLevelPanel.Visibility = showAudioLevel ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        ApplyAudioChannelVisuals(snapshot.AudioChannels);

        // A missing audio playback object shows both meters at 0%.
        var leftLevel = playback?.LeftLevel ?? 0;
        var rightLevel = playback?.RightLevel ?? 0;
        LeftAudioLevelBar.Value = leftLevel;
        RightAudioLevelBar.Value = rightLevel;
        LeftAudioLevelText.Text = $"{leftLevel}%";
        RightAudioLevelText.Text = $"{rightLevel}%";
        PlayerLeftAudioLevelBar.Value = leftLevel;
        PlayerRightAudioLevelBar.Value = rightLevel;
        PlayerLeftAudioLevelText.Text = $"{leftLevel}%";
        PlayerRightAudioLevelText.Text = $"{rightLevel}%";
    }

    /// <summary>
    /// Negative input is clamped to 0. Hours are not padded, while minutes and seconds are: 3725
    /// seconds gives "1:02:05".
    /// </summary>
    private static string FormatTimedBalance(long seconds)
    {
        var safeSeconds = Math.Max(0L, seconds);
        var hours = safeSeconds / 3600;
        var minutes = safeSeconds % 3600 / 60;
        var remain = safeSeconds % 60;
        return $"{hours}:{minutes:00}:{remain:00}";
    }

    /// <summary>
    /// Choosing the mode that is already active does nothing. Switching to experimental also forces
    /// mono audio on, and the saved settings keep mono on whenever experimental mode is on.
    /// </summary>
    private void ToggleAudioMode(bool nextExperimental)
    {
        if (nextExperimental == _experimentalAudioMode)
        {
            return;
        }

        try
        {
            // The coordinator is changed before anything is saved. A PlaybackException here, or
            // from the mono call, is handled by putting the toggle back to the current mode.
            _coordinator.SetExperimentalAudioMode(nextExperimental);
            if (nextExperimental && !_experimentalMonoAudio)
            {
                _coordinator.SetExperimentalMonoAudio(true);
                _experimentalMonoAudio = true;
                SetMonoAudioToggle(true);
            }
            var settings = _settings with
            {
                ExperimentalAudioMode = nextExperimental,
                ExperimentalMonoAudio = nextExperimental || _experimentalMonoAudio
            };
            _settingsStore.Save(settings);
            // _settings is replaced only after Save succeeds, so the in-memory settings match what
            // is on disk.
            _settings = settings;
        }
        catch (PlaybackException exception)
        {
            _logger.Error("切换音频模式失败。", exception);
            SetAudioToggle(_experimentalAudioMode);
            SetStatus(Core.Playback.ClientErrorPresenter.Format("音频模式切换失败，请稍后重试。", "P-SETTINGS-001", exception));
            return;
        }
        catch (IOException exception)
        {
            // The coordinator has already switched, so the UI takes the new mode even though
            // _settings still holds the old values. The mono change made above, if any, also stays
            // in effect.
            _logger.Error("音频模式已切换，但保存设置失败。", exception);
            _experimentalAudioMode = nextExperimental;
            SetAudioToggle(nextExperimental);
            PlaybackMonoAudioSwitch.IsEnabled = nextExperimental;
            PlayerMonoChannelSwitch.IsEnabled = nextExperimental;
            ApplyPlayerControlState();
            ApplyAudioChannelVisuals(_latestPlaybackSnapshot.AudioChannels);
            SetStatus(Core.Playback.ClientErrorPresenter.Format("音频模式已切换，但设置未能保存。", "P-SETTINGS-002", exception));
            return;
        }
        catch (UnauthorizedAccessException exception)
        {
            // This is the same reconciliation as the IO failure case: the mode is live but not
            // saved, and _settings is left unchanged.
            _logger.Error("音频模式已切换，但没有权限保存设置。", exception);
            _experimentalAudioMode = nextExperimental;
            SetAudioToggle(nextExperimental);
            PlaybackMonoAudioSwitch.IsEnabled = nextExperimental;
            ApplyAudioChannelVisuals(_latestPlaybackSnapshot.AudioChannels);
            SetStatus(Core.Playback.ClientErrorPresenter.Format("音频模式已切换，但设置未能保存。", "P-SETTINGS-003", exception));
            return;
        }

        // This is the success path, reached only when both the coordinator change and the save
        // went through.
        _experimentalAudioMode = nextExperimental;
        SetAudioToggle(nextExperimental);
        PlaybackMonoAudioSwitch.IsEnabled = nextExperimental;
        ApplyAudioChannelVisuals(_latestPlaybackSnapshot.AudioChannels);
        SetStatus(nextExperimental ? "实验模式可以优化播放流畅度，可能产生短暂音调变化。" : "已切换到传统模式，播放设置已恢复。");
    }

    private void MonoAudioToggle_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // Events are ignored while _ignoreMonoAudioToggle is set, and from senders that aren't a
        // ModeSegmentedSwitch, because the new value is read from that switch's IsOn.
        if (_ignoreMonoAudioToggle || sender is not ModeSegmentedSwitch toggle)
        {
            return;
        }

        ToggleMonoAudio(toggle.IsOn);
    }
}
