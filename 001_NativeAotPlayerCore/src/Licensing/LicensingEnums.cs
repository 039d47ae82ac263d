/*
 * Declares the licensing, payment, ledger, promotion and withdrawal value sets exchanged as JSON.
 * Each enum carries the generic JsonStringEnumConverter, the form System.Text.Json supports under
 * native AOT, so members are written as their names rather than numbers. Renaming a member
 * therefore changes the serialized text, while reordering does not affect written output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// The parameterless converter still accepts integer values when reading, so a numeric payload maps
/// by declaration position; for example, 0 reads as Recharge.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BalanceTransactionType>))]
public enum BalanceTransactionType
{
    Recharge,
    Purchase,
    Refund,
    Adjustment
}

[JsonConverter(typeof(JsonStringEnumConverter<CommissionLedgerEntryStatus>))]
public enum CommissionLedgerEntryStatus
{
    PendingSettlement,
    Settled,
    Reversed,
    Withdrawn
}

[JsonConverter(typeof(JsonStringEnumConverter<PartnershipApplicationStatus>))]
public enum PartnershipApplicationStatus
{
    PendingReview,
    Candidate,
    Active,
    Rejected,
    Withdrawn
}

[JsonConverter(typeof(JsonStringEnumConverter<PaymentOrderStatus>))]
public enum PaymentOrderStatus
{
    Pending,
    Paid,
    Failed,
    Cancelled,
    Expired
}

/// <summary>
/// PaymentProductType and PlaybackBillingMode share member names, so both serialize to the same
/// strings, yet they are separate types. A cast between them keeps the meaning only while their
/// positions keep matching, as Calendar is 0 and Timed is 1 in both.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PaymentProductType>))]
public enum PaymentProductType
{
    Calendar,
    Timed
}

[JsonConverter(typeof(JsonStringEnumConverter<PlaybackBillingMode>))]
public enum PlaybackBillingMode
{
    Calendar,
    Timed
}

[JsonConverter(typeof(JsonStringEnumConverter<PlaybackSessionStatus>))]
public enum PlaybackSessionStatus
{
    Active,
    Closed,
    Expired,
    Revoked,
    Paused
}

[JsonConverter(typeof(JsonStringEnumConverter<PointLedgerEntryType>))]
public enum PointLedgerEntryType
{
    Earned,
    Deducted,
    Redeemed,
    Expired,
    Reversed
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionBenefitStatus>))]
public enum PromotionBenefitStatus
{
    Pending,
    Granted,
    Revoked,
    Expired
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionMaterialType>))]
public enum PromotionMaterialType
{
    Text,
    Image,
    Poster,
    Video
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionMessageType>))]
public enum PromotionMessageType
{
    ActivityDurationGranted,
    ReferralRegistered,
    ReferralPaid,
    CommissionSettled,
    WithdrawalUpdated,
    TierUpgraded,
    RiskBlocked,
    System
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionTaskStatus>))]
public enum PromotionTaskStatus
{
    Pending,
    InProgress,
    Completed,
    Expired,
    Revoked,
    Cancelled
}

[JsonConverter(typeof(JsonStringEnumConverter<PromotionUserSegment>))]
public enum PromotionUserSegment
{
    Newcomer,
    Active,
    Mature
}

[JsonConverter(typeof(JsonStringEnumConverter<RealNameVerificationStatus>))]
public enum RealNameVerificationStatus
{
    Pending,
    Approved,
    Rejected
}

/// <summary>
/// No naming policy is set, so written output uses these names exactly as cased here, for example
/// PendingRealName.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WithdrawalRequestStatus>))]
public enum WithdrawalRequestStatus
{
    Pending,
    Approved,
    Rejected,
    Paid,
    PendingRealName,
    RiskBlocked,
    Processing,
    Completed,
    Revoked
}
