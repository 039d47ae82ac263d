namespace NativeAotPlayer.Core;

/// <summary>Explains where a naked capture finished and whether a fallback was required.</summary>
public sealed record CaptureDiagnostics(
    string Source,
    TimeSpan Total,
    TimeSpan? Request = null,
    TimeSpan? BrowserStartup = null,
    TimeSpan? CdpConnect = null,
    TimeSpan? Navigation = null,
    TimeSpan? ResponseWait = null,
    TimeSpan? ResponseBody = null,
    TimeSpan? Extraction = null,
    int CandidateResponses = 0,
    int BodyReadRetries = 0,
    string? FallbackReason = null,
    IReadOnlyList<string>? Markers = null);
