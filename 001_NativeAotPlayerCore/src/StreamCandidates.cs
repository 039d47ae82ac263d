/*
 * Records carry the outcome of scanning a page for stream candidates: the candidates, final URL,
 * HTTP status and diagnostic flags. Computed properties pick the first playable candidate and
 * count candidates by tier and protocol.
 */
using NativeAotPlayer.Core.Extraction;

namespace NativeAotPlayer.Core;

public sealed record DiscoveryResult(
    IReadOnlyList<StreamCandidate> Candidates,
    string FinalUrl,
    bool HasRateLimit = false,
    bool HasChallenge = false)
{
    /// <summary>
    /// Picks by list order, not by any ranking, so Candidates must already be in preference order;
    /// null when nothing is playable.
    /// </summary>
    public StreamCandidate? BestPlayable => Candidates.FirstOrDefault(candidate => candidate.Playable);
    /// <summary>
    /// Status defaults to 200, so Ok holds unless an initializer changes it; for example 302 counts
    /// as ok and 404 does not.
    /// </summary>
    public bool Ok => Status is >= 200 and < 400;
    public int PlayableCount => Candidates.Count(candidate => candidate.Playable);
    /// <summary>
    /// Rebuilt on every access; BestTier falls back to "not-media" when no candidate is playable.
    /// </summary>
    public DiscoverySummary Summary => new(
        BestPlayable?.LatencyTierName ?? "not-media",
        PlayableCount,
        Candidates.Count(candidate => candidate.Protocol == StreamProtocol.RtcSignal),
        Candidates.Count(candidate => candidate.LatencyTierName == "fastest-signal"));
    public LivePlatform? Platform { get; init; }
    public string? RoomUrl { get; init; }
    public int Status { get; init; } = 200;
    public string? StatusText { get; init; } = "OK";
    public string? RoomTitle { get; init; }
    public FlvExtractionResult? PreferredSelection { get; init; }
    public DateTimeOffset FetchedAt { get; init; } = DateTimeOffset.UtcNow;
    public int BodyBytes { get; init; }
    public DiscoveryDiagnostics Diagnostics { get; init; } = DiscoveryDiagnostics.Empty;
}

public sealed record DiscoverySummary(
    string BestTier,
    int PlayableCount,
    int RtcSignalCount,
    int FastestSignalCount);

public sealed record DiscoveryDiagnostics(
    bool HasRateLimit = false,
    bool HasAccessChallenge = false,
    bool HasNoLiveStream = false,
    bool HasInitialState = false,
    bool HasLiveStream = false,
    bool HasPlayUrls = false,
    bool HasFlv = false,
    bool HasHls = false,
    bool HasWebsocket = false,
    string? Error = null,
    IReadOnlyList<string>? Markers = null)
{
    /// <summary>
    /// Shared all-defaults instance that serves as the default for Diagnostics.
    /// </summary>
    public static DiscoveryDiagnostics Empty { get; } = new();
}
