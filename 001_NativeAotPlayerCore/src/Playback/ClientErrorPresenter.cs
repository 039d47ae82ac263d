namespace NativeAotPlayer.Core.Playback;

public static class ClientErrorPresenter
{
    public static string Format(PlaybackErrorInfo error, Exception exception)
        => Format(error.UserMessage, error.DiagnosticCode, exception);

    /// <summary>
    /// The message and the code are joined with no separator, so userMessage should end with its
    /// own punctuation or spacing.
    /// </summary>
    public static string Format(string userMessage, string diagnosticCode, Exception exception)
        => userMessage + "错误码：" + diagnosticCode;

    /// <summary>
    /// One line of a support report: the diagnostic code, then its detail.
    /// </summary>
    public static string Diagnostics(string diagnosticCode, string diagnostics)
        => "诊断码：" + diagnosticCode + " · " + diagnostics;
}
