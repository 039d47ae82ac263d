/*
 * Immutable records that carry a payout withdrawal request, per-referral commission tier progress,
 * and a card key to redeem.
 */
namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// The last three parameters have defaults (null, null, false), so positional construction can stop
/// after PaymentReference.
/// </summary>
public sealed record WithdrawalRequest(
    Guid Id,
    Guid UserId,
    decimal Amount,
    string PayoutChannel,
    string PayoutAccountMasked,
    WithdrawalRequestStatus Status,
    DateTime CreatedAt,
    DateTime? ReviewedAt,
    DateTime? PaidAt,
    string? ReviewNote,
    string? PaymentReference,
    string? RiskReason = null,
    string? AppealUrl = null,
    bool RequiresRealName = false);

public sealed record CommissionTierProgress(
    int RuleVersion,
    IReadOnlyList<DirectReferralCommissionProgress> DirectReferrals);

/// <summary>
/// The next-tier minimum and rate are nullable, while AmountToNextTier and TierProgressPercent must
/// always be supplied.
/// </summary>
public sealed record DirectReferralCommissionProgress(
    Guid ReferredUserId,
    string ReferredUserName,
    decimal ValidPaidAmount,
    int CurrentTier,
    decimal CurrentRatePercent,
    decimal CurrentTierThreshold,
    decimal? NextTierMinimumValidPaidAmount,
    decimal? NextTierRatePercent,
    decimal AmountToNextTier,
    decimal TierProgressPercent);

public sealed record RedeemCardRequest(string CardKey);
