// Kept out of the build (see README): the other copy of jobs that MainWindow holds twice. Each one
// needs state or members this version of the window does not have; the copy noted above each member
// does the job in the build.
namespace NativeAotPlayer.App.WinUi;

internal partial class MainWindow
{
    // From MainWindow.cs: open playback; StartOpen goes through OpenPlaybackAsync.
    private async Task OpenAsync(
        string url,
        bool saveCommonAddress,
        string? shareTitle,
        bool includeVideo)
    {
        try
        {
            // Licence state is refreshed before the trial check, because
            // PrepareTrialForPlaybackAsync decides from _freeTrialAvailable,
            // _calendarLicenseActive and _licenseTimedRemainingSeconds set here.
            await RefreshPlaybackLicenseStateAsync(_lifetimeCts.Token);

            await PrepareTrialForPlaybackAsync(_lifetimeCts.Token);
            PrepareSessionAnalytics(url);

            _lastOpenedUrl = url;
            _liveRefreshAttempts = 0;
            // Any previous live-refresh loop is cancelled and replaced with a fresh token, and the
            // attempt counter is reset for the new room.
            _liveRefreshCts?.Cancel();
            _liveRefreshCts = new CancellationTokenSource();
            var playbackTitle = await _titleResolver.ResolveAsync(url, shareTitle, _lifetimeCts.Token);
            _currentPlaybackTitle = playbackTitle;
            _currentPlaybackIncludeVideo = includeVideo;

            // Failing to save the last address is logged but never aborts playback.
            try
            {
                _sessionState.SetLightweightMode(true);
                _settings = _settings with { LastAddress = url };
                _settingsStore.Save(_settings);
            }
            catch (PlaybackException exception)
            {
                _logger.Error("保存上次播放地址失败。", exception);
            }
            catch (IOException exception)
            {
                _logger.Error("保存上次播放地址失败。", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                _logger.Error("保存上次播放地址失败。", exception);
            }

            // History is recorded only after the foreground start returns without throwing.
            // SavePlaybackHistory already reloads the history on success; the extra load also runs
            // when saving failed and was only logged.
            await StartLiveForegroundAsync(url, saveCommonAddress, playbackTitle, includeVideo);
            SavePlaybackHistory(url, playbackTitle);
            LoadPlaybackHistory();
        }
        catch (OperationCanceledException)
        {
            SetStatus("已取消播放准备。");
        }
        catch (HttpRequestException exception)
        {
            _logger.Error("直播播放准备失败。", exception);
            SetErrorStatus("开始播放出现问题，请稍后重试。");
        }
        catch (PlaybackException exception)
        {
            _logger.Error("直播播放准备失败。", exception);
            SetErrorStatus("开始播放出现问题，请稍后重试。");
        }
        catch (IOException exception)
        {
            _logger.Error("直播播放准备失败。", exception);
            SetErrorStatus("开始播放出现问题，请稍后重试。");
        }
        catch (InvalidOperationException exception)
        {
            _logger.Error("直播播放准备失败。", exception);
            SetErrorStatus("开始播放出现问题，请稍后重试。");
        }
        finally
        {
            // Always releases the open gate, whether the open succeeded, failed or was cancelled.
            _ = Interlocked.Exchange(ref _openRequestPending, 0);
        }
    }

    // From MainWindow.EventHandlers.cs: clear local data; the settings page uses DeleteLocalData_Click.
    private async void ClearLocalDataButton_Click(object sender, RoutedEventArgs args)
    {
        // Clearing runs in a fixed order: history, common addresses, persisted logs, then consent
        // and settings; the counts returned here feed the summary text below.
        var historyRemoved = _playbackHistory.Clear();
        var commonRemoved = _commonAddresses.Clear();
        await _logger.ClearPersistedAsync();
        // Consent is recorded and the settings saved before the check box is unticked. Nothing
        // here writes CollectProductImprovementData, so the stored flag is whatever RecordConsent
        // leaves in _settings.
        UsagePolicyStore.RecordConsent(_settings, DateTimeOffset.UtcNow);
        _settingsStore.Save(_settings);
        ProductImprovementDataCheckBox.IsChecked = false;
        LoadPlaybackHistory();
        SetPlaybackAddress(string.Empty);
        LocalDataStatusText.Text = $"已清除 {historyRemoved} 条播放历史、{commonRemoved} 个常用地址和本地日志。";
        SetStatus("本地使用数据已清除。");
    }

    // From MainWindow.EventHandlers.cs: change password; the account page uses ChangePassword_Click.
    private async void ChangePasswordButton_Click(object sender, RoutedEventArgs args)
    {
        var currentPassword = ShowPasswordPromptDialog("修改密码", "请输入当前密码。", false, out var currentPasswordText);
        if (currentPassword is null)
        {
            return;
        }

        var newPassword = ShowPasswordPromptDialog("修改密码", "请输入新密码（8-128 位，且包含字母和数字）。", true, out var newPasswordText);
        if (newPassword is null)
        {
            return;
        }

        // Length and character rules are checked before the confirmation comparison, so a weak
        // password is rejected before a mismatch would be reported.
        if (newPasswordText != null && !IsPasswordValid(newPasswordText))
        {
            SetStatus("新密码长度为 8-128 位，且必须包含字母和数字。");
            return;
        }

        // The new password is compared with the account page's confirm box only when the dialog
        // was confirmed with its primary button.
        if (newPassword.ResultCode == ContentDialogResult.Primary
            && newPasswordText != AccountConfirmPasswordBox.Password)
        {
            SetStatus("两次输入的密码不一致，请重新修改。");
            return;
        }

        await RunLicenseOperationAsync("正在修改密码...", async cancellationToken =>
        {
            // The null-forgiving operator assumes the prompt returned text whenever it returned a
            // result; the current password falls back to an empty string instead.
            await _licenseClient.ChangePasswordAsync(currentPasswordText ?? string.Empty, newPasswordText!, cancellationToken);
            SetStatus("密码已修改，请使用新密码重新登录。");
            // After a successful change the session is handled as a licence session error, which
            // ends the current sign-in so the user must log in again.
            await HandleLicenseSessionErrorAsync();
        });
    }

    // From MainWindow.AccountSummary.cs: change password; the account page uses ChangePassword_Click.
    private async Task ChangePasswordAsync(CancellationToken cancellationToken)
    {
        var current = new PasswordBox { PlaceholderText = "当前密码", Style = (Style)Application.Current.Resources["BelvoDexTextBoxStyle"] };
        var next = new PasswordBox { PlaceholderText = "新密码", Style = (Style)Application.Current.Resources["BelvoDexTextBoxStyle"] };
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "修改密码", Content = new StackPanel { Spacing = 8, Children = { current, next } }, PrimaryButtonText = "提交", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Only the new password's length is checked locally, 8 to 72 characters inclusive; the
        // current password is sent as entered.
        if (next.Password.Length < 8 || next.Password.Length > 72)
        {
            SetStatus("新密码需为 8-72 个字符。");
            return;
        }

        await _licenseClient.ChangePasswordAsync(current.Password, next.Password, cancellationToken);
        SetStatus("密码已修改，请使用新密码登录。");
    }

    // From MainWindow.EventHandlers.cs: device management; ShowDeviceManagementDialogAsync now runs ManageDevicesAsync.
    private async Task ShowDeviceManagementDialogAsync()
    {
        await RunLicenseOperationAsync("正在加载设备...", async cancellationToken =>
        {
            // The device list is copied into an ObservableCollection so the dialog's ListView can
            // track later changes to the collection.
            var devices = new ObservableCollection<LicenseDevice>((await _licenseClient.GetDevicesAsync(cancellationToken)).Devices);
            var list = new ListView
            {
                SelectionMode = ListViewSelectionMode.None,
                Height = 360,
                Width = 600
            };
            list.ItemsSource = devices;
            // The item template is looked up in application resources by key; a missing key throws
            // when the dialog opens.
            list.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Application.Current.Resources["BelvoDexDeviceListTemplate"];
            await ShowDialogAsync(new ContentDialog
            {
                Title = "授权设备",
                Content = list,
                CloseButtonText = "关闭",
                XamlRoot = RootGrid.XamlRoot
            });
        }, false, null);
    }

    // From MainWindow.EventHandlers.cs: logout; logout goes through ConfirmAndLogoutAsync and RunLogoutAsync.
    private async void LogoutButton_Click(object sender, RoutedEventArgs args)
    {
        // Logging out while starting, playing or paused asks for confirmation first; declining
        // leaves both the session and playback unchanged.
        if (_playbackState == ClientPlaybackState.Starting
            || _playbackState == ClientPlaybackState.Playing
            || _playbackState == ClientPlaybackState.Paused)
        {
            var choice = await ShowDialogAsync(new ContentDialog
            {
                Title = "退出账号并停止当前播放？",
                Content = "停止当前播放并退出登录？",
                DefaultButton = ContentDialogButton.Close,
                PrimaryButtonText = "退出账号并停止播放",
                CloseButtonText = "取消",
                XamlRoot = RootGrid.XamlRoot
            });
            if (choice != ContentDialogResult.Primary)
            {
                return;
            }

            StartStop();
            // A short pause after starting the stop gives it time to begin before local playback
            // state is reset below.
            await Task.Delay(120);
        }

        _playbackState = ClientPlaybackState.Ready;
        _uiState = ClientUiState.Idle;
        _playbackTimer.Stop();
        _streamProgressHistory.Clear();
        _startupProofStatus = "就绪";
        _networkSignalStatus = "就绪";
        // Stopping the coordinator is not awaited; logout continues while it completes.
        _ = _coordinator.StopAsync();
        await _licenseClient.LogoutAsync();
        TrackEvent("client_logout_completed");
        await ResetLicensePresentationAsync();
        ApplyLoginGateState();
        NavigateToPage(LoginPageName);
    }

    // From MainWindow.EventHandlers.cs: device status; DeviceStatusButton uses ShowStatusDetail_Click.
    private async void DeviceStatusButton_Click(object sender, RoutedEventArgs args)
    {
        try
        {
            // The licence client is configured before every device query so the request uses the
            // current settings.
            ConfigureLicenseClient();
            var device = await _licenseClient.GetCurrentDeviceAsync(CancellationToken.None);
            // RoleLabel is converted with the current culture before being shown in the account
            // role text.
            AccountRoleText.Text = device.Device.RoleLabel.ToString(CultureInfo.CurrentCulture);
            var dialog = new ContentDialog
            {
                Title = device.Device.IsCurrent ? "当前设备状态" : "设备状态",
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        CreateDetailRow("设备名称", device.Device.DisplayName),
                        CreateDetailRow("设备 ID", "finger \u2022\u2022\u2022\u2022\u2022\u2022\u2022\u2022 " + device.Device.DeviceIdSuffix),
                        CreateDetailRow("设备角色", device.Device.RoleLabel),
                        CreateDetailRow("首次识别", LicenseFormatter.FormatDate(device.Device.FirstSeenAt, "首次登录时保存")),
                        CreateDetailRow("最近登录", LicenseFormatter.FormatDate(device.Device.LastSeenAt, "刚刚确认")),
                        CreateDetailRow("安全提示", device.Device.SecurityReminder)
                    }
                },
                CloseButtonText = "关闭",
                PrimaryButtonText = "管理设备",
                XamlRoot = RootGrid.XamlRoot
            };
            if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary)
            {
                await ShowDeviceManagementDialogAsync();
            }
        }
        catch (LicenseClientException exception)
        {
            SetStatus("无法刷新账号状态：" + exception.Message);
        }
        catch (Exception exception) when (exception is NativeAotPlayer.Core.SecretStorageException or System.Net.Http.HttpRequestException)
        {
            SetStatus("设备状态暂时无法确认，请稍后重试。");
        }
    }

    // From AppShell.WinUI.cs: activity continuation prompt; the timer calls CheckContinuationPromptAsync.
    private async Task TryShowActivityDurationContinuationDialogAsync()
    {
        if (Volatile.Read(ref _activityDurationPromptShowing) != 0
            || Volatile.Read(ref _activityDurationSwitchPending)
            || ActivityDurationSuppressedByMode()
            || _latestPlaybackSnapshot.State is not (PlaybackState.Idle or PlaybackState.Failed))
        {
            return;
        }

        var remainingSeconds = GetActivityRemainingSeconds(_latestLicenseSummary);
        // While the balance is still above the low threshold, each elapsed interval opens a fresh
        // prompt window. The threshold and deadline are armed here, and the next-prompt time is
        // pushed out by one interval.
        if (remainingSeconds > PlaybackLowBalanceThresholdSeconds)
        {
            var now = DateTime.UtcNow;
            if (now >= _activityDurationNextPromptAt)
            {
                _activityDurationPromptThresholdSeconds = PlaybackLowBalanceThresholdSeconds;
                _activityDurationPromptUntil = now.Add(ActivityDurationPromptSessionWindow);
                _activityDurationNextPromptAt = now.Add(ActivityDurationPromptInterval);
                return;
            }
        }

        // Past this point the activity time is positive and at or below the low threshold.
        if (remainingSeconds <= 0 || remainingSeconds > PlaybackLowBalanceThresholdSeconds)
        {
            return;
        }

        // A prompt is shown only inside a window armed earlier while the balance was still high.
        // If the balance was never observed above the threshold, the threshold stays at 0 and no
        // dialog appears.
        var sessionStillEligible = _activityDurationPromptThresholdSeconds > 0
                                   && DateTime.UtcNow < _activityDurationPromptUntil
                                   && remainingSeconds <= _activityDurationPromptThresholdSeconds;
        // The next-prompt time was pushed forward when the window was armed. After the interval
        // has elapsed the session is treated as stale and no dialog is shown until a new window is
        // armed.
        if (!sessionStillEligible
            || DateTime.UtcNow >= _activityDurationNextPromptAt
            || Volatile.Read(ref _restartPromptShowing))
        {
            return;
        }

        // With no timed license to switch to, the pending switch is completed with a message and
        // the prompt window is cleared, so this path does not repeat on every tick.
        if (LicensesSelectedForPrompt(_latestLicenseSummary) is not { } continuationLicenses
            || _latestLicenseSummary is null)
        {
            CompleteActivityDurationSwitch(true, "当前没有可切换的计时授权。");
            ClearActivityDurationSessionPrompt();
            return;
        }

        // The showing flag and the pushed-out next-prompt time are set before the await. Timer
        // ticks during the open dialog then return early at the first guard.
        Volatile.Write(ref _activityDurationPromptShowing, 1);
        _activityDurationNextPromptAt = DateTime.UtcNow.Add(ActivityDurationPromptInterval);
        var dialog = new ActivityDurationSwitchDialog(
            PlayerUiPolicy.FormatDurationCn(remainingSeconds),
            GetTimedLoginName(continuationLicenses))
        {
            XamlRoot = RootGrid.XamlRoot
        };

        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            ClearActivityDurationSessionPrompt();
            await SwitchToTimedAfterActivityDurationAsync(
                "邀请时长已切换为计时授权。",
                "邀请时长切换失败，请稍后重试。该邀请时长授权仍会在到期前按天使用。",
                "activity_duration_switch_dialog");
        }
        finally
        {
            // The flag is cleared in finally so a failed or cancelled dialog or switch never
            // leaves prompts blocked for good.
            Volatile.Write(ref _activityDurationPromptShowing, 0);
        }
    }

    // From AppShell.WinUI.cs: first-recharge offer; the trial countdown calls ShowTrialExpiringDialogAsync.
    private async Task ShowFirstRechargeOfferDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "还剩不足 5 分钟",
            Content = "你的体验可能即将结束。购买时牌即可继续听，USDT 小额套餐可能更省。",
            PrimaryButtonText = "查看继续听套餐",
            SecondaryButtonText = "稍后",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = _themeChoice == AppTheme.Light ? ElementTheme.Light : ElementTheme.Dark
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            if (SubscriptionPanel.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
            {
                SubscriptionPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            ShowLicenseSection();
            TrackEvent("trial_first_recharge_clicked");
        }
    }

    // From AppShell.WinUI.cs: trial-end dialog; the trial countdown calls EvaluateTrialDurationReminderAsync.
    private async Task ShowTrialEndDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "你的体验已到期",
            Content = "继续播放可购买套餐，USDT TRC20 小额套餐可能更省。",
            PrimaryButtonText = "查看购买套餐",
            SecondaryButtonText = "稍后",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = _themeChoice == AppTheme.Light ? ElementTheme.Light : ElementTheme.Dark
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            if (SubscriptionPanel.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
            {
                SubscriptionPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            ShowLicenseSection();
            TrackEvent("trial_end_clicked");
        }
    }

    // From AppShell.WinUI.cs: activity duration notice; sign-in calls SyncAssignedPromotionMessagesAsync.
    private async Task TryShowActivityDurationNotificationAsync(LicenseSummary license, CancellationToken cancellationToken)
    {
        if (DateTime.UtcNow < _activityDurationNotificationNextAt
            || license.ActivityRemainingSeconds <= PlaybackLowBalanceThresholdSeconds
            || _latestPlaybackSnapshot.State is not (PlaybackState.Idle or PlaybackState.Failed)
            || LicensesSelectedForPrompt(license) is not { } licenses)
        {
            return;
        }

        // The next-notification time is advanced before the toast is shown, so a failed toast
        // still waits a full interval before it is retried.
        _activityDurationNotificationNextAt = DateTime.UtcNow.Add(ActivityDurationPromptInterval);
        var result = NativeAotPlayer.Core.Playback.ActivityWindowsNotifier.ShowNotification(
            "GarneLin 邀请时长即将结束",
            "当前邀请时长还剩 " + PlayerUiPolicy.FormatDurationCn(license.ActivityRemainingSeconds)
            + "。可继续使用你已拥有的计时授权 " + GetTimedLoginName(licenses) + "。");
        if (!result.IsSuccess)
        {
            _logger.Warning("邀请时长解绑提醒通知显示失败：" + result.Message);
            return;
        }

        // After the toast, the code waits for the initial license load and then checks the state
        // again. Playback may have started or the summary may have changed in the meantime, so the
        // switch happens only while the player is still idle and the window is not cancelled.
        await InitialLicenseTask.ConfigureAwait(true);
        if (_latestPlaybackSnapshot.State is not (PlaybackState.Idle or PlaybackState.Failed)
            || LicensesSelectedForPrompt(_latestLicenseSummary) is not { } continuationLicenses
            || _latestLicenseSummary is null
            || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        await SwitchToTimedAfterActivityDurationAsync(
            "邀请时长已切换为计时授权。",
            "邀请时长切换失败，请稍后重试。该邀请时长授权仍会在到期前按天使用。",
            "activity_duration_switch_notification");
    }

    // From MainWindow.Core.cs: step recharge; the balance purchase flow opens OpenStepRechargeAsync.
    private async Task ShowBalanceRechargeDialogAsync(PaymentProduct product, int? timedHours, RechargeSuggestion suggestion)
    {
        var cancellationToken = _lifetimeCts.Token;
        // When the server gives no recommended option, the minimum recharge amount is used for
        // both the text and the primary button.
        var recommendedRechargeAmount = suggestion.RecommendedRechargeOption?.RechargeAmount ?? suggestion.MinimumRechargeAmount;
        var dialog = new ContentDialog
        {
            Title = $"继续支付 ¥{suggestion.ProductAmount:0.00}",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = $"剩余可用额度：¥{suggestion.BalanceAmount:0.00}", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = $"本次支付：¥{suggestion.ProductAmount:0.00}", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = $"推荐充值金额：¥{recommendedRechargeAmount:0.00}", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = $"最大可充值：¥{suggestion.MaxRechargeAmount:0.00}", TextWrapping = TextWrapping.Wrap }
                }
            },
            PrimaryButtonText = $"充值 ¥{recommendedRechargeAmount:0.00}",
            SecondaryButtonText = $"自定义充值（最高 ¥{suggestion.MaxRechargeAmount:0.00}）",
            CloseButtonText = "取消",
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = (_themeStore.Load()?.Mode ?? "dark") == "light" ? ElementTheme.Light : ElementTheme.Dark
        };

        // V2 埋点：余额不足子路径的选择弹窗。两个选项对应不同加购意图强度：
        // recommended=系统按需求自动算的金额（低门槛），custom=用户主动输入更大金额。
        // 这份分类正是"分步充值"转化漏斗的核心入口统计。
        TrackEvent("balance_recharge_dialog_shown", new Dictionary<string, string>
        {
            ["recommended_amount"] = recommendedRechargeAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            ["max_recharge_amount"] = suggestion.MaxRechargeAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
        });

        var currentSuggestion = suggestion;

        // The loop keeps the recharge choice open. "Back" from the custom amount dialog, an
        // out-of-range amount, or an insufficient-balance reply all show the main dialog again.
        // Only a QR order that was shown, a network error or a cancel leaves the loop.
        while (true)
        {
            var result = await dialog.ShowAsync();

            // This defaults to the recommended amount, so the primary button recharges that value
            // with no extra input.
            var rechargeAmount = recommendedRechargeAmount;
            if (result == ContentDialogResult.Secondary)
            {
                var amountBox = new NumberBox
                {
                    Minimum = 0.01,
                    SmallChange = 1,
                    LargeChange = 10,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                    AcceptsExpression = false,
                    PlaceholderText = $"输入充值金额（¥{currentSuggestion.MaxRechargeAmount:0.00} 上限）"
                };
                var customDialog = new ContentDialog
                {
                    Title = "自定义充值",
                    Content = amountBox,
                    PrimaryButtonText = "确认",
                    CloseButtonText = "返回",
                    XamlRoot = RootGrid.XamlRoot,
                    RequestedTheme = (_themeStore.Load()?.Mode ?? "dark") == "light" ? ElementTheme.Light : ElementTheme.Dark
                };

                var customResult = await customDialog.ShowAsync();
                // NumberBox.Value is a double and is NaN when the box is empty. NaN fails both
                // comparisons, so an empty box goes back to the choice dialog instead of being
                // cast to decimal.
                if (customResult == ContentDialogResult.Primary
                    && amountBox.Value >= 0.01
                    && amountBox.Value <= (double)currentSuggestion.MaxRechargeAmount)
                {
                    // The double-to-decimal cast can carry binary rounding. For example, 12.3
                    // typed in becomes the nearest decimal of the stored double.
                    rechargeAmount = (decimal)amountBox.Value;
                }
                else
                {
                    continue;
                }
            }
            else if (result != ContentDialogResult.Primary)
            {
                SetStatus("充值已取消");
                break;
            }

            SetStatus("正在手动充值...");
            try
            {
                // V2 埋点：字段显式使用 InvariantCulture，避免欧洲等地区习惯性使用逗号作小数点
                // 导致指标在跨地区聚合时失真。选择两档定价（recommended/custom）已先埋过 _dialog_shown
                // 事件，这里给分拆到独立金额字段，便于按显式/随手充值分组算转化率。
                TrackEvent("balance_recharge_paid", new Dictionary<string, string>
                {
                    ["recharge_amount"] = rechargeAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    ["payment_channel"] = "default"
                });
                // The recharge goes only through Alipay here, while the event records "default" as
                // the channel.
                var rechargeOrder = await _licenseClient.CreateBalanceRechargeOrderAsync(RechargeChannel.Alipay, rechargeAmount, cancellationToken);
                await ShowPaymentQrDialogAsync(rechargeOrder, cancellationToken);
                // After the QR dialog closes, the loop ends whether or not the recharge was paid.
                // The user returns to confirm the purchase themselves.
                break;
            }
            catch (LicenseClientException exception) when (exception.ApiCode == "Licensing:InsufficientBalance")
            {
                // 余额不足时回到充值选择弹窗，其他授权错误交给调用方处理。
                _logger.Error("余额不足，继续充值。", exception);
                continue;
            }
            catch (HttpRequestException exception)
            {
                _logger.Error("充值失败。", exception);
                SetErrorStatus("充值失败，请检查网络后重试。");
                break;
            }
        }
    }
}
