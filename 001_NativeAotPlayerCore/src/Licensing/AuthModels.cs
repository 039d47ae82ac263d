/*
 * Immutable positional records that carry weekly referral-promotion totals, real-name submissions
 * with their review state, and withdrawal requests; their equality compares every field.
 */
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

public sealed record PromotionWeeklyReport(
    DateTime WeekStart,
    DateTime WeekEnd,
    int Invitations,
    int SuccessfulInvitations,
    int PaidReferrals,
    decimal ValidPaidAmount,
    decimal TotalEarned,
    decimal AmountToNextTier,
    decimal AmountToMinimumWithdrawal,
    int RuleVersion);

public sealed record SubmitRealNameRequest(
    string LegalName,
    string IdentityNumber,
    string? IdempotencyKey = null);

/// <summary>
/// ReviewedAt and ReviewNote are nullable, so this record can exist before any review has been
/// recorded.
/// </summary>
public sealed record RealNameVerification(
    Guid Id,
    Guid UserId,
    string LegalName,
    string IdentityNumberMasked,
    RealNameVerificationStatus Status,
    DateTime SubmittedAt,
    DateTime? ReviewedAt,
    string? ReviewNote);

/// <summary>
/// IdempotencyKey defaults to null, so callers may leave it out.
/// </summary>
public sealed record CreateWithdrawalRequest(
    decimal Amount,
    string PayoutChannel,
    string PayoutAccount,
    string? IdempotencyKey = null);
