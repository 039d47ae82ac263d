/*
 * Declares immutable positional records for the request bodies and response payloads of account,
 * registration, payment, balance, referral, commission, playback and announcement calls. It also
 * declares a source-generated System.Text.Json context that names each type it can serialize. The
 * context's generated type info lets JsonSerializer read and write these records without runtime
 * reflection. The context writes property names in camelCase and skips null properties on write,
 * so each record's primary constructor defines its wire shape. Each closed generic and array form
 * used as a top-level value needs its own attribute in the list after the records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace NativeAotPlayer.Core.Licensing;
/// <summary>
/// VerificationCode is optional and null by default. Under the context's WhenWritingNull setting, a
/// null code is left out of the request JSON entirely, while ConfirmRegistrationRequest below makes
/// the code mandatory.
/// </summary>
public sealed record RegisterRequest(string Phone, string Password, string? VerificationCode = null);
public sealed record ConfirmRegistrationRequest(string Phone, string Password, string VerificationCode);
public sealed record BindReferralRequest(string InviteCode);
/// <summary>
/// ResendAfterSeconds is a relative count of seconds, unlike ExpiresAt, which is an absolute
/// instant that serializes with its offset.
/// </summary>
public sealed record RegistrationCodeSent(string Phone, string Purpose, DateTimeOffset ExpiresAt, int ResendAfterSeconds);
public sealed record SendPasswordResetCodeRequest(string Phone);
public sealed record ConfirmPasswordResetRequest(string Phone, string VerificationCode, string NewPassword);
public sealed record PasswordResetCodeSent(string Phone, DateTimeOffset ExpiresAt, int ResendAfterSeconds);
/// <summary>
/// Login is keyed by Username rather than Phone, and InviteCode is dropped from the JSON when it is
/// null.
/// </summary>
public sealed record LoginRequest(string Username, string Password, string? InviteCode = null);
public sealed record RefreshRequest(string RefreshToken);
public sealed record RedeemCardRequest(string CardKey);
/// <summary>
/// When VideoId is null, only playlistId is written to the body.
/// </summary>
public sealed record CreatePlaybackSessionRequest(string PlaylistId, string? VideoId = null);
public sealed record PlaybackHeartbeatRequest(string SessionId);
/// <summary>
/// Nullable fields such as Phone and LastLicenseCheckedAt accept JSON null. CreatedAt is a
/// non-nullable DateTimeOffset, so it reads as default(DateTimeOffset) if the key is missing.
/// </summary>
public sealed record ClientMe(string Id, string TokenScheme, string Username, string? Phone, string Status, DateTimeOffset? LastLicenseCheckedAt, DateTimeOffset CreatedAt);
public sealed record ClientDevice(string Id, string DeviceType, string? DeviceName, string? AppVersion, DateTimeOffset LastSeenAt, string Status, DateTimeOffset CreatedAt);
public sealed record ServerCommonAddress(string Id, string Name, string Url, int SortOrder, string Status);
public sealed record CommonAddressRequest(string Name, string Url, int SortOrder = 0);
public sealed record ChangePasswordRequest(string OldPassword, string NewPassword);
public sealed record PlaybackFailureReport(string? SessionId, string PlaylistId, string? VideoId, string Stage, string ErrorCode, string? DeviceId);
/// <summary>
/// ExpiresAt is an absolute access-token expiry, whereas RefreshExpiresInSeconds is a relative
/// lifetime. A refresh deadline is derived by adding it to the receipt time, so 2592000 seconds
/// gives a point thirty days later.
/// </summary>
public sealed record TokenPair(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, int RefreshExpiresInSeconds);
/// <summary>
/// Money fields use decimal, not double, so values such as Balance and PromotionBalance keep exact
/// base-ten digits through JSON.
/// </summary>
public sealed record LicenseSummary(string Status, int Days, decimal Balance, string Tier, DateTimeOffset? TierExpiresAt, decimal PromotionBalance, DateTimeOffset? NextBillingAt, int DeviceCount, int DeviceLimit);
/// <summary>
/// Only Id through Price are required, and every later parameter has a default. Code can therefore
/// build a product from the first five values alone, giving an empty SourceLabel, Order 0, Days 0
/// and PromotionBalance 0. TierExpiresAt is a string here, unlike the DateTimeOffset tier expiry in
/// LicenseSummary, so it passes through as text without date parsing.
/// </summary>
public sealed record PaymentProduct(string Id, string Type, string Name, string PriceText, decimal Price, string SourceLabel = "", int Order = 0, IReadOnlyList<string>? PaymentMethodIds = null, DateTimeOffset? LimitStartsAt = null, DateTimeOffset? LimitEndsAt = null, IReadOnlyDictionary<string, string>? Settings = null, int Days = 0, string Tier = "", string? TierExpiresAt = null, decimal PromotionBalance = 0m);
/// <summary>
/// PaymentMethodId defaults to "alipay" when omitted in code. Because that default is non-null, it
/// is always written to the JSON body.
/// </summary>
public sealed record CreatePaymentOrderRequest(string ProductId, string PaymentMethodId = "alipay");
public sealed record PaymentOrder(string OrderId, string OrderNo, string ProductId, string Status, string PaymentMethodId, string PaymentStatus, string? PayUrl, string? PayInfo);
/// <summary>
/// Tier and TierMonths are nullable, so orders without a tier serialize without these keys. PaidAt
/// and TradeNo are likewise optional.
/// </summary>
public sealed record PaymentOrderSummary(string OrderId, string OrderNo, string ProductId, string ProductName, string ClientName, string Status, string PaymentMethodId, string PaymentStatus, decimal Amount, int PlanDays, string? Tier, int? TierMonths, DateTimeOffset CreatedAt, DateTimeOffset? PaidAt, string? TradeNo);
/// <summary>
/// Total is a separate count from Items.Count, so one page can hold fewer items than Total.
/// </summary>
public sealed record PaymentOrderListResult(IReadOnlyList<PaymentOrderSummary> Items, int Total);
public sealed record ClientBalance(decimal Balance, decimal Points);
public sealed record RechargeSuggestion(decimal Price, decimal Amount, int Weight, string DisplayText, string? Description = null);
public sealed record CreateBalanceRechargeRequest(decimal Amount, string PaymentMethodId = "alipay");
public sealed record BalanceRechargeOrder(string RechargeId, string OrderNo, decimal Amount, string Status, string PaymentMethodId, string PaymentStatus, string? PayUrl, string? PayInfo);
public sealed record BalancePurchaseRequest(string ProductId);
public sealed record BalanceTransaction(string Id, string Direction, decimal Amount, decimal BalanceAfter, string SourceType, string? OrderId, string Title, string? Description, DateTimeOffset CreatedAt);
public sealed record BalanceTransactionListResult(IReadOnlyList<BalanceTransaction> Items, int Total);
/// <summary>
/// Points and Recent embed paged result records, which is why the matching PagedResultDto closures
/// are also registered with the context.
/// </summary>
public sealed record ReferralOverview(int DirectCount, int SecondLevelCount, decimal BalanceTotal, int InviteCount30Days, PagedResultDto<PointLedgerEntry> Points, int RegisteredCount, int ActivatedCount, int RedeemedCount, int RefundedCount, PagedResultDto<ReferralInvitation> Recent);
/// <summary>
/// The trailing attribution fields default to null and are omitted from written JSON when unset.
/// ReferralChannel instead carries a required CreatedAt.
/// </summary>
public sealed record ReferralLink(string InviteCode, string InvitationLink, string RegistrationLink, int RegisteredCount, int ActivatedCount, decimal TotalCommission, int TotalPoints, DateTimeOffset? LastInviteAt, string? AttributionMode = null, DateTimeOffset? ActivatedAt = null, DateTimeOffset? ExpiresAt = null, DateTimeOffset? ConvertedAt = null, DateTimeOffset? VoidedAt = null);
public sealed record ReferralChannel(string InviteCode, string InvitationLink, string RegistrationLink, int RegisteredCount, int ActivatedCount, decimal TotalCommission, int TotalPoints, DateTimeOffset CreatedAt);
public sealed record ReferralAttribution(string InviterName, string AttributionMode, DateTimeOffset ActivatedAt, DateTimeOffset ExpiresAt);
/// <summary>
/// The source generator only creates top-level type info for the closed forms named in the
/// attributes. Serializing a PagedResultDto of a new item type directly therefore needs a matching
/// JsonSerializable line.
/// </summary>
public sealed record PagedResultDto<T>(IReadOnlyList<T> Items, int Total, int Page, int PageSize);
public sealed record PointLedgerEntry(string Id, string RewardType, decimal? AmountOfMoney, int Points, decimal Balance, int Gift, int BusinessDays, string Description, string Source, DateTimeOffset Timestamp);
public sealed record ReferralInvitation(string Id, string InviteCodeId, string InvitationLink, string RegistrationLink, string? InviteeClientId, string InviteeName, string Status, string AttributionMode, string AttributionStatus, decimal? PaidAmount, string? PaymentOrderId, decimal CommissionAmount, decimal PointsAmount, string CommissionStatus, int CommissionTier, DateTimeOffset? ActivatedAt, DateTimeOffset? ExpiresAt, DateTimeOffset? RewardedAt, DateTimeOffset? ConvertedAt, DateTimeOffset? VoidedAt, DateTimeOffset CreatedAt);
/// <summary>
/// A null ValidityScheme is omitted from the request body.
/// </summary>
public sealed record RedeemPointsRequest(string TargetType, string TargetId, int Points, string? ValidityScheme = null);
public sealed record PointRedemption(string Id, string RedemptionNo, string ClientId, string TargetType, string TargetId, int TargetDays, int Points, string ValidityScheme, DateTimeOffset ValidFrom, DateTimeOffset ValidUntil, DateTimeOffset? PremiumFrom, DateTimeOffset? PremiumUntil, DateTimeOffset CreatedAt);
public sealed record MarketingPointsOverview(int NotPushedPoints, int BalancePoints, int HistoryPoints, DateTimeOffset CreatedAt);
public sealed record CommissionTier(int Tier, decimal MinimumValidPaidAmount, decimal RatePercent);
public sealed record CommissionOverview(decimal TotalCommission, decimal AvailableBalance, decimal WithdrawnAmount, decimal PendingAmount, IReadOnlyList<CommissionTier>? Tiers, DateTimeOffset? LastWithdrawnAt);
public sealed record CommissionLedgerEntry(string Id, string SourceType, string SourceId, string Status, int Tier, DateTimeOffset? AvailableAt, DateTimeOffset CreatedAt, DateTimeOffset? VoidedAt);
public sealed record CommissionRules(int Id, string Name, string Description, bool CommissionEnabled, int CommissionDelayDays, int QualifiedDirectReferrals, IReadOnlyList<CommissionTierRule> Tiers, int Version);
public sealed record CommissionTierProgress(int RuleVersion, IReadOnlyList<DirectReferralCommissionProgress> DirectReferrals);
/// <summary>
/// TierAchieved maps tier numbers to flags. System.Text.Json writes the integer keys as
/// property-name strings such as "1", and the camelCase policy does not change dictionary keys.
/// </summary>
public sealed record DirectReferralCommissionProgress(string ReferralId, string InviteeName, DateTimeOffset ActivatedAt, decimal CurrentPaidAmount, int AchievedTier, decimal CommissionableAmount, decimal RewardedAmount, decimal AvailableCommission, decimal ConvertedCommission, decimal VoidedCommission, DateTimeOffset? NextRetryAt, IReadOnlyDictionary<int, bool> TierAchieved);
/// <summary>
/// EffectiveAt is a DateTime, not a DateTimeOffset, so its JSON form depends on the value's Kind. A
/// UTC value ends in Z, a Local value carries an offset, and an Unspecified value carries none.
/// </summary>
public sealed record CommissionTierRule(int Tier, decimal MinimumValidPaidAmount, decimal RatePercent, bool Enabled, DateTime? EffectiveAt);
/// <summary>
/// ExpiresAt is a DateTimeOffset, while TimeoutAt and HeartbeatIntervalAt are DateTime values, so
/// the Kind-dependent formatting applies to those two. The scheme and user-number fields are
/// optional and are dropped when null.
/// </summary>
public sealed record PlaybackSession(string SessionId, string PlaylistId, string? VideoId, DateTimeOffset ExpiresAt, DateTime TimeoutAt, DateTime HeartbeatIntervalAt, string? AccountScheme = null, string? UserNo = null, string? PointsAccountScheme = null);
/// <summary>
/// This record lists the session timing fields in a different order from PlaybackSession. JSON
/// properties are matched by name, so the order does not matter on the wire.
/// </summary>
public sealed record HeartbeatResponse(string SessionId, DateTimeOffset ExpiresAt, DateTime HeartbeatIntervalAt, DateTime TimeoutAt);
/// <summary>
/// ExpiresAt is nullable here, while ClientAnnouncement requires it and adds per-client delivery
/// status and display flags.
/// </summary>
public sealed record PublicAnnouncement(string Id, string Title, string? Subtitle, string Body, string Kind, string? LinkUrl, IReadOnlyList<ClientAnnouncementImage>? Images, bool Pinned, int DisplayDays, DateTimeOffset? ExpiresAt, DateTimeOffset PublishedAt);
public sealed record ClientAnnouncement(string Id, string Title, string? Subtitle, string Body, string Kind, string? LinkUrl, IReadOnlyList<ClientAnnouncementImage>? Images, bool Pinned, int DisplayDays, DateTimeOffset ExpiresAt, DateTimeOffset PublishedAt, string DeliveryStatus, bool PopupDue, bool HomeVisible);
/// <summary>
/// An image is referenced only by its ImageId string.
/// </summary>
public sealed record ClientAnnouncementImage(string ImageId);
// Each attribute gives LicenseJsonContext a generated JsonTypeInfo for one type, and the options
// attribute at the end applies to all of them. Property names become camelCase, so RefreshToken is
// written as "refreshToken", and null-valued properties are skipped when writing. Arrays such as
// ClientDevice[] and PaymentProduct[] are listed separately from their element types because each
// top-level shape needs its own entry.
[JsonSerializable(typeof(SendRegistrationCodeRequest))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(ConfirmRegistrationRequest))]
[JsonSerializable(typeof(BindReferralRequest))]
[JsonSerializable(typeof(RegistrationCodeSent))]
[JsonSerializable(typeof(SendPasswordResetCodeRequest))]
[JsonSerializable(typeof(ConfirmPasswordResetRequest))]
[JsonSerializable(typeof(PasswordResetCodeSent))]
[JsonSerializable(typeof(LoginRequest))][JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(RedeemCardRequest))][JsonSerializable(typeof(CreatePlaybackSessionRequest))]
[JsonSerializable(typeof(PlaybackHeartbeatRequest))][JsonSerializable(typeof(ClientMe))][JsonSerializable(typeof(ClientDevice))]
[JsonSerializable(typeof(ClientDevice[]))][JsonSerializable(typeof(ServerCommonAddress))]
[JsonSerializable(typeof(ServerCommonAddress[]))][JsonSerializable(typeof(CommonAddressRequest))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(PlaybackFailureReport))][JsonSerializable(typeof(AnonymousAnalyticsBatchRequest))][JsonSerializable(typeof(AnonymousAnalyticsEventRequest))][JsonSerializable(typeof(AnonymousAnalyticsAcceptedDto))][JsonSerializable(typeof(TokenPair))][JsonSerializable(typeof(LicenseSummary))]
[JsonSerializable(typeof(PaymentProduct))][JsonSerializable(typeof(PaymentProduct[]))][JsonSerializable(typeof(CreatePaymentOrderRequest))]
[JsonSerializable(typeof(PaymentOrder))][JsonSerializable(typeof(PaymentOrderSummary))]
[JsonSerializable(typeof(PaymentOrderListResult))][JsonSerializable(typeof(ClientBalance))]
[JsonSerializable(typeof(RechargeSuggestion))][JsonSerializable(typeof(CreateBalanceRechargeRequest))]
[JsonSerializable(typeof(BalanceRechargeOrder))][JsonSerializable(typeof(BalancePurchaseRequest))]
[JsonSerializable(typeof(BalanceTransaction))]
[JsonSerializable(typeof(BalanceTransactionListResult))][JsonSerializable(typeof(ReferralOverview))][JsonSerializable(typeof(ReferralLink))][JsonSerializable(typeof(ReferralChannel))][JsonSerializable(typeof(ReferralChannel[]))][JsonSerializable(typeof(ReferralAttribution))]
[JsonSerializable(typeof(PagedResultDto<PointLedgerEntry>))][JsonSerializable(typeof(PagedResultDto<ReferralInvitation>))][JsonSerializable(typeof(PagedResultDto<CommissionLedgerEntry>))][JsonSerializable(typeof(PagedResultDto<PromotionMaterial>))][JsonSerializable(typeof(PagedResultDto<PromotionMessage>))][JsonSerializable(typeof(PagedResultDto<PromotionTask>))]
[JsonSerializable(typeof(PromotionTask))][JsonSerializable(typeof(PromotionTask[]))]
[JsonSerializable(typeof(PromotionBenefit))][JsonSerializable(typeof(PromotionBenefit[]))]
[JsonSerializable(typeof(PromotionTasksOverview))][JsonSerializable(typeof(PointLedgerEntry))][JsonSerializable(typeof(ReferralInvitation))][JsonSerializable(typeof(RedeemPointsRequest))][JsonSerializable(typeof(PointRedemption))][JsonSerializable(typeof(MarketingPointsOverview))][JsonSerializable(typeof(CommissionTier))][JsonSerializable(typeof(CommissionOverview))][JsonSerializable(typeof(CommissionLedgerEntry))][JsonSerializable(typeof(CommissionRules))][JsonSerializable(typeof(CommissionTierRule))][JsonSerializable(typeof(SubmitRealNameRequest))]
[JsonSerializable(typeof(RealNameVerification))]
[JsonSerializable(typeof(CreateWithdrawalRequest))]
[JsonSerializable(typeof(WithdrawalRequest))]
[JsonSerializable(typeof(WithdrawalRequest[]))]
[JsonSerializable(typeof(PartnershipApplicationRequest))]
[JsonSerializable(typeof(PartnershipApplication))]
[JsonSerializable(typeof(PromotionMaterial))]
[JsonSerializable(typeof(PromotionMessage))]
[JsonSerializable(typeof(MarkPromotionMessageReadRequest))] [JsonSerializable(typeof(PromotionWeeklyReport))][JsonSerializable(typeof(CommissionTierProgress))][JsonSerializable(typeof(DirectReferralCommissionProgress))][JsonSerializable(typeof(PlaybackSession))][JsonSerializable(typeof(HeartbeatResponse))][JsonSerializable(typeof(PublicAnnouncement))][JsonSerializable(typeof(ClientAnnouncement))]
[JsonSerializable(typeof(ClientAnnouncementImage))]
[JsonSerializable(typeof(ApiErrorEnvelope))][JsonSerializable(typeof(ApiError))][JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull)]
internal partial class LicenseJsonContext : JsonSerializerContext { }
