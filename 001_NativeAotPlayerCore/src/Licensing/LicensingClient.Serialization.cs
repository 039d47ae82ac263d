/*
 * Defines the request and response shapes exchanged with the licensing service, along with the
 * source-generated serializer context that reads and writes them. The shapes cover accounts,
 * tokens, playback sessions, payments, balances, referrals, promotions, commissions and
 * announcements. Each shape is a readonly record struct, so its positional parameters become its
 * JSON properties, and their names after the camelCase policy are the wire names.
 * LicenseJsonContext ties everything together: the serializer handles only the types listed on it,
 * and its options set naming and null handling for all of them. A type added here must also be
 * registered on the context before it can be sent or received through it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// The optional invite code and action default to null, and under the context's WhenWritingNull
/// rule they are left out of the JSON body instead of being sent as null.
/// </summary>
public readonly record struct SendRegistrationCodeRequest(string Email, string ClientEmailCode, string? InviteCode = null, string? ClientEmailAction = null);
/// <summary>
/// ClientEmailCode and EmailCode are both strings in adjacent positions, serialized as
/// clientEmailCode and emailCode. Swapping the positional arguments at construction sends each
/// value under the other name, and nothing here catches it.
/// </summary>
public readonly record struct RegisterRequest(string Username, string Email, string Password, string ClientEmailCode, string EmailCode, string? InviteCode = null, string? ClientEmailAction = null);
public readonly record struct ConfirmRegistrationRequest(string Email, string Password, string EmailCode, string? InviteCode = null);
public readonly record struct BindReferralRequest(string InviteCode);
/// <summary>
/// When a body lacks the sent property, reading gives the bool default, false, so a missing flag
/// and an explicit false look the same.
/// </summary>
public readonly record struct RegistrationCodeSent(bool Sent);
public readonly record struct SendPasswordResetCodeRequest(string Email, string ClientEmailCode, string? ClientEmailAction = null);
public readonly record struct ConfirmPasswordResetRequest(string Email, string NewPassword, string EmailCode);
public readonly record struct PasswordResetCodeSent(bool Sent);
/// <summary>
/// Account is one free-form string, and the record does no validation; it only carries the values
/// it is given.
/// </summary>
public readonly record struct LoginRequest(string Account, string Password);
public readonly record struct RefreshRequest(string RefreshToken);
public readonly record struct RedeemCardRequest(string Code);
/// <summary>
/// DeviceId is written as a standard hyphenated Guid string. Guid.Empty is still written, because
/// WhenWritingNull drops only null references and null Nullable values, not default value types.
/// </summary>
public readonly record struct CreatePlaybackSessionRequest(string Address, Guid DeviceId, bool UsageAnalyticsEnabled);
/// <summary>
/// PlayerPid is a long, so the process id goes out as a JSON number. Device, address and analytics
/// flag travel with the session token on every heartbeat.
/// </summary>
public readonly record struct PlaybackHeartbeatRequest(string SessionToken, Guid DeviceId, string Address, long PlayerPid, bool UsageAnalyticsEnabled);
/// <summary>
/// ExpiresAt and PlaybackConcurrencyLimit read as null when absent or null. DeviceLimit falls back
/// to 0 when absent, so a zero limit cannot be told apart from a missing one.
/// </summary>
public readonly record struct ClientMe(string Username, string PartnershipStatus, decimal BalanceCny, int BalancePoints, string ActiveLicenseStatus, DateTime? ExpiresAt, int DeviceLimit, int? PlaybackConcurrencyLimit);
public readonly record struct LicenseSummary(string Status, DateTime? ExpiresAt);
public readonly record struct ClientDevice(Guid DeviceId, string DeviceName, DateTime LastSeenAt);
public readonly record struct ServerCommonAddress(string ProviderId, string Provider, string Address, DateTime CreatedAt, DateTime UpdatedAt);
public readonly record struct CommonAddressRequest(string ProviderId, string Provider, string Address);
public readonly record struct ChangePasswordRequest(string OldPassword, string NewPassword);
public readonly record struct PlaybackFailureReport(string MediaName, string Address, string Reason, long OpenMs, long FirstImageMs);
/// <summary>
/// Properties is dropped from the body when null. When present, it becomes a JSON object of string
/// values. Its keys are written exactly as given, because the naming policy renames properties and
/// no dictionary key policy is set.
/// </summary>
public readonly record struct AnonymousAnalyticsEventRequest(string EventId, string EventType, DateTime OccurredAt, IReadOnlyDictionary<string, string>? Properties = null);
/// <summary>
/// DeviceId is a plain string here, so whatever text the caller passes is sent unchanged.
/// </summary>
public readonly record struct AnonymousAnalyticsBatchRequest(string DeviceId, IReadOnlyList<AnonymousAnalyticsEventRequest> Events);
public readonly record struct AnonymousAnalyticsAcceptedDto(bool Accepted, int AcceptedCount);
/// <summary>
/// Both expiries are DateTime values read from ISO 8601 text. A trailing Z yields a Utc kind, an
/// offset is converted to local time, and no offset yields Unspecified.
/// </summary>
public readonly record struct TokenPair(string AccessToken, DateTime AccessTokenExpiresAt, string RefreshToken, DateTime RefreshTokenExpiresAt);
/// <summary>
/// The trailing optional parameters come back null when the body omits them, and are dropped from
/// output when null. PointsAmount behaves the same way.
/// </summary>
public readonly record struct PaymentProduct(Guid ProductId, string Code, string Name, decimal PriceCny, int? PointsAmount, PaymentProductType ProductType, int SortOrder, bool IsEnabled, string? Description = null, DateTime? CreatedAtUtc = null, DateTime? UpdatedAtUtc = null);
public readonly record struct CreatePaymentOrderRequest(Guid ProductId);
public readonly record struct PaymentOrder(Guid OrderId, string OrderNo, Guid ProductId, string ProductCode, string ProductName, PaymentProductType ProductType, decimal AmountCny, int PointsAmount, PaymentOrderStatus Status, string Provider, string? PaymentUrl, decimal? BalanceAfterCny, DateTime CreatedAtUtc, DateTime ExpiresAtUtc, DateTime? PaidAtUtc, string? FailureReason);
/// <summary>
/// Carries PaymentOrder's fields except PaymentUrl and FailureReason. The two are independent
/// types, so a field added to one does not appear in the other.
/// </summary>
public readonly record struct PaymentOrderSummary(Guid OrderId, string OrderNo, Guid ProductId, string ProductCode, string ProductName, PaymentProductType ProductType, decimal AmountCny, int PointsAmount, PaymentOrderStatus Status, string Provider, decimal? BalanceAfterCny, DateTime CreatedAtUtc, DateTime ExpiresAtUtc, DateTime? PaidAtUtc);
/// <summary>
/// Items holds only the returned page, while Total is a separate count sent by the server alongside
/// Page and PageSize.
/// </summary>
public readonly record struct PaymentOrderListResult(IReadOnlyList<PaymentOrderSummary> Items, int Page, int PageSize, int Total);
/// <summary>
/// Money values are decimal, which System.Text.Json reads and writes as JSON numbers without binary
/// floating-point rounding; point counters are int.
/// </summary>
public readonly record struct ClientBalance(decimal CurrentBalanceCny, decimal TotalRechargedCny, decimal TotalConsumedCny, decimal CurrentFrozenCny, decimal CurrentWithdrawableCny, decimal TotalWithdrawnCny, int CurrentPoints, int TotalEarnedPoints, int TotalExpiredPoints, int LifetimeRemoteSent, DateTime UpdatedAtUtc);
public readonly record struct RechargeSuggestion(Guid RecommendedProductId, string RecommendedProductName, decimal MinimumAmountCny, decimal CurrentBalanceCny, decimal ShortageCny, string Reason, string SuggestedAction);
public readonly record struct CreateBalanceRechargeRequest(decimal Amount);
/// <summary>
/// Wraps the order under a single rechargeOrder property, so the body is an object containing the
/// order, not the order itself.
/// </summary>
public readonly record struct BalanceRechargeOrder(PaymentOrder RechargeOrder);
public readonly record struct BalancePurchaseRequest(Guid ProductId);
/// <summary>
/// DisplayAmount and DisplayCurrency are optional extras; when null they are omitted on write and
/// read back as null.
/// </summary>
public readonly record struct BalanceTransaction(Guid TransactionId, BalanceTransactionType Type, PaymentOrderStatus Status, decimal Amount, decimal BalanceAfter, DateTime OccurredAtUtc, Guid? RelatedLicenseId, Guid? RelatedOrderId, string Description, decimal? DisplayAmount = null, string? DisplayCurrency = null);
public readonly record struct BalanceTransactionListResult(IReadOnlyList<BalanceTransaction> Items, int Page, int PageSize, int Total);
/// <summary>
/// This context sets no enum converter, so members travel as integers: Recharge is 0 and
/// AdminAdjustment is 8. Inserting or reordering members changes what every later number means on
/// the wire.
/// </summary>
public enum BalanceTransactionType { Recharge, BalancePurchase, Consumption, Refund, Adjustment, Freeze, Unfreeze, Withdraw, AdminAdjustment }
public readonly record struct ReferralOverview(int PendingInvitationCount, int RegisteredInvitationCount, int PaidInvitationCount, int ActiveMemberInvitationCount, decimal TotalOrderAmountCny, decimal TotalEarningsCny, Guid PrimaryChannelId, string PrimaryInviteCode, string PrimaryInviteLink);
public readonly record struct ReferralLink(Guid ChannelId, string InviteCode, string InviteLink, string ChannelName, DateTime CreatedAtUtc);
public readonly record struct ReferralChannel(Guid ChannelId, string Name, string InviteCode, string InviteLink, DateTime CreatedAtUtc);
public readonly record struct ReferralAttribution(bool HasAttribution, Guid? InvitationId, Guid? ReferrerClientAccountId, Guid? ReferralChannelId, string Status, DateTime? BoundAtUtc);
/// <summary>
/// Integer encoding applies here too: Active 0, Paused 1, Ended 2. A missing status reads as
/// Active, since an enum's default is 0.
/// </summary>
public enum PromotionTaskStatus { Active, Paused, Ended }
public enum PromotionBenefitStatus { Active, Expired }
/// <summary>
/// All is 0, so a task whose segment is missing from the body reads as applying to all users.
/// </summary>
public enum PromotionUserSegment { All, PartnershipOnly, NonPartnershipOnly }
public enum PromotionMaterialType { Poster, PlayCover }
/// <summary>
/// Contract is 0, EventNotice is 1; the order is part of the wire format.
/// </summary>
public enum PromotionMessageType { Contract, EventNotice }
/// <summary>
/// The six reward totals below are init-only properties outside the constructor. The serializer
/// sets them after construction and writes them like the positional values. EarnedRewardCny
/// defaults to 0m, which is also what a body without earnedRewardCny yields.
/// </summary>
public readonly record struct PromotionTask(Guid TaskId, string TaskNo, string Title, string Description, string TaskDays, PromotionUserSegment UserSegment, PromotionTaskStatus Status, DateTime StartedAtUtc, DateTime PublishedAtUtc, DateTime CreatedAtUtc, DateTime UpdatedAtUtc, decimal EarnedRewardCny = 0m)
{
    /// <summary>
    /// Init-only, so code can set these only in an object initializer or a with expression, such as
    /// task with { PartnershipRewardCny = 5m }.
    /// </summary>
    public decimal TotalRegisteredUserRewardCny { get; init; }
    public decimal TotalAchievedUserRewardCny { get; init; }
    public decimal RegisteredUserRewardCny { get; init; }
    public decimal AchievedUserRewardCny { get; init; }
    public decimal NewUserPrizePoolCny { get; init; }
    public decimal PartnershipRewardCny { get; init; }
}
public readonly record struct PromotionBenefit(Guid BenefitId, Guid TaskId, Guid RuleSnapshotId, string TaskTitle, decimal WorkingComputerBenefitCny, PromotionBenefitStatus Status, DateTime GrantedAtUtc, DateTime ValidFromUtc, DateTime ValidToUtc);
/// <summary>
/// LatestPublishedTask is a non-nullable struct. A body without it yields default(PromotionTask),
/// with Guid.Empty TaskId, null strings and zero amounts, so check TaskId rather than expect null.
/// A JSON null here fails to deserialize, because a struct cannot hold null.
/// </summary>
public readonly record struct PromotionTasksOverview(IReadOnlyList<PromotionTask> ActiveTasks, IReadOnlyList<PromotionBenefit> ActiveBenefits, PromotionTask LatestPublishedTask, decimal CumulativeWorkingComputerBenefitCny);
public readonly record struct PointLedgerEntry(Guid LedgerEntryId, PointLedgerEntryType EntryType, decimal AmountPoints, string SourceType, string SourceId, DateTime OccurredAtUtc, Guid? ExecutedByUserId, DateTime? ManualExecutedAtUtc, string Note);
/// <summary>
/// Each milestone time is nullable and reads as null when absent. The playback durations are
/// decimal, so fractional milliseconds survive a round trip.
/// </summary>
public readonly record struct ReferralInvitation(Guid InvitationId, long ReferenceCode, string InviteeLicenseMemberDisplayId, DateTime InvitedAtUtc, DateTime? RegisteredAtUtc, DateTime? FirstPaidAtUtc, DateTime? CumulativeSpendReachedAtUtc, DateTime? FirstConsecutivePlaybackReachedAtUtc, DateTime? FirstHistoricalPlaybackReachedAtUtc, DateTime? FirstRemoteCapabilityReachedAtUtc, decimal CumulativeOrderAmountCny, decimal CumulativeWorkingComputerPlaybackMs, decimal ConsecutiveWorkingComputerPlaybackMs, decimal CumulativeRemoteCapabilityMs, DateTime ExpiresAtUtc);
public readonly record struct RedeemPointsRequest(decimal PointsToSpend);
public readonly record struct PointRedemption(Guid RedemptionId, decimal PointsSpent, decimal DiscountAmountCny, Guid OrderId, DateTime RedeemedAtUtc);
public readonly record struct MarketingPointsOverview(decimal CurrentPoints, decimal TotalEarnedPoints, decimal TotalExpiredPoints, decimal MaxRedeemableDiscountCny, decimal ConversionRateCnyPerYuan, DateTime? EarliestExpiryAtUtc);
/// <summary>
/// EligibilitySatisfied is a plain flag taken from the server; nothing in this type derives it from
/// the other amounts or counts.
/// </summary>
public readonly record struct CommissionTier(decimal CumulativeRechargeAmountCny, decimal PeritemRechargeAmountCny, long DirectInviteCount, int RewardMonths, bool EligibilitySatisfied);
public readonly record struct CommissionOverview(IReadOnlyList<CommissionTier> Tiers, IReadOnlyList<DirectReferralCommissionProgress> DirectReferrals);
public enum CommissionLedgerEntryStatus { Estimated, Confirmed, Reversed }
/// <summary>
/// SettledAtUtc and ConfiguredMonths are the only nullable members. The rest fall back to their
/// defaults when missing, such as Guid.Empty or 0.
/// </summary>
public readonly record struct CommissionLedgerEntry(Guid CommissionEntryId, Guid BeneficiaryClientAccountId, Guid SourceOrderId, long SourceReferenceCode, Guid RechargeTierRuleId, Guid DurationTierRuleId, decimal RechargeAmountCny, DateTime LicensePurchasedAtUtc, Guid InviteeClientAccountId, string InviteeLicenseMemberDisplayId, int? ConfiguredMonths, int CountedMonths, decimal CommissionAmountCny, CommissionLedgerEntryStatus Status, DateTime CreatedAtUtc, DateTime EligibleAtUtc, DateTime? SettledAtUtc);
/// <summary>
/// Tiers nests CommissionTierRule, which is also registered on the context, so the list's elements
/// have metadata of their own.
/// </summary>
public readonly record struct CommissionRules(string RuleVersion, bool RemoteSupportEnabled, decimal TierOneDecimalInviteeCommissionRate, decimal TierOneIntegerInviteeCommissionRate, decimal TierOneCommissionRate, decimal TierTwoDecimalBeneficiaryCommissionRate, decimal TierTwoIntegerBeneficiaryCommissionRate, decimal TierTwoCommissionRate, decimal MembershipCost90DayCny, decimal MembershipCost180DayCny, decimal MembershipCost365DayCny, decimal ServerCost90DayCny, decimal ServerCost180DayCny, decimal ServerCost365DayCny, IReadOnlyList<CommissionTierRule> Tiers);
public readonly record struct CommissionTierRule(Guid TierRuleId, decimal RechargeAmountCny, long MinimumDirectInviteCount, int RewardMonths, int SortOrder);
public readonly record struct SubmitRealNameRequest(string RealName, string? ResponsibilityCode = null);
public enum RealNameVerificationStatus { Pending, Verified, Rejected }
/// <summary>
/// AliasReferenceCode formats ReferenceCode as hexadecimal, zero-padded to at least nine digits,
/// then uppercases it: 255 gives 0000000FF, 0x123456789AB gives 123456789AB, and -1 gives
/// FFFFFFFFFFFFFFFF. Being a public get-only property, it is also written as aliasReferenceCode on
/// serialization and ignored on reading.
/// </summary>
public readonly record struct RealNameVerification(long ReferenceCode, RealNameVerificationStatus Status, string ResponsibilityCode, DateTime CreatedAtUtc, DateTime UpdatedAtUtc, DateTime? ReviewedAtUtc, Guid? ReviewedByUserId, string? ReviewNote) { public string AliasReferenceCode => ReferenceCode.ToString("x9").ToUpperInvariant(); }
public readonly record struct CreateWithdrawalRequest(decimal AmountCny);
/// <summary>
/// Submitted is 0 and Paid is 3, so a missing status reads as Submitted.
/// </summary>
public enum WithdrawalRequestStatus { Submitted, Approved, Rejected, Paid }
public readonly record struct WithdrawalRequest(Guid RequestId, long ReferenceCode, WithdrawalRequestStatus Status, decimal AmountCny, DateTime CreatedAtUtc, DateTime? ReviewedAtUtc);
/// <summary>
/// ReferralChannelId is left out of the body when null, and sent as a Guid string when set.
/// </summary>
public readonly record struct PartnershipApplicationRequest(string ApplicantName, string OrganizationName, string Contact, string CooperationScale, Guid? ReferralChannelId = null);
public enum PartnershipApplicationStatus { Pending, Approved, Rejected }
/// <summary>
/// ReviewNote is a non-nullable string in the signature, but the serializer does not enforce that,
/// so a null or missing note still reads as null.
/// </summary>
public readonly record struct PartnershipApplication(Guid PartnershipApplicationId, long ReferenceCode, PartnershipApplicationStatus Status, DateTime SubmittedAtUtc, DateTime? ReviewedAtUtc, string ReviewNote, string WeChatTaxonomyGuildTag);
public readonly record struct PromotionMaterial(Guid MaterialId, PromotionMaterialType MaterialType, string Title, string Description, long SizeBytes, int CacheVersion, int SortOrder, bool IsEnabled, decimal WeeklyHotScore, int TotalShareCount, int WeeklyShareCount);
/// <summary>
/// ActionUrl is optional and comes back null when the body has no actionUrl.
/// </summary>
public readonly record struct PromotionMessage(Guid MessageId, PromotionMessageType MessageType, string Title, string Content, bool IsRead, string? ActionUrl = null);
public readonly record struct MarkPromotionMessageReadRequest(Guid MessageId);
/// <summary>
/// Every count and amount is a value type, so each one defaults to zero when missing instead of
/// failing.
/// </summary>
public readonly record struct PromotionWeeklyReport(DateTime WeekStartUtc, DateTime WeekEndUtc, int NewRegistrations, int NewPaidRegistrations, int NewLifetimeConversions, decimal NewLifetimeConversionPaymentAmountCny, int RepurchaseRegistrations, decimal TotalRepurchasePaymentAmountCny, decimal TotalPlaybackMinutes, decimal WorkingComputerPlaybackMinutes, decimal TotalNewEarningsCny, decimal WorkingComputerEarningsCny, decimal OverallAveragePerPayingConversionRate, decimal WorkingComputerAveragePerPayingConversionRate);
public readonly record struct CommissionTierProgress(Guid TierRuleId, decimal TargetCumulativeRechargeAmountCny, decimal CumulativeRechargeProgressCny, decimal RemainingCumulativeRechargeAmountCny, decimal TargetPerOrderRechargeAmountCny, long DirectInviteCount, long MinimumDirectInviteCount, long RemainingDirectInviteCount, int RewardMonths, bool EligibilitySatisfied);
public readonly record struct DirectReferralCommissionProgress(long DirectInviteeReferenceCode, string DirectInviteeLicenseMemberDisplayId, decimal CumulativeRechargeAmountCny, bool IsDecimalCustomer, decimal EarnedCommissionAmountCny);
/// <summary>
/// ExpiresAt and HeartbeatExpiresAt are two separate deadlines delivered together when the session
/// is created.
/// </summary>
public readonly record struct PlaybackSession(string SessionToken, DateTime ExpiresAt, DateTime HeartbeatExpiresAt, int ConcurrencyLimit, PlaybackBillingMode BillingMode);
/// <summary>
/// Accepted defaults to false when missing from the body.
/// </summary>
public readonly record struct HeartbeatResponse(bool Accepted, DateTime ExpiresAt, PlaybackSessionStatus Status);
public readonly record struct PublicAnnouncement(string Title, string Version, string BodyMarkdown, DateTime? EffectiveFrom, DateTime UpdatedAt);
/// <summary>
/// Images nests ClientAnnouncementImage, which is registered separately below.
/// </summary>
public readonly record struct ClientAnnouncement(string Title, string Version, string BodyMarkdown, IReadOnlyList<ClientAnnouncementImage> Images, DateTime? EffectiveFrom, DateTime UpdatedAt);
public readonly record struct ClientAnnouncementImage(string ImageId, string FileName, string ContentType, long SizeBytes);
/// <summary>
/// The parameters are lowercase, so the properties are named error, code, message and traceId, and
/// camelCase leaves them as is. This context sets no case-insensitive option, so an error body must
/// use exactly those names to be matched.
/// </summary>
public readonly record struct ApiErrorEnvelope(ApiError error);
public readonly record struct ApiError(string code, string message, string traceId);
/// <summary>
/// Device is 0 and DirectRecharge is 3. Integer encoding makes the order part of the wire format.
/// </summary>
public enum PaymentProductType { Device, Config, Membership, DirectRecharge }
/// <summary>
/// Pending is 0, so default(PaymentOrder) and any order whose status is missing read as Pending.
/// </summary>
public enum PaymentOrderStatus { Pending, Paid, Failed, Closed }

// The source generator emits serialization metadata for each listed type at compile time, so no
// reflection is needed at run time. Any type not listed here, including a new array or
// PagedResultDto form, has no metadata and cannot go through this context. CamelCase turns
// ActiveLicenseStatus into activeLicenseStatus for both reading and writing. WhenWritingNull
// affects output only, and reading is unchanged.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SendRegistrationCodeRequest))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(ConfirmRegistrationRequest))]
[JsonSerializable(typeof(BindReferralRequest))]
[JsonSerializable(typeof(RegistrationCodeSent))]
[JsonSerializable(typeof(SendPasswordResetCodeRequest))]
[JsonSerializable(typeof(ConfirmPasswordResetRequest))]
[JsonSerializable(typeof(PasswordResetCodeSent))]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(RedeemCardRequest))]
[JsonSerializable(typeof(CreatePlaybackSessionRequest))]
[JsonSerializable(typeof(PlaybackHeartbeatRequest))]
[JsonSerializable(typeof(ClientMe))]
[JsonSerializable(typeof(ClientDevice))]
[JsonSerializable(typeof(ClientDevice[]))]
[JsonSerializable(typeof(ServerCommonAddress))]
[JsonSerializable(typeof(ServerCommonAddress[]))]
[JsonSerializable(typeof(CommonAddressRequest))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(PlaybackFailureReport))]
[JsonSerializable(typeof(AnonymousAnalyticsBatchRequest))]
[JsonSerializable(typeof(AnonymousAnalyticsEventRequest))]
[JsonSerializable(typeof(AnonymousAnalyticsAcceptedDto))]
[JsonSerializable(typeof(TokenPair))]
[JsonSerializable(typeof(LicenseSummary))]
[JsonSerializable(typeof(PaymentProduct))]
[JsonSerializable(typeof(PaymentProduct[]))]
[JsonSerializable(typeof(CreatePaymentOrderRequest))]
[JsonSerializable(typeof(PaymentOrder))]
[JsonSerializable(typeof(PaymentOrderSummary))]
[JsonSerializable(typeof(PaymentOrderListResult))]
[JsonSerializable(typeof(ClientBalance))]
[JsonSerializable(typeof(RechargeSuggestion))]
[JsonSerializable(typeof(CreateBalanceRechargeRequest))]
[JsonSerializable(typeof(BalanceRechargeOrder))]
[JsonSerializable(typeof(BalancePurchaseRequest))]
[JsonSerializable(typeof(BalanceTransaction))]
[JsonSerializable(typeof(BalanceTransactionListResult))]
[JsonSerializable(typeof(ReferralOverview))]
[JsonSerializable(typeof(ReferralLink))]
[JsonSerializable(typeof(ReferralChannel))]
[JsonSerializable(typeof(ReferralChannel[]))]
[JsonSerializable(typeof(ReferralAttribution))]
[JsonSerializable(typeof(PagedResultDto<PointLedgerEntry>))]
[JsonSerializable(typeof(PagedResultDto<ReferralInvitation>))]
[JsonSerializable(typeof(PagedResultDto<CommissionLedgerEntry>))]
[JsonSerializable(typeof(PagedResultDto<PromotionMaterial>))]
[JsonSerializable(typeof(PagedResultDto<PromotionMessage>))]
[JsonSerializable(typeof(PagedResultDto<PromotionTask>))]
[JsonSerializable(typeof(PromotionTask))]
[JsonSerializable(typeof(PromotionTask[]))]
[JsonSerializable(typeof(PromotionBenefit))]
[JsonSerializable(typeof(PromotionBenefit[]))]
[JsonSerializable(typeof(PromotionTasksOverview))]
[JsonSerializable(typeof(PointLedgerEntry))]
[JsonSerializable(typeof(ReferralInvitation))]
[JsonSerializable(typeof(RedeemPointsRequest))]
[JsonSerializable(typeof(PointRedemption))]
[JsonSerializable(typeof(MarketingPointsOverview))]
[JsonSerializable(typeof(CommissionTier))]
[JsonSerializable(typeof(CommissionOverview))]
[JsonSerializable(typeof(CommissionLedgerEntry))]
[JsonSerializable(typeof(CommissionRules))]
[JsonSerializable(typeof(CommissionTierRule))]
[JsonSerializable(typeof(SubmitRealNameRequest))]
[JsonSerializable(typeof(RealNameVerification))]
[JsonSerializable(typeof(CreateWithdrawalRequest))]
[JsonSerializable(typeof(WithdrawalRequest))]
[JsonSerializable(typeof(WithdrawalRequest[]))]
[JsonSerializable(typeof(PartnershipApplicationRequest))]
[JsonSerializable(typeof(PartnershipApplication))]
[JsonSerializable(typeof(PromotionMaterial))]
[JsonSerializable(typeof(PromotionMessage))]
[JsonSerializable(typeof(MarkPromotionMessageReadRequest))]
[JsonSerializable(typeof(PromotionWeeklyReport))]
[JsonSerializable(typeof(CommissionTierProgress))]
[JsonSerializable(typeof(DirectReferralCommissionProgress))]
[JsonSerializable(typeof(PlaybackSession))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(PublicAnnouncement))]
[JsonSerializable(typeof(ClientAnnouncement))]
[JsonSerializable(typeof(ClientAnnouncementImage))]
[JsonSerializable(typeof(ApiErrorEnvelope))]
[JsonSerializable(typeof(ApiError))]
internal partial class LicenseJsonContext : JsonSerializerContext;
