/*
 * Immutable snapshot of one failed playback attempt that gathers error codes and stage, exception
 * details, page and stream URLs, audio state, user and device identity and version details into
 * one value.
 */
namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Record equality compares every field, so two reports with different stack traces or timestamps
/// are never equal.
/// </summary>
public sealed record PlaybackFailureReport(
    string ErrorCode,
    string DiagnosticCode,
    string FailureStage,
    string UserMessage,
    string ExceptionType,
    string ExceptionMessage,
    string ExceptionStackTrace,
    string PageUrl,
    string StreamUrl,
    long ElapsedMilliseconds,
    bool HasAudio,
    int AudioSampleRate,
    int AudioChannels,
    int AudioQueueMilliseconds,
    bool AudioHasOutput,
    int AudioLeftLevel,
    int AudioRightLevel,
    string UserName,
    string UserEmail,
    string DeviceName,
    string InstallationId,
    string OperatingSystem,
    string ClientVersion,
    string RuntimeIdentifier,
    string Architecture,
    string BrowserVersion,
    string FfmpegVersion,
    DateTime FailedAtUtc);
