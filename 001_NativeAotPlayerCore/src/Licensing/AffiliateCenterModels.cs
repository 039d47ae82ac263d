/*
 * Immutable records that hold affiliate data: a promotion segment with its tasks and benefits,
 * point ledger entries, referral invitations, and a points redemption request with its result.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record PromotionTasksOverview(
    PromotionUserSegment Segment,
    IReadOnlyList<PromotionTask> Tasks,
    IReadOnlyList<PromotionBenefit> Benefits);

public sealed record PointLedgerEntry(Guid Id, int Amount, int BalanceAfter, PointLedgerEntryType Type, string Source, string Description, string? ReferenceKey, DateTime? ExpiresAt, DateTime CreatedAt);
public sealed record ReferralInvitation(Guid ReferredUserId, string ReferredUserName, DateTime RegisteredAt, bool HasPaid, DateTime? FirstPaidAt, decimal ValidPaidAmount, decimal CommissionEarned, string Status);
/// <summary>
/// IdempotencyKey defaults to null, so callers may leave it out, while RequestId and Points must
/// always be given.
/// </summary>
public sealed record RedeemPointsRequest(Guid RequestId, int Points, string? IdempotencyKey = null);

public sealed record PointRedemption(Guid RequestId, int Points, long GrantedSeconds, int PointsBalance, DateTime CreatedAt);
