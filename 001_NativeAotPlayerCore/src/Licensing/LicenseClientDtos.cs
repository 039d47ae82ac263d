/*
 * Defines the immutable JSON request and response shapes exchanged with the licensing and account
 * service, plus a source-generated serializer context that registers them. Each positional record
 * gets one property per constructor parameter. The context's options write these properties in
 * camelCase, so DeviceId goes on the wire as "deviceId", and they skip null-valued properties when
 * writing. A type can only be handled through the context if it is listed there, including each
 * array and closed generic form it is used in.
 */
using System.Text.Json.Serialization;
namespace NativeAotPlayer.Core.Licensing;

public record SendRegistrationCodeRequest(string Email);
/// <summary>
/// InviteCode is the only nullable field here, so when it is null the context omits it from the
/// body rather than writing "inviteCode": null.
/// </summary>
public record RegisterRequest(string Email, string RegistrationChallengeId, string RegistrationCode, string Password, string DeviceId, string Platform, string DeviceName, string AppVersion, string? InviteCode);
public record ConfirmRegistrationRequest(string RegistrationChallengeId, string RegistrationCode, string DeviceId, string Platform, string DeviceName, string AppVersion);
public record BindReferralRequest(string InviteCode, string DeviceId, string Platform);
/// <summary>
/// ExpiresAt is a DateTimeOffset, so the offset sent in the JSON timestamp is kept when the value
/// is read.
/// </summary>
public sealed record RegistrationCodeSent(string ChallengeId, DateTimeOffset ExpiresAt);
public record SendPasswordResetCodeRequest(string Email);
public record ConfirmPasswordResetRequest(string Email, string ResetChallengeId, string ResetCode, string NewPassword);
public sealed record PasswordResetCodeSent(string ChallengeId, DateTimeOffset ExpiresAt);
public record LoginRequest(string Email, string Password, string DeviceId, string Platform, string DeviceName, string AppVersion);
public record RefreshRequest(string RefreshToken, string DeviceId, string Platform);
public record RedeemCardRequest(string CardKey, string DeviceId, string Platform);
/// <summary>
/// All fields are non-nullable strings, but nullable annotations are not enforced at runtime; a
/// null passed anyway would be dropped from the JSON by the WhenWritingNull option rather than sent
/// as null.
/// </summary>
public record CreatePlaybackSessionRequest(string DeviceId, string Platform, string ProxyNode, string VlessUuidHash, string RequestIp);
public record PlaybackHeartbeatRequest(string SessionId, string DeviceId);
/// <summary>
/// Only null is skipped on write, so an empty Events array is still sent as "events": [].
/// </summary>
public record AnonymousAnalyticsBatchRequest(AnonymousAnalyticsEventRequest[] Events);
/// <summary>
/// EpisodeTitle and FailureCategory are left out of the event JSON when null; OccurredAt is always
/// written with its offset.
/// </summary>
public record AnonymousAnalyticsEventRequest(string EventType, string AnonymousClientId, string DevicePlatform, string AppVersion, string? EpisodeTitle, string? FailureCategory, DateTimeOffset OccurredAt);

public record AnonymousAnalyticsAcceptedDto(int Accepted);

/// <summary>
/// The nullable numeric fields separate "not known" from zero. For example, ExitCode null leaves
/// "exitCode" out of the JSON entirely, while ExitCode 0 writes "exitCode": 0.
/// </summary>
public record PlaybackFailureReport(
    string SessionId,
    string DeviceId,
    string Platform,
    string AppVersion,
    string Endpoint,
    string FailureStage,
    string? FailureCategory,
    int? HttpStatusCode,
    int? ExitCode,
    int? ElapsedMs,
    string? SanitizedMessage,
    DateTimeOffset OccurredAt);

/// <summary>
/// Access and refresh expiries are separate DateTimeOffset values, so each token's lifetime is read
/// independently from the response.
/// </summary>
public record TokenPair(string AccessToken, DateTimeOffset AccessExpiresAt, string RefreshToken, DateTimeOffset RefreshExpiresAt, string TokenType, string Email, string ReferralCode);
/// <summary>
/// Capabilities has a default of null. If the JSON has no "capabilities" property, the deserializer
/// falls back to that parameter default instead of failing.
/// </summary>
public record LicenseSummary(string Status, DateTimeOffset? PaidExpiresAt, int TrialDaysRemaining, bool ThirdPartyProxyRequired, int? DeviceLimit, IReadOnlyList<string>? Capabilities = null);
/// <summary>
/// PriceMinor is a dictionary. The options set only a property naming policy and no dictionary key
/// policy, so its keys are written and read exactly as they appear, without camelCase conversion.
/// </summary>
public record PaymentProduct(string Id, string Name, string Description, string Tier, int DurationDays, Dictionary<string, long> PriceMinor, string Currency, int PointsCost, int BalanceCost, int DeviceLimit, string Badge);
public record CreatePaymentOrderRequest(string? ProductId, string Method, string PayChannel, string? ReturnUrl);
/// <summary>
/// AmountMinor is a long, but RechargeAmountMinor and VisitorReward are strings. The JSON must
/// carry those two as string tokens, because no number-handling option is set to read a numeric
/// token into a string.
/// </summary>
public record PaymentOrder(string Id, string ProductId, string Status, long AmountMinor, string AmountFormatted, string Currency, string Provider, string PayChannel, string? RedirectUrl, DateTimeOffset ExpiresAt, DateTimeOffset? PaidAt, string? VisitorReward, string? RechargeAmountMinor, string OrderType, PaymentProduct? Product, LicenseSummary? License);
/// <summary>
/// As in PaymentOrder, RechargeRewardMinor and RechargeAmountMinor are typed as strings, so a JSON
/// number in either position fails to deserialize.
/// </summary>
public record PaymentOrderSummary(string Id, string ProductId, string ProductName, string Status, long AmountMinor, string AmountFormatted, string Currency, string Provider, string PayChannel, string? OutTradeNo, string? PlatformTransactionId, string? RechargeRewardMinor, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, DateTimeOffset? PaidAt, DateTimeOffset? FulfilledAt, string OrderType, string? RechargeAmountMinor);
/// <summary>
/// Carries one page of order summaries together with the total count and the page index and size
/// used for the request.
/// </summary>
public record PaymentOrderListResult(IReadOnlyList<PaymentOrderSummary> Items, int TotalCount, int PageIndex, int PageSize);
public record ClientBalance(long BalanceMinor, string NominalAmount, string NominalCurrency, DateTimeOffset UpdatedAt);
public record RechargeSuggestion(long RechargeAmountMinor, long BonusAmountMinor, string Currency);
public record CreateBalanceRechargeRequest(long RechargeAmountMinor, string PayChannel, string? ReturnUrl);
/// <summary>
/// Nests a full PaymentOrder and a ClientBalance, so one response carries both the created order
/// and the balance state.
/// </summary>
public record BalanceRechargeOrder(PaymentOrder Order, ClientBalance Balance);
public record BalancePurchaseRequest(string ProductId);
/// <summary>
/// RelatedOrderId is a nullable Guid. When present it must be a GUID-formatted JSON string, and
/// null or missing leaves it unset.
/// </summary>
public record BalanceTransaction(string TransactionKind, string Title, string AmountFormatted, long AmountMinor, string Currency, DateTimeOffset CreatedAt, string Status, Guid? RelatedOrderId);
public record BalanceTransactionListResult(IReadOnlyList<BalanceTransaction> Items, int TotalCount, int PageIndex, int PageSize);

public record ReferralOverview(string ReferralCode, string ReferralLinkTemplate, int DirectReferralCount, long Points, int WithdrawableMinor, DateTimeOffset? PaidThroughAt, int TrialDaysRemaining, bool IsPaid, bool IsMaxTier);
public record ReferralLink(string InviteCode, string LinkTemplate, string Platform);
public record ReferralChannel(Guid Id, string Name, string InviteCode, DateTimeOffset CreatedAt, bool IsActive, int BoundUserCount, IReadOnlyList<Guid> CourseIds);
public record ReferralAttribution(Guid Id, string Source, string? InviteCode, Guid? ChannelId, DateTimeOffset OccurredAt);
/// <summary>
/// Generic page wrapper. Each closed form used with it is registered on its own in the context
/// below. HasNextPage defaults to false when the JSON omits it.
/// </summary>
public record PagedResultDto<T>(IReadOnlyList<T> Items, int TotalCount, int PageIndex, int PageSize, bool HasNextPage = false);
/// <summary>
/// TaskCompletion defaults to null, so ledger entries without a "taskCompletion" property still
/// deserialize.
/// </summary>
public record PointLedgerEntry(string Id, string TransactionKind, string Title, string AmountFormatted, int Points, string? Currency, DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt, PromotionTaskCompletionSummary? TaskCompletion = null);
public record ReferralInvitation(long UserNumber, string Label, DateTimeOffset BoundAt, string PaymentStatus);
public record RedeemPointsRequest(string RewardId);
public record PointRedemption(string Id, string TransactionKind, string Title, string AmountFormatted, int Points, DateTimeOffset CreatedAt);
/// <summary>
/// Tasks is optional with a null default, so the overview deserializes whether or not the response
/// includes "tasks".
/// </summary>
public record MarketingPointsOverview(
    int TotalPoints,
    int MaxTotalPoints,
    int ExpiringWithinWeek,
    int CannotExpireTotal,
    IReadOnlyList<CommissionTier> PointTiers,
    string HotRewardId,
    PromotionTasksOverview? Tasks = null
);
public record CommissionTier(int Percent, string ConditionLabel);
/// <summary>
/// Holds two separate tier lists built from the same CommissionTier shape, alongside free-text
/// Rules and AccountStatus strings.
/// </summary>
public record CommissionOverview(
    int TierPercent,
    IReadOnlyList<CommissionTier> PaidUserCommissionTiers,
    IReadOnlyList<CommissionTier> UnpaidUserEarningsTiers,
    string Rules,
    string AccountStatus
);
public record CommissionLedgerEntry(Guid Id, string RowKind, DateTimeOffset CreatedAt, int Points, string Title, string AmountFormatted, string? Metadata);
/// <summary>
/// Groups the tier rules with the withdrawable amount, its currency and the real-name state in one
/// response.
/// </summary>
public record CommissionRules(
    IReadOnlyList<CommissionTierRule> Tiers,
    int PaidSlotCount,
    string AccountType,
    int SubordinateSpendRewardPercent,
    int WithdrawableMinor,
    string Currency,
    bool RealNameVerified,
    int RealNameSubmissionCount
);
public record CommissionTierRule(Guid Id, int Rate, string Conditions, int MinimumWithdrawalMinor, string Currency);
public record SubmitRealNameRequest(string RealName, string IdNumber);
public record RealNameVerification(string Status, string MaskedIdNumber);
/// <summary>
/// CommissionTierId is nullable and is left out of the request body when null.
/// </summary>
public record CreateWithdrawalRequest(Guid? CommissionTierId, int AmountMinor, string Currency);
public record WithdrawalRequest(Guid Id, Guid? CommissionTierId, int AmountMinor, string AmountFormatted, string Currency, string Status, string? ReviewNote, string MaskedRealName, string MaskedIdNumber, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
public record PartnershipApplicationRequest(string RealName, string IdNumber, string ContactInfo, string SalesRegions, DateTimeOffset? BirthDate, string? GithubUsername);
public record PartnershipApplication(Guid Id, string Status, DateTimeOffset? BirthDate, string? GithubUsername, string MaskedRealName, string MaskedIdNumber, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
/// <summary>
/// Three trailing parameters have defaults. A response without "scopeType" yields ScopeType
/// "Platform", and missing "contentJson" or "clientUserId" yield null. On write ScopeType is always
/// sent, because its default is not null.
/// </summary>
public record PromotionMaterial(Guid Id, string MaterialType, string Title, string Body, string? ImageUrl, string Url, DateTimeOffset AvailableFrom, DateTimeOffset? AvailableUntil, string? ContentJson = null, string ScopeType = "Platform", Guid? ClientUserId = null);
public record PromotionMessage(Guid Id, string Title, string Body, DateTimeOffset CreatedAt, bool IsRead, Guid? RelatedTaskId);
public record MarkPromotionMessageReadRequest(Guid MessageId);
/// <summary>
/// Prize is a decimal, so a JSON number such as 12.50 is read into a base-10 value without binary
/// floating-point rounding.
/// </summary>
public record PromotionWeeklyReport(int Week, int Confirmed, int Pending, decimal Prize, string? Description);
/// <summary>
/// Describes one tier relative to the caller, pairing the current and required direct-referral
/// counts with the remaining count and eligibility flags.
/// </summary>
public record CommissionTierProgress(int Percent, string ConditionLabel, bool Eligible, bool IsCurrent, int CurrentDirectReferrals, int RequiredDirectReferrals, int RemainingDirectReferrals);
/// <summary>
/// Holds per-tier progress for paid and unpaid user tiers side by side, along with the overall
/// referral count and paid slot count.
/// </summary>
public record DirectReferralCommissionProgress(int DirectReferralCount, int PaidSlotCount, IReadOnlyList<CommissionTierProgress> PaidUserTiers, IReadOnlyList<CommissionTierProgress> UnpaidUserTiers);
/// <summary>
/// Capabilities defaults to null when the response leaves it out; StaleAfter and
/// HeartbeatIntervalSeconds come from the server as separate values.
/// </summary>
public record PlaybackSession(string SessionId, DateTimeOffset StaleAfter, int HeartbeatIntervalSeconds, bool ThirdPartyProxyRequired, IReadOnlyList<string>? Capabilities = null);
/// <summary>
/// Accepted is paired with a Reason string and a new StaleAfter time returned in the same response.
/// </summary>
public record HeartbeatResponse(bool Accepted, string Reason, DateTimeOffset StaleAfter);

public record PublicAnnouncement(
    string Id,
    string AnnouncementType,
    string Title,
    string Body,
    string? ImageUrl,
    bool IsPinned,
    DateTimeOffset PublishedAt);

public record ClientAnnouncement(
    string Id,
    string AnnouncementType,
    string Title,
    string Body,
    bool IsPinned,
    DateTimeOffset PublishedAt,
    IReadOnlyList<ClientAnnouncementImage> Images);

/// <summary>
/// Carries image metadata only (ordering, MIME type and byte size) and no image content.
/// </summary>
public record ClientAnnouncementImage(
    Guid Id,
    int SortOrder,
    string MimeType,
    long SizeBytes);

/// <summary>
/// With camelCase naming, this wrapper matches a body shaped as
/// {"error":{"code":"...","message":"..."}}.
/// </summary>
public record ApiErrorEnvelope(ApiError Error);
public record ApiError(string Code, string Message);
// The source generator fills in this partial class with metadata for each listed type. Property
// names are matched case-sensitively against the camelCase names, because case-insensitive
// matching is not switched on here. Closed generic forms such as PagedResultDto<PointLedgerEntry>
// and array forms such as PaymentProduct[] need their own entries to be handled as root types.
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
