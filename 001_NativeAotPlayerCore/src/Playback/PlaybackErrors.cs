/*
 * Turns playback failures into user-facing error info, and picks which media URLs a player should
 * open. PlaybackErrorCatalog is the only place the enum is mapped, and all three of its public
 * entry points end in FromCode. FromCode pairs each code with a fixed diagnostic code and a
 * Chinese message. Exceptions reach it by their type; license exceptions are resolved by
 * substrings of their ApiCode, then by HTTP status. PlaybackMediaPlan reads a GrabResult, which
 * FromGrabResult also consumes, and chooses the main stream and any separate video stream by
 * platform and by whether video is required.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.Licensing;

namespace NativeAotPlayer.Core.Playback;

/// <summary>
/// CanRetry and CanChangeLink default to true, and the catalog's Create never passes them, so every
/// entry the catalog builds has both set to true.
/// </summary>
public sealed record PlaybackErrorInfo(
    PlaybackErrorCode Code,
    string DiagnosticCode,
    string UserMessage,
    bool CanRetry = true,
    bool CanChangeLink = true)
{
    public string DisplayMessage => UserMessage;
}

public static class PlaybackErrorCatalog
{
    public static PlaybackErrorInfo FromGrabResult(GrabResult result)
    {
        return FromCode(result.ErrorCode);
    }

    public static PlaybackErrorInfo FromException(Exception exception)
    {
        // Arms are tested top to bottom and the first matching type wins; TaskCanceledException is
        // an OperationCanceledException, so it also maps to Cancelled. Any HttpRequestException
        // maps to the license-server code whatever request raised it, while WebSocketException and
        // JsonException both map to BrowserCaptureFailed.
        return exception switch
        {
            OperationCanceledException => FromCode(PlaybackErrorCode.Cancelled),
            LicenseClientException licenseException => FromLicenseException(licenseException),
            PlaybackException playbackException => FromCode(playbackException.ErrorCode),
            HttpRequestException => FromCode(PlaybackErrorCode.LicenseServerUnavailable),
            WebSocketException => FromCode(PlaybackErrorCode.BrowserCaptureFailed),
            JsonException => FromCode(PlaybackErrorCode.BrowserCaptureFailed),
            _ => FromCode(PlaybackErrorCode.Unknown)
        };
    }

    public static PlaybackErrorInfo FromCode(PlaybackErrorCode code)
    {
        // The diagnostic code is the stable identifier for a case, since some user messages
        // repeat. For example, InvalidRegistrationCode and InvalidPasswordResetCode show identical
        // text but report P-LICENSE-024 and P-LICENSE-025. Any code not listed, Unknown included,
        // falls to the default arm, which reports Unknown rather than the code passed in.
        return code switch
        {
            PlaybackErrorCode.InvalidPageUrl => Create(code, "P-URL-001", "直播页地址格式不正确，请粘贴有效的 HTTP/HTTPS 地址。"),
            PlaybackErrorCode.BrowserNotFound => Create(code, "P-BROWSER-001", "未检测到 Chrome 或 Edge，请安装浏览器后重试。"),
            PlaybackErrorCode.BrowserStartupFailed => Create(code, "P-BROWSER-002", "浏览器启动失败，请关闭占用中的浏览器后重试。"),
            PlaybackErrorCode.BrowserConnectionTimeout => Create(code, "P-BROWSER-003", "浏览器响应超时，请确认浏览器可以正常启动后重试。"),
            PlaybackErrorCode.BrowserCaptureTimeout => Create(code, "P-STREAM-001", "等待直播流超时，请确认直播间正在直播后重试。"),
            PlaybackErrorCode.BrowserStreamNotFound => Create(code, "P-STREAM-002", "暂未找到可播放的直播流，请确认直播间正在直播。"),
            PlaybackErrorCode.BrowserCaptureFailed => Create(code, "P-STREAM-003", "直播流抓取失败，请稍后重试。"),
            PlaybackErrorCode.BrowserBlocked => Create(code, "P-STREAM-004", "平台要求完成安全验证或暂时限制了请求，请稍后重试。"),
            PlaybackErrorCode.LicenseRequired => Create(code, "P-LICENSE-001", "请先登录授权账户，再开始播放。"),
            PlaybackErrorCode.LicenseExpired => Create(code, "P-LICENSE-002", "授权已过期或已撤销，请兑换卡密或重新授权。"),
            PlaybackErrorCode.LicenseRejected => Create(code, "P-LICENSE-003", "授权服务拒绝了当前操作，请检查账户状态或卡密。"),
            PlaybackErrorCode.LicenseServerUnavailable => Create(code, "P-LICENSE-004", "授权服务暂时无法连接，请检查网络后重试。"),
            PlaybackErrorCode.LoginFailed => Create(code, "P-LICENSE-005", "请先在“账号”页面完成登录后重试。"),
            PlaybackErrorCode.FreeTrialAlreadyClaimed => Create(code, "P-LICENSE-006", "该账号已领取过免费体验时间，每个账号只能领取一次。"),
            PlaybackErrorCode.TimedSelectionRequired => Create(code, "P-LICENSE-007", "当前仅有计时余额，请勾选“使用计时余额”后再开始播放。"),
            PlaybackErrorCode.TimedBalanceExhausted => Create(code, "P-LICENSE-008", "计时余额已用完，播放已停止。"),
            PlaybackErrorCode.PauseNotAvailable => Create(code, "P-LICENSE-009", "到期授权按有效期计费，不能暂停；只有计时播放可以暂停。"),
            PlaybackErrorCode.DeviceLimitReached => Create(code, "P-LICENSE-010", "当前账号已达到设备数量上限，请先解绑其他设备后再播放。"),
            PlaybackErrorCode.UsernameAlreadyRegistered => Create(code, "P-LICENSE-011", "该用户名已被使用，请更换用户名。"),
            PlaybackErrorCode.EmailAlreadyRegistered => Create(code, "P-LICENSE-012", "该邮箱已注册，请直接登录或找回密码。"),
            PlaybackErrorCode.InvalidCredentials => Create(code, "P-LICENSE-013", "用户名或密码不正确，请检查后重试。"),
            PlaybackErrorCode.PasswordPolicyFailed => Create(code, "P-LICENSE-014", "密码不符合要求：长度需为 8-128 位，且包含字母和数字。"),
            PlaybackErrorCode.RegistrationFailed => Create(code, "P-LICENSE-015", "注册失败，请检查填写的信息后重试。"),
            PlaybackErrorCode.AccountInactive => Create(code, "P-LICENSE-016", "账号已停用，请联系管理员处理。"),
            PlaybackErrorCode.InvalidCard => Create(code, "P-LICENSE-017", "卡密无效或不可用，请检查卡密后重试。"),
            PlaybackErrorCode.CardAlreadyRedeemed => Create(code, "P-LICENSE-018", "这张卡密已经兑换过了，不能重复使用。"),
            PlaybackErrorCode.CardRevoked => Create(code, "P-LICENSE-019", "这张卡密已被撤销，无法兑换。"),
            PlaybackErrorCode.DeviceNotBound => Create(code, "P-LICENSE-020", "当前设备授权信息无效，请重新登录后重试。"),
            PlaybackErrorCode.InvalidPlaybackSession => Create(code, "P-LICENSE-021", "播放会话已失效，请重新打开直播间。"),
            PlaybackErrorCode.RequestValidationFailed => Create(code, "P-LICENSE-022", "提交的信息格式不正确，请检查后重试。"),
            PlaybackErrorCode.RateLimitExceeded => Create(code, "P-LICENSE-023", "操作太频繁，请稍后再试。"),
            PlaybackErrorCode.InvalidRegistrationCode => Create(code, "P-LICENSE-024", "验证码错误或已过期，请重新输入或重新获取验证码。"),
            PlaybackErrorCode.InvalidPasswordResetCode => Create(code, "P-LICENSE-025", "验证码错误或已过期，请重新输入或重新获取验证码。"),
            PlaybackErrorCode.RegistrationCodeCooldown => Create(code, "P-LICENSE-026", "验证码发送过于频繁，请等倒计时结束后再试。"),
            PlaybackErrorCode.PasswordResetCodeCooldown => Create(code, "P-LICENSE-027", "验证码发送过于频繁，请等倒计时结束后再试。"),
            PlaybackErrorCode.MediaUrlInvalid => Create(code, "P-MEDIA-001", "直播流地址无效，请重新打开直播间。"),
            PlaybackErrorCode.MediaAlreadyOpen => Create(code, "P-MEDIA-002", "当前已有媒体正在播放，请先停止后再打开新的直播间。"),
            PlaybackErrorCode.MediaNotOpen => Create(code, "P-MEDIA-003", "直播内容尚未准备好，请重新打开直播间。"),
            PlaybackErrorCode.MediaNoAudio => Create(code, "P-MEDIA-004", "直播间暂时没有可播放内容，请更换直播间或稍后重试。"),
            PlaybackErrorCode.MediaOpenFailed => Create(code, "P-MEDIA-005", "直播流打开失败，地址可能已经失效，请稍后重试。"),
            PlaybackErrorCode.MediaDecodeFailed => Create(code, "P-MEDIA-006", "直播内容播放失败，请更新播放器或更换直播间。"),
            PlaybackErrorCode.OperationBusy => Create(code, "P-PLAYER-001", "已有操作正在进行，请稍候再试。"),
            PlaybackErrorCode.Cancelled => Create(code, "P-PLAYER-002", "操作已取消。"),
            _ => Create(PlaybackErrorCode.Unknown, "P-PLAYER-999", "播放遇到意外问题，请稍后重试。")
        };
    }

    /// <summary>
    /// Each check is a case-insensitive substring test on ApiCode, and the first hit wins, so order
    /// matters. A null ApiCode makes every `?.Contains(...) == true` false and drops straight to
    /// the status-code switch. An ApiCode such as "Auth.InvalidCredentials" stops at the
    /// InvalidCredentials check and never reaches the broader "Login" test further down.
    /// </summary>
    private static PlaybackErrorInfo FromLicenseException(LicenseClientException exception)
    {
        if (exception.ApiCode?.Contains("UserNameAlreadyExists", StringComparison.OrdinalIgnoreCase) == true
            || exception.ApiCode?.Contains("UsernameTaken", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.UsernameAlreadyRegistered);
        }

        if (exception.ApiCode?.Contains("EmailAlreadyRegistered", StringComparison.OrdinalIgnoreCase) == true
            || exception.ApiCode?.Contains("EmailTaken", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.EmailAlreadyRegistered);
        }

        if (exception.ApiCode?.Contains("InvalidRegistrationCode", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.InvalidRegistrationCode);
        }

        if (exception.ApiCode?.Contains("InvalidPasswordResetCode", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.InvalidPasswordResetCode);
        }

        if (exception.ApiCode?.Contains("RegistrationCodeCooldown", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.RegistrationCodeCooldown);
        }

        if (exception.ApiCode?.Contains("PasswordResetCodeCooldown", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.PasswordResetCodeCooldown);
        }

        if (exception.ApiCode?.Contains("InvalidCredentials", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.InvalidCredentials);
        }

        if (exception.ApiCode?.Contains("PasswordPolicy", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.PasswordPolicyFailed);
        }

        if (exception.ApiCode?.Contains("RegistrationFailed", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.RegistrationFailed);
        }

        if (exception.ApiCode?.Contains("AccountInactive", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.AccountInactive);
        }

        if (exception.ApiCode?.Contains("InvalidCard", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.InvalidCard);
        }

        if (exception.ApiCode?.Contains("CardAlreadyRedeemed", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.CardAlreadyRedeemed);
        }

        if (exception.ApiCode?.Contains("CardRevoked", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.CardRevoked);
        }

        if (exception.ApiCode?.Contains("DeviceNotBound", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.DeviceNotBound);
        }

        if (exception.ApiCode?.Contains("InvalidPlaybackSession", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.InvalidPlaybackSession);
        }

        if (exception.ApiCode?.Contains("ValidationError", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.RequestValidationFailed);
        }

        if (exception.ApiCode?.Contains("RateLimitExceeded", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.RateLimitExceeded);
        }

        // "Login" is a broad substring and is tested before the free-trial, pause, device-limit
        // and license checks. A code containing both, such as "LoginDeviceLimitReached", therefore
        // maps to LoginFailed, so new specific codes belong above this check.
        if (exception.ApiCode?.Contains("Login", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.LoginFailed);
        }

        if (exception.ApiCode?.Contains("FreeTrialAlreadyClaimed", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.FreeTrialAlreadyClaimed);
        }

        if (exception.ApiCode?.Contains("CalendarPauseNotAllowed", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.PauseNotAvailable);
        }

        if (exception.ApiCode?.Contains("DeviceLimitReached", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.DeviceLimitReached);
        }

        // Expired and revoked licenses share one code and one message.
        if (exception.ApiCode?.Contains("LicenseExpired", StringComparison.OrdinalIgnoreCase) == true
            || exception.ApiCode?.Contains("LicenseRevoked", StringComparison.OrdinalIgnoreCase) == true)
        {
            return FromCode(PlaybackErrorCode.LicenseExpired);
        }

        // This is reached only when no ApiCode substring matched. 401 maps to LicenseRequired, 400
        // and 403 to LicenseRejected, and 429 to RateLimitExceeded. Any other status maps to
        // LicenseServerUnavailable.
        return exception.StatusCode switch
        {
            HttpStatusCode.Unauthorized => FromCode(PlaybackErrorCode.LicenseRequired),
            HttpStatusCode.BadRequest or HttpStatusCode.Forbidden => FromCode(PlaybackErrorCode.LicenseRejected),
            HttpStatusCode.TooManyRequests => FromCode(PlaybackErrorCode.RateLimitExceeded),
            _ => FromCode(PlaybackErrorCode.LicenseServerUnavailable)
        };
    }

    /// <summary>
    /// Only code, diagnostic code and message are passed, which keeps both retry flags at their
    /// defaults.
    /// </summary>
    private static PlaybackErrorInfo Create(PlaybackErrorCode code, string diagnosticCode, string userMessage)
    {
        return new PlaybackErrorInfo(code, diagnosticCode, userMessage);
    }
}

/// <summary>
/// Url is the stream to open, and IncludeVideo says whether video is wanted. SeparateVideoUrl is
/// non-null only on the Douyin path with video, where video may come from a different stream than
/// Url.
/// </summary>
public sealed record PlaybackMediaPlan(string Url, bool IncludeVideo, string? SeparateVideoUrl)
{
    public static PlaybackMediaPlan Create(GrabResult result, LivePlatform platform, bool requireVideo)
    {
        // FlvUrl is checked before requireVideo, so an audio-only plan also needs it.
        var mainUrl = result.FlvUrl
            ?? throw new PlaybackException("没有可播放的媒体地址。", PlaybackErrorCode.MediaUrlInvalid);

        if (!requireVideo)
        {
            return new PlaybackMediaPlan(mainUrl, false, null);
        }

        var selection = result.FlvSelection;
        // Outside Douyin, one URL carries everything. It is the selection's VideoUrl if set, else
        // its first video candidate, else the main FlvUrl.
        if (platform != LivePlatform.Douyin)
        {
            return new PlaybackMediaPlan(selection?.VideoUrl ?? selection?.VideoCandidates?.FirstOrDefault() ?? mainUrl, true, null);
        }

        var primaryUrl = selection?.Url ?? mainUrl;
        // Candidates are tried in order: the selection's VideoUrl, then each of its
        // VideoCandidates, then primaryUrl as the last resort. A URL is accepted only when
        // DouyinFlvExtractor.NormalizeUrl returns non-null for it and a throwaway
        // FlvExtractionResult built from the raw URL does not report IsAudioOnly. If none pass,
        // the method throws MediaDecodeFailed.
        var videoUrl = new[] { selection?.VideoUrl }
                .Concat(selection?.VideoCandidates ?? Array.Empty<string>())
                .Append(primaryUrl)
                .FirstOrDefault(url => DouyinFlvExtractor.NormalizeUrl(url) is not null
                    && !new FlvExtractionResult(url!, "douyin.video", null, null, null).IsAudioOnly)
            ?? throw new PlaybackException("抖音未发现非 only_audio 的 FLV 视频地址。", PlaybackErrorCode.MediaDecodeFailed);
        // When only the fallback passes, Url and SeparateVideoUrl are the same string. For
        // example, a null selection with an acceptable FlvUrl puts FlvUrl in both.
        return new PlaybackMediaPlan(primaryUrl, true, videoUrl);
    }
}
