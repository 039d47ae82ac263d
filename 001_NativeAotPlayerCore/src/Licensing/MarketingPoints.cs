using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Marketing points summary exchanged as JSON (DTO).
/// </summary>
/// <param name="Balance">The balance value kept on the record.</param>
/// <param name="PointsPerTimedHour">The points per timed hour value kept on the record.</param>
/// <param name="TimedHoursPerRedemptionUnit">The timed hours per redemption unit value kept on the record.</param>
public sealed record MarketingPointsOverview(
    [property: JsonPropertyName("balance")] int Balance,
    [property: JsonPropertyName("points_per_timed_hour")] int PointsPerTimedHour,
    [property: JsonPropertyName("timed_hours_per_redemption_unit")] int TimedHoursPerRedemptionUnit = 1);

/// <summary>
/// Commission tier exchanged as JSON (DTO).
/// </summary>
/// <param name="Tier">The tier value kept on the record.</param>
/// <param name="MinimumValidPaidAmount">The minimum valid paid amount value kept on the record.</param>
/// <param name="RatePercent">The rate percent value kept on the record.</param>
public sealed record CommissionTier(
    [property: JsonPropertyName("tier")] int Tier,
    [property: JsonPropertyName("minimum_valid_paid_amount")] decimal MinimumValidPaidAmount,
    [property: JsonPropertyName("rate_percent")] decimal RatePercent);

/// <summary>
/// Commission account overview exchanged as JSON (DTO).
/// </summary>
/// <param name="AvailableBalance">The available balance value kept on the record.</param>
/// <param name="FrozenBalance">The frozen balance value kept on the record.</param>
/// <param name="TotalEarned">The total earned value kept on the record.</param>
/// <param name="TotalWithdrawn">The total withdrawn value kept on the record.</param>
/// <param name="MinimumWithdrawalAmount">The minimum withdrawal amount value kept on the record.</param>
/// <param name="TotalValidPaidAmountAcrossDirectReferrals">The total valid paid amount across direct referrals value kept on the record.</param>
/// <param name="RuleVersion">The rule version value kept on the record.</param>
/// <param name="RealNameStatus">The real name status value kept on the record.</param>
/// <param name="Tiers">The tiers value kept on the record.</param>
/// <param name="DirectReferrals">The direct referrals value kept on the record.</param>
/// <param name="SettledBalance">The settled balance value kept on the record.</param>
/// <param name="PendingSettlementBalance">The pending settlement balance value kept on the record.</param>
/// <param name="AmountToMinimumWithdrawal">The amount to minimum withdrawal value kept on the record.</param>
/// <param name="CurrentTier">The current tier value kept on the record.</param>
/// <param name="CurrentRatePercent">The current rate percent value kept on the record.</param>
/// <param name="NextTierMinimumValidPaidAmount">The next tier minimum valid paid amount value kept on the record.</param>
/// <param name="NextTierRatePercent">The next tier rate percent value kept on the record.</param>
/// <param name="AveragePaidReferralEarning">The average paid referral earning value kept on the record.</param>
public sealed record CommissionOverview(
    [property: JsonPropertyName("available_balance")] decimal AvailableBalance,
    [property: JsonPropertyName("frozen_balance")] decimal FrozenBalance,
    [property: JsonPropertyName("total_earned")] decimal TotalEarned,
    [property: JsonPropertyName("total_withdrawn")] decimal TotalWithdrawn,
    [property: JsonPropertyName("minimum_withdrawal_amount")] decimal MinimumWithdrawalAmount,
    [property: JsonPropertyName("total_valid_paid_amount_across_direct_referrals")] decimal TotalValidPaidAmountAcrossDirectReferrals,
    [property: JsonPropertyName("rule_version")] int RuleVersion,
    [property: JsonPropertyName("real_name_status")] RealNameVerificationStatus? RealNameStatus,
    [property: JsonPropertyName("tiers")] IReadOnlyList<CommissionTier> Tiers,
    [property: JsonPropertyName("direct_referrals")] IReadOnlyList<DirectReferralCommissionProgress> DirectReferrals,
    [property: JsonPropertyName("settled_balance")] decimal SettledBalance = 0,
    [property: JsonPropertyName("pending_settlement_balance")] decimal PendingSettlementBalance = 0,
    [property: JsonPropertyName("amount_to_minimum_withdrawal")] decimal AmountToMinimumWithdrawal = 0,
    [property: JsonPropertyName("current_tier")] int CurrentTier = 0,
    [property: JsonPropertyName("current_rate_percent")] decimal CurrentRatePercent = 0,
    [property: JsonPropertyName("next_tier_minimum_valid_paid_amount")] decimal? NextTierMinimumValidPaidAmount = null,
    [property: JsonPropertyName("next_tier_rate_percent")] decimal? NextTierRatePercent = null,
    [property: JsonPropertyName("average_paid_referral_earning")] decimal? AveragePaidReferralEarning = null);
