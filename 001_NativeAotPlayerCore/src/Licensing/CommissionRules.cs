/*
 * Groups a list of commission tier rules under one version number, with an optional start date.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record CommissionRules(
    int Version,
    DateTime? EffectiveFrom,
    IReadOnlyList<CommissionTierRule> Tiers);
