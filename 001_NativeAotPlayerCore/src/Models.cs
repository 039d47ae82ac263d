/*
 * Defines the immutable settings, captured-response and playback-history records, plus an
 * exception that carries a playback error code alongside its message.
 */
namespace NativeAotPlayer.Core;

/// <summary>
/// Every parameter after NativeLibraryDirectory is optional with a default, so callers may pass
/// only the first four values and change others later with a with-expression.
/// </summary>
public sealed record AppSettings(
    string? BrowserPath,
    bool HeadlessBrowser,
    TimeSpan CaptureTimeout,
    string? NativeLibraryDirectory,
    string? LicenseServerUrl = AppSettings.DefaultLicenseServerUrl,
    bool ExperimentalAudioMode = true,
    bool ExperimentalMonoAudio = true,
    bool CollectProductImprovementData = true,
    ThemePreference Theme = ThemePreference.System,
    BrowserEngine BrowserEngine = BrowserEngine.Auto,
    UiModePreference UiMode = UiModePreference.New)
{
    public const string DefaultLicenseServerUrl = "https://license.example";

    /// <summary>
    /// Only the four required values are given, so the license server, the audio and
    /// data-collection flags, theme, engine and UI mode all take their parameter defaults.
    /// </summary>
    public static AppSettings Default { get; } = new(
        BrowserPath: null,
        HeadlessBrowser: false,
        CaptureTimeout: TimeSpan.FromSeconds(30),
        NativeLibraryDirectory: null);
}

public sealed record CapturedResponse(string Url, string Host, int StatusCode, string Body);

public sealed class PlaybackException : Exception
{
    /// <summary>
    /// Constructors without an error code chain to overloads that pass PlaybackErrorCode.Unknown,
    /// so ErrorCode is set in every case.
    /// </summary>
    public PlaybackException(string message)
        : this(message, PlaybackErrorCode.Unknown)
    {
    }

    public PlaybackException(string message, PlaybackErrorCode errorCode)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public PlaybackException(string message, Exception innerException)
        : this(message, innerException, PlaybackErrorCode.Unknown)
    {
    }

    public PlaybackException(string message, Exception innerException, PlaybackErrorCode errorCode)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    public PlaybackErrorCode ErrorCode { get; }
}

public sealed record PlaybackHistoryEntry(
    string Id,
    string Name,
    string Url,
    DateTime LastPlayedAtUtc,
    int PlayCount);
