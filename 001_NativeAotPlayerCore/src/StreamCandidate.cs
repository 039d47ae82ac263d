namespace NativeAotPlayer.Core;

/// <summary>
/// A stream descriptor: a protocol, a play URL, a latency tier, and a quality score.
/// </summary>
public sealed record StreamCandidate(
    string Id,
    string Url,
    StreamProtocol Protocol,
    bool Playable,
    StreamLatencyTier LatencyTier,
    int QualityScore,
    string? Source = null,
    string? Label = null,
    IReadOnlyList<string>? Notes = null)
{
    /// <summary>Human-readable latency tier name.</summary>
    public string LatencyTierName => Protocol switch
    {
        StreamProtocol.LlsSdp or StreamProtocol.RtcSignal => "fastest-signal",
        StreamProtocol.HttpFlv or StreamProtocol.Hls => "usable",
        StreamProtocol.WebSocket or StreamProtocol.BlobMedia => "compatible",
        StreamProtocol.Room => "not-media",
        _ => "unknown"
    };
}
