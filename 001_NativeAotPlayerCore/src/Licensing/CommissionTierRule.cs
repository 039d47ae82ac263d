/*
 * Holds one commission tier's minimum valid paid amount and rate percent; IsActive defaults to
 * true and EffectiveFrom to null.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record CommissionTierRule(
    int Tier,
    decimal MinimumValidPaidAmount,
    decimal RatePercent,
    bool IsActive = true,
    DateTime? EffectiveFrom = null);
