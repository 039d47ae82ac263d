namespace NativeAotPlayer.Core;

public enum LivePlatform
{
    Douyin,
    Taobao,
    Xiaohongshu,
    Kuaishou
}

/// <summary>
/// Values follow the start-up sequence from Idle to Playing; members are numeric, so inserting one
/// renumbers every later state.
/// </summary>
public enum PlaybackState
{
    Idle,
    Validating,
    OpeningBrowser,
    Capturing,
    OpeningMedia,
    ConnectingAudio,
    WaitingForAudio,
    Playing,
    Paused,
    Stopping,
    Failed
}

public enum PlaybackEnhancementStage
{
    Waiting,
    Starting,
    Active
}

public enum BrowserEngine
{
    Auto,
    ExternalCdp
}

/// <summary>
/// Unknown is last, so a new protocol added before it renumbers Unknown.
/// </summary>
public enum StreamProtocol
{
    HttpFlv,
    Hls,
    LlsSdp,
    RtcSignal,
    WebSocket,
    BlobMedia,
    Room,
    Unknown
}

public enum StreamLatencyTier
{
    Low,
    Standard,
    Unknown
}

public enum ThemePreference
{
    System,
    Light,
    Dark
}

public enum UiModePreference
{
    New,
    Legacy
}

public enum PlayerLayoutMode
{
    Wide,
    Medium,
    Compact
}

/// <summary>
/// Has no JSON string converter, so if serialized it travels as a number; add new codes at the end
/// to keep existing values stable.
/// </summary>
public enum PlaybackErrorCode
{
    Unknown,
    InvalidPageUrl,
    BrowserNotFound,
    BrowserStartupFailed,
    BrowserConnectionTimeout,
    BrowserCaptureTimeout,
    BrowserStreamNotFound,
    BrowserCaptureFailed,
    BrowserBlocked,
    LicenseRequired,
    LicenseExpired,
    LicenseRejected,
    LicenseServerUnavailable,
    LoginFailed,
    FreeTrialAlreadyClaimed,
    TimedSelectionRequired,
    TimedBalanceExhausted,
    PauseNotAvailable,
    DeviceLimitReached,
    UsernameAlreadyRegistered,
    EmailAlreadyRegistered,
    InvalidCredentials,
    PasswordPolicyFailed,
    RegistrationFailed,
    AccountInactive,
    InvalidCard,
    CardAlreadyRedeemed,
    CardRevoked,
    DeviceNotBound,
    InvalidPlaybackSession,
    RequestValidationFailed,
    RateLimitExceeded,
    MediaUrlInvalid,
    MediaAlreadyOpen,
    MediaNotOpen,
    MediaNoAudio,
    MediaOpenFailed,
    MediaDecodeFailed,
    OperationBusy,
    Cancelled,
    InvalidRegistrationCode,
    InvalidPasswordResetCode,
    RegistrationCodeCooldown,
    PasswordResetCodeCooldown,
    AudioOutputNotInitialized,
    AudioOutputFailed,
    AudioBufferUnderrun
}
