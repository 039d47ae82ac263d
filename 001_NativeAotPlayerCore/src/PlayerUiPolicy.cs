/*
 * Maps license, entitlement, playback and layout inputs to the Chinese labels, tone keys and
 * layout choices the player UI shows. Every member is static and keeps no state, so results depend
 * only on the arguments; the one exception is GetEntitlementUiState, which also reads the system
 * clock. The entitlement and invitation-trial methods both format durations through
 * FormatDurationCn. Tones are plain strings such as "Danger" or "Normal" that callers must match
 * exactly.
 */
namespace NativeAotPlayer.Core;

public static class PlayerUiPolicy
{
    /// <summary>
    /// Used with InfoCardSpacing in GetInfoCardColumnCount; changing either shifts the widths at
    /// which the card grid gains or loses a column.
    /// </summary>
    public const double InfoCardMinWidth = 200;
    public const double InfoCardSpacing = 12;
    public const int MaxInfoCardColumns = 3;
    /// <summary>
    /// 1800 seconds is 30 minutes; both timed-balance branches of GetEntitlementUiState treat a
    /// balance at or below this as low.
    /// </summary>
    public const long LowTimedBalanceThresholdSeconds = 1800;
    /// <summary>Calendar grants at or below this many days remaining show a renewal warning.</summary>
    public const int MembershipExpiringSoonDays = 3;

    /// <summary>
    /// Label is the bare state text, while Summary appends the bound/max device counts for most
    /// states; Tone is one of "Neutral", "Success", "Warning" or "Danger".
    /// </summary>
    public sealed record DeviceBindingUiState(
        string Label,
        string Summary,
        string Detail,
        string Tone);

    public sealed record EntitlementUiState(
        string Text,
        string Tone,
        string? ActionLabel)
    {
        /// <summary>
        /// An ActionLabel that is null or empty counts as no action button.
        /// </summary>
        public bool HasAction => !string.IsNullOrEmpty(ActionLabel);
    }

    /// <summary>
    /// Checks run in a fixed order: unknown license first, then expired or revoked status (which
    /// wins regardless of counts), then a full device quota, then at least one bound device, and
    /// finally pending binding.
    /// </summary>
    public static DeviceBindingUiState GetDeviceBindingUiState(
        bool isLicenseKnown,
        string licenseStatus,
        int boundDevices,
        int maxDevices)
    {
        if (!isLicenseKnown)
        {
            return new(
                "暂时无法确认",
                "暂时无法确认",
                "请刷新授权状态后重试。",
                "Neutral");
        }

        // The comparison is ordinal, so a status such as "expired" in lower case does not match
        // and falls through to the count checks.
        if (string.Equals(licenseStatus, "Expired", StringComparison.Ordinal)
            || string.Equals(licenseStatus, "Revoked", StringComparison.Ordinal))
        {
            return new(
                "授权已过期",
                $"授权已过期 · {Math.Max(0, boundDevices)}/{Math.Max(0, maxDevices)} 台",
                "当前授权不可用于播放。",
                "Danger");
        }

        // Negative counts are clamped to zero before any comparison or display.
        var activated = Math.Max(0, boundDevices);
        var max = Math.Max(0, maxDevices);
        // A max of zero skips the quota check, so 3 bound devices with max 0 reach the Success
        // branch and show "3/0".
        if (max > 0 && activated >= max)
        {
            return new(
                "设备数量已满",
                $"设备数量已满 · {activated}/{max} 台",
                "当前账号已达到设备数量上限。",
                "Danger");
        }

        if (activated > 0)
        {
            return new(
                "已绑定",
                $"已绑定 · {activated}/{max} 台",
                "本机设备可以使用当前授权。",
                "Success");
        }

        return new(
            "待绑定",
            $"待绑定 · {activated}/{max} 台",
            "播放时将检查并绑定当前设备。",
            "Warning");
    }

    /// <summary>
    /// Finds how many cards of at least InfoCardMinWidth fit when n cards need n*200 + (n-1)*12
    /// pixels. Adding one spacing to the width lets the division use 212 per card: a width of 424
    /// gives floor(436/212) = 2, and 400 gives 1.
    /// </summary>
    public static int GetInfoCardColumnCount(double contentWidth)
    {
        if (contentWidth <= 0)
        {
            return 1;
        }

        // The clamp keeps the result between 1 and MaxInfoCardColumns, so a width of 1000 gives 3
        // rather than 4.
        return Math.Clamp(
            (int)Math.Floor((contentWidth + InfoCardSpacing) / (InfoCardMinWidth + InfoCardSpacing)),
            1,
            MaxInfoCardColumns);
    }

    public static PlayerLayoutMode GetLayoutMode(double contentWidth)
    {
        // Both thresholds are inclusive: exactly 900 is Medium and exactly 1000 is Wide. A NaN
        // width fails both comparisons and yields Compact.
        if (contentWidth >= 1000)
        {
            return PlayerLayoutMode.Wide;
        }

        if (contentWidth >= 900)
        {
            return PlayerLayoutMode.Medium;
        }

        return PlayerLayoutMode.Compact;
    }

    /// <summary>
    /// Being signed out overrides any status. Status values are matched exactly, and anything else,
    /// null included, gets the unknown label.
    /// </summary>
    public static string GetLicenseStatusLabel(bool isSignedIn, string status)
    {
        if (!isSignedIn)
        {
            return "未登录";
        }

        return status switch
        {
            "Active" => "授权有效",
            "Expired" => "授权已过期",
            "Revoked" => "授权已撤销",
            _ => "授权状态未知"
        };
    }

    /// <summary>
    /// Login shell status line when no usable balance exists.
    /// </summary>
    public static string GetNoLicenseShellStatusLine(
        string effectiveStatus,
        bool hadCalendarLicense,
        bool freeTrialAvailable)
    {
        // effectiveStatus is compared with display labels such as those from
        // GetLicenseStatusLabel, not with raw status codes. Order matters here: with an expired
        // status, no calendar license and a free trial available, the trial line wins over the
        // "duration used up" line.
        if (effectiveStatus == "授权已撤销")
        {
            return "授权已撤销";
        }

        if (effectiveStatus == "授权已过期" && hadCalendarLicense)
        {
            return "授权已过期 · 点击续费";
        }

        if (freeTrialAvailable)
        {
            return "新用户 · 可享 30 分钟免费体验";
        }

        if (effectiveStatus == "授权已过期")
        {
            return "时长已用完 · 充值续时";
        }

        return "暂无可用授权 · 点击开通会员";
    }

    /// <summary>
    /// Login shell status line for an invitation trial (邀请体验) without a calendar license.
    /// </summary>
    public static string GetActivityShellStatusLine(
        DateTime? activityExpiresAtUtc,
        bool freeTrialAvailable,
        DateTime nowUtc)
    {
        // When an expiry is present, the remaining time is rounded up, so 0.2 seconds left still
        // shows as 1 second. An expired invitation without a trial, or no expiry at all, falls
        // through to the checks below.
        if (activityExpiresAtUtc is { } until)
        {
            var remaining = Math.Max(0, (long)Math.Ceiling((until - nowUtc).TotalSeconds));
            if (remaining > 0)
            {
                return "邀请体验中 · 剩余 " + FormatDurationCn(remaining);
            }

            if (freeTrialAvailable)
            {
                return "邀请体验已到期 · 尚有 30 分钟体验卡待激活";
            }
        }

        // With no expiry and a trial available, this method and GetNoLicenseShellStatusLine show
        // the same new-user line.
        if (!freeTrialAvailable)
        {
            return "暂无可用授权 · 点击开通会员";
        }

        return "新用户 · 可享 30 分钟免费体验";
    }

    public static string GetPlaybackStatusLabel(PlaybackState state, string message)
    {
        // The null-conditional call makes a null message count as not containing the text. Any
        // failure whose message mentions "授权" gets the license label instead of the generic
        // failure label.
        if (state == PlaybackState.Failed &&
            message?.Contains("授权", StringComparison.Ordinal) == true)
        {
            return "授权不足";
        }

        // The six start-up states share one "connecting" label here; the snapshot overload below
        // gives each its own text.
        return state switch
        {
            PlaybackState.Idle => "就绪",
            PlaybackState.Validating or PlaybackState.OpeningBrowser or PlaybackState.Capturing or PlaybackState.OpeningMedia or
                PlaybackState.ConnectingAudio or PlaybackState.WaitingForAudio => "正在连接",
            PlaybackState.Playing => "声音播放中",
            PlaybackState.Paused => "已暂停",
            PlaybackState.Stopping => "正在停止",
            PlaybackState.Failed => "播放失败",
            _ => "处理中"
        };
    }

    /// <summary>
    /// This is the finer-grained overload. While playing, it reports sound only once the audio
    /// snapshot says there is output; a missing AudioPlayback counts as no output.
    /// </summary>
    public static string GetPlaybackStatusLabel(PlaybackSnapshot snapshot)
    {
        if (snapshot.State == PlaybackState.Failed &&
            snapshot.Message.Contains("授权", StringComparison.Ordinal))
        {
            return "授权不足";
        }

        return snapshot.State switch
        {
            PlaybackState.Idle => "等待开始",
            PlaybackState.Validating => "正在验证授权",
            PlaybackState.OpeningBrowser => "正在打开网页",
            PlaybackState.Capturing => "正在获取音频",
            PlaybackState.OpeningMedia => "正在连接音频",
            PlaybackState.ConnectingAudio => "正在连接音频输出",
            PlaybackState.WaitingForAudio => "等待声音输出",
            PlaybackState.Playing => snapshot.AudioPlayback?.HasOutput == true ? "声音播放中" : "等待声音",
            PlaybackState.Paused => "声音已暂停",
            PlaybackState.Stopping => "正在停止",
            PlaybackState.Failed => "播放失败",
            _ => "处理中"
        };
    }

    public static string GetLatencyLabel(AudioPlaybackSnapshot? audioPlayback)
    {
        // A null snapshot and an unavailable one both give "--". Otherwise a negative queue length
        // is shown as 0 ms.
        if (audioPlayback?.IsAvailable != true)
        {
            return "--";
        }

        return $"{Math.Max(0, audioPlayback.QueueMilliseconds)} ms";
    }

    public static string GetBrowserStatusLabel(PlaybackState state)
    {
        // Every state from Capturing through Paused means the page is already open. Idle and any
        // unlisted value show "not opened yet".
        return state switch
        {
            PlaybackState.Validating => "正在验证授权",
            PlaybackState.OpeningBrowser => "正在打开直播网页",
            PlaybackState.Capturing or PlaybackState.OpeningMedia or PlaybackState.ConnectingAudio or
                PlaybackState.WaitingForAudio or PlaybackState.Playing or PlaybackState.Paused => "直播网页已打开",
            PlaybackState.Stopping => "正在关闭直播网页",
            PlaybackState.Failed => "直播网页状态未知",
            _ => "尚未打开"
        };
    }

    public static string GetAudioOutputStatusLabel(PlaybackSnapshot snapshot)
    {
        // Unlike the playback label, OpeningBrowser is not listed here, so it falls to the default
        // "waiting to start" text together with Idle.
        return snapshot.State switch
        {
            PlaybackState.Playing => snapshot.AudioPlayback?.HasOutput == true ? "声音播放中" : "正在等待声音输出",
            PlaybackState.Validating => "等待授权验证",
            PlaybackState.OpeningMedia or PlaybackState.ConnectingAudio => "正在连接直播音频",
            PlaybackState.WaitingForAudio => "正在等待声音输出",
            PlaybackState.Capturing => "等待直播音频",
            PlaybackState.Paused => "声音已暂停",
            PlaybackState.Failed => "音频播放失败",
            PlaybackState.Stopping => "正在停止声音输出",
            _ => "等待开始"
        };
    }

    public static string GetPlaybackStatusShortLabel(PlaybackState state)
    {
        // Validating shares the "opening" text with the media and audio connection states, while
        // OpeningBrowser and Capturing show "parsing".
        return state switch
        {
            PlaybackState.Idle => "等待播放",
            PlaybackState.Validating => "打开中",
            PlaybackState.OpeningBrowser or PlaybackState.Capturing => "解析中",
            PlaybackState.OpeningMedia or PlaybackState.ConnectingAudio or PlaybackState.WaitingForAudio => "打开中",
            PlaybackState.Playing => "播放中",
            PlaybackState.Paused => "已暂停",
            PlaybackState.Stopping => "停止中",
            PlaybackState.Failed => "错误",
            _ => "等待播放"
        };
    }

    public static bool GetIsBusy(PlaybackState state)
    {
        // This is the same six-state set that GetEnhancementStage maps to Starting.
        return state is PlaybackState.Validating or PlaybackState.OpeningBrowser or PlaybackState.Capturing
            or PlaybackState.OpeningMedia or PlaybackState.ConnectingAudio or PlaybackState.WaitingForAudio;
    }

    public static PlaybackEnhancementStage GetEnhancementStage(PlaybackState state)
    {
        return state switch
        {
            PlaybackState.Validating or PlaybackState.OpeningBrowser or PlaybackState.Capturing or PlaybackState.OpeningMedia or PlaybackState.ConnectingAudio or PlaybackState.WaitingForAudio => PlaybackEnhancementStage.Starting,
            PlaybackState.Playing => PlaybackEnhancementStage.Active,
            _ => PlaybackEnhancementStage.Waiting
        };
    }

    public static double GetEnhancementProgress(PlaybackEnhancementStage stage)
    {
        // Waiting shows a small fixed fill of 0.14 rather than zero.
        return stage switch
        {
            PlaybackEnhancementStage.Starting => 0.58,
            PlaybackEnhancementStage.Active => 1,
            _ => 0.14
        };
    }

    public static string GetCenterStatusText(PlaybackState state)
    {
        return state switch
        {
            PlaybackState.Validating => "正在检查播放权限",
            PlaybackState.Playing => "声音播放中",
            PlaybackState.Paused => "已暂停",
            PlaybackState.Failed => "播放失败",
            _ => "等待播放"
        };
    }

    public static AudioChannelUiState GetAudioChannelUiState(
        bool experimentalAudioMode,
        bool experimentalMonoAudio,
        int audioChannels)
    {
        // The mono flag only matters in experimental mode. With the mode off, a 2-channel stream
        // is stereo even when experimentalMonoAudio is true.
        var mono = experimentalMonoAudio || audioChannels == 1;

        // Outside experimental mode no notice is shown, and the right level meter is hidden only
        // for a real 1-channel stream.
        if (!experimentalAudioMode)
        {
            if (audioChannels == 1)
            {
                return new AudioChannelUiState(
                    ShowNotice: false,
                    ShowRightLevel: false,
                    IsMono: true,
                    Notice: string.Empty);
            }

            return new AudioChannelUiState(
                ShowNotice: false,
                ShowRightLevel: true,
                IsMono: false,
                Notice: string.Empty);
        }

        // In experimental mode a notice is always shown; its text and the right-meter visibility
        // depend on whether mono was selected or reported.
        if (!mono)
        {
            return new AudioChannelUiState(
                ShowNotice: true,
                ShowRightLevel: true,
                IsMono: false,
                Notice: "实验模式可以优化播放流畅度，可能产生短暂音调变化。当前为双声道。若需要降低处理负载，可切换为单声道。");
        }

        return new AudioChannelUiState(
            ShowNotice: true,
            ShowRightLevel: false,
            IsMono: true,
            Notice: "实验模式可以优化播放流畅度，可能产生短暂音调变化。当前为单声道，仅显示左声道。");
    }

    public static string GetStreamTitle(string? pageTitle, string? commonAddressName)
    {
        // A title that is whitespace-only counts as missing, so the common address name or the
        // fixed fallback text is used instead.
        if (!string.IsNullOrWhiteSpace(pageTitle))
        {
            return pageTitle.Trim();
        }

        if (!string.IsNullOrWhiteSpace(commonAddressName))
        {
            return commonAddressName.Trim();
        }

        return "实时直播音频";
    }

    /// <summary>
    /// Integer division truncates, and seconds are dropped above one minute. For example, 3725
    /// gives "1 小时 2 分钟", 125 gives "2 分钟", 59 gives "59 秒", and a negative input gives "0 秒".
    /// </summary>
    public static string FormatDurationCn(long seconds)
    {
        var remaining = Math.Max(0, seconds);
        if (remaining >= 3600)
        {
            var hours = remaining / 3600;
            var minutes = remaining % 3600 / 60;
            return $"{hours} 小时 {minutes} 分钟";
        }

        if (remaining >= 60)
        {
            return $"{remaining / 60} 分钟";
        }

        return $"{remaining} 秒";
    }

    /// <summary>
    /// Uses binary units with at most one decimal and no trailing zero: 1536 gives "1.5KiB" and
    /// 2048 gives "2KiB". The decimal separator follows the current culture.
    /// </summary>
    public static string FormatByteCount(long bytes)
    {
        var remaining = Math.Max(0, bytes);
        if (remaining >= 1024L * 1024)
        {
            return $"{remaining / (1024.0 * 1024):0.#}MiB";
        }

        if (remaining >= 1024)
        {
            return $"{remaining / 1024.0:0.#}KiB";
        }

        return $"{remaining}B";
    }

    /// <summary>
    /// Entitlement row: shows the playback basis in Chinese, with optional renewal/recharge guidance.
    /// </summary>
    public static EntitlementUiState GetEntitlementUiState(
        Licensing.PlaybackBillingMode? billingMode,
        long sessionTimedRemainingSeconds,
        bool calendarActive,
        bool isPermanent,
        DateTime? expiresAtUtc,
        long licenseTimedRemainingSeconds)
    {
        // Timed billing takes precedence over every calendar or license field, and only the
        // session balance is consulted. For example, 1200 seconds gives the low-balance text with
        // "20 分钟".
        if (billingMode == Licensing.PlaybackBillingMode.Timed)
        {
            var sessionSeconds = Math.Max(0, sessionTimedRemainingSeconds);
            if (sessionSeconds <= 0)
            {
                return new EntitlementUiState(
                    "时长已用完 · 充值后继续播放",
                    "Danger",
                    "立即充值");
            }

            if (sessionSeconds <= LowTimedBalanceThresholdSeconds)
            {
                return new EntitlementUiState(
                    "剩余时长不足 " + FormatDurationCn(sessionSeconds) + " · 充值后不中断播放",
                    "Danger",
                    "立即充值");
            }

            return new EntitlementUiState(
                "剩余时长 " + FormatDurationCn(sessionSeconds),
                "Normal",
                null);
        }

        // A permanent grant counts only while calendarActive is true. An inactive permanent grant
        // with an expiry skips both this branch and the expired branch below.
        if (calendarActive && isPermanent)
        {
            return new EntitlementUiState("永久权益，不限播放时长", "Normal", null);
        }

        // An active calendar grant with no end time gets a neutral message and no action.
        if (calendarActive && expiresAtUtc is null)
        {
            return new EntitlementUiState(
                "活动时长授权有效，播放后显示结束时间",
                "Normal",
                null);
        }

        if (expiresAtUtc is { } until)
        {
            // The date is formatted in Beijing time, but the day count is taken from UTC. Rounding
            // up means 2.1 days left shows as 3.
            var until_cn = BeijingTime.ToBeijing(until);
            var daysLeft = (int)Math.Ceiling((until - DateTime.UtcNow).TotalDays);
            // More than MembershipExpiringSoonDays left counts as normal. With 3 or fewer, the
            // warning branch below applies, showing a negative count as 0.
            if (calendarActive && daysLeft > MembershipExpiringSoonDays)
            {
                return new EntitlementUiState(
                    $"有效期至 {until_cn:yyyy-MM-dd} · 还剩 {daysLeft} 天",
                    "Normal",
                    null);
            }

            if (calendarActive)
            {
                return new EntitlementUiState(
                    $"即将到期 · 还剩 {Math.Max(0, daysLeft)} 天（{until_cn:yyyy-MM-dd}）",
                    "Warning",
                    "立即续费");
            }

            // An inactive grant that is not permanent is reported as expired. An inactive
            // permanent one falls through to the timed balance below.
            if (!isPermanent)
            {
                return new EntitlementUiState(
                    "授权已到期 · 续费后即可继续播放",
                    "Danger",
                    "立即续费");
            }
        }

        // This fallback uses the license's timed balance. A low balance here gets the "Warning"
        // tone, whereas a low session balance above gets "Danger".
        var fallbackSeconds = Math.Max(0, licenseTimedRemainingSeconds);
        if (fallbackSeconds > 0)
        {
            if (fallbackSeconds <= LowTimedBalanceThresholdSeconds)
            {
                return new EntitlementUiState(
                    "剩余时长不足 " + FormatDurationCn(fallbackSeconds) + " · 充值后不中断播放",
                    "Warning",
                    "立即充值");
            }

            return new EntitlementUiState(
                "剩余时长 " + FormatDurationCn(fallbackSeconds) + " · 播放时扣减，暂停不消耗",
                "Normal",
                null);
        }

        // Reached when there is no timed balance and no calendar branch returned, for example an
        // inactive permanent grant with no timed seconds.
        return new EntitlementUiState("开通会员，解锁完整播放", "Normal", null);
    }

    /// <summary>
    /// Notice is empty whenever ShowNotice is false.
    /// </summary>
    public sealed record AudioChannelUiState(
        bool ShowNotice,
        bool ShowRightLevel,
        bool IsMono,
        string Notice);
}
