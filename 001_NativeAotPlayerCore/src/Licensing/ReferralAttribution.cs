/*
 * Immutable records for referral attribution and for one page of generic results.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record ReferralAttribution(
    string Channel,
    string? Campaign,
    DateTime? AttributedAt,
    DateTime? ExpiresAt);

/// <summary>
/// HasNextPage stays false unless the caller passes it.
/// </summary>
public sealed record PagedResultDto<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int PageIndex,
    int PageSize,
    bool HasNextPage = false);
