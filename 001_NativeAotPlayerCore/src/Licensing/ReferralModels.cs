/*
 * Immutable records that carry referral and balance data for licensing, with no logic of their own
 * and compared by value.
 */
namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Only the code and the three counts are required; absent reward settings stay null, Segment falls
/// back to Newcomer and CommissionEnabled to false.
/// </summary>
public sealed record ReferralOverview(
    string ReferralCode,
    int PointsBalance,
    int TodaySuccessfulReferrals,
    int TotalSuccessfulReferrals,
    string? ReferralLink = null,
    string? Channel = null,
    DateTime? AttributionExpiresAt = null,
    PromotionUserSegment Segment = PromotionUserSegment.Newcomer,
    int? RegistrationPoints = null,
    int? FirstPaymentPoints = null,
    int? ReferredActivityHours = null,
    int? PointsPerTimedHour = null,
    int? TimedHoursPerRedemptionUnit = null,
    bool CommissionEnabled = false,
    string? CommissionApplicationStatus = null);

public sealed record ReferralLink(
    string Url,
    string ReferralCode,
    string? Channel,
    DateTime? AttributionExpiresAt);

public sealed record ReferralChannel(
    string Code,
    string Name,
    bool IsEnabled);

/// <summary>
/// Paging values are stored as given, so TotalPages and HasNextPage are not derived from the other
/// fields here.
/// </summary>
public sealed record BalanceTransactionListResult(
    IReadOnlyList<BalanceTransaction> Items,
    int Page,
    int PageSize,
    int TotalCount,
    int TotalPages,
    bool HasNextPage);
