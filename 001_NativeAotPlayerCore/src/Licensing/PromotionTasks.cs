/*
 * Immutable records compared by value, carrying promotion task and promotion benefit data, with
 * points and seconds held as separate fields.
 */
namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// ActivityVersion alone has a default, so callers may omit it and leave it null.
/// </summary>
public sealed record PromotionTask(
    Guid Id,
    string Code,
    string Title,
    string? Description,
    PromotionTaskStatus Status,
    int Progress,
    int Target,
    int RewardPoints,
    long RewardSeconds,
    DateTime? ExpiresAt,
    DateTime? CompletedAt,
    int? ActivityVersion = null);

public sealed record PromotionBenefit(
    Guid Id,
    string Type,
    string? Description,
    PromotionBenefitStatus Status,
    int Points,
    long GrantedSeconds,
    DateTime? ExpiresAt,
    DateTime? GrantedAt,
    string? ReferenceKey);
