/*
 * Immutable request records for an analytics upload, where each batch states client version and
 * platform once for all its events.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record AnonymousAnalyticsBatchRequest(
    string ClientVersion,
    string Platform,
    IReadOnlyList<AnonymousAnalyticsEventRequest> Events);

/// <summary>
/// Property values are plain strings, so other data must be formatted before it is added.
/// </summary>
public sealed record AnonymousAnalyticsEventRequest(
    string Name,
    DateTime CreatedAtUtc,
    IReadOnlyDictionary<string, string> Properties);
