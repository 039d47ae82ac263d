/*
 * Defines the immutable request and response shapes exchanged with the account and licensing
 * server. They cover sign-up and login, token refresh, card redemption, playback sessions and
 * heartbeats, payments and balance, referrals, points, commission, withdrawals, partnerships,
 * promotion content and announcements. Every type is a sealed positional record, so instances
 * compare by value and are altered only through with-expressions. Records with JsonPropertyName
 * attributes fix their camelCase wire names whatever naming policy the serializer uses. Records
 * without them take their names from the System.Text.Json options passed in. No record validates
 * or computes anything: values travel exactly as built or received.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Carries only the address; nothing here checks its format, so an empty or malformed email goes
/// out as given.
/// </summary>
public sealed record SendRegistrationCodeRequest(string Email);

/// <summary>
/// The four referral fields default to null, so callers without referral data can leave them out.
/// When System.Text.Json deserializes this record from JSON that lacks them, it also fills in those
/// defaults. DeviceId and DeviceName are nullable but still positional, so each caller must pass
/// them explicitly, even as null.
/// </summary>
public sealed record RegisterRequest(
    string Email,
    string Password,
    string Code,
    string? DeviceId,
    string? DeviceName,
    string? ReferralCode = null,
    string? ReferralChannel = null,
    string? ReferralSource = null,
    string? ReferralCampaign = null);

/// <summary>
/// Matches RegisterRequest without Password, with the referral fields in the same order and with
/// the same null defaults, so call sites can switch between the two with little change.
/// </summary>
public sealed record ConfirmRegistrationRequest(
    string Email,
    string Code,
    string? DeviceId,
    string? DeviceName,
    string? ReferralCode = null,
    string? ReferralChannel = null,
    string? ReferralSource = null,
    string? ReferralCampaign = null);

/// <summary>
/// Unlike the registration records, the three referral metadata values here have no defaults: each
/// caller must supply them positionally, though any of them may be null.
/// </summary>
public sealed record BindReferralRequest(string ReferralCode, string? ReferralChannel, string? ReferralSource, string? ReferralCampaign);

/// <summary>
/// ExpiresInSeconds and ResendAfterSeconds are relative second counts, not timestamps. Code
/// defaults to null, so a response without it deserializes with Code unset.
/// </summary>
public sealed record RegistrationCodeSent(string Email, int ExpiresInSeconds, int ResendAfterSeconds, string? Code = null);

public sealed record SendPasswordResetCodeRequest(string Email);

public sealed record ConfirmPasswordResetRequest(string Email, string Code, string NewPassword);

/// <summary>
/// Has the same shape as RegistrationCodeSent but is a separate type. Record equality also compares
/// the runtime type, so a RegistrationCodeSent and a PasswordResetCodeSent holding identical values
/// are not equal.
/// </summary>
public sealed record PasswordResetCodeSent(string Email, int ExpiresInSeconds, int ResendAfterSeconds, string? Code = null);

public sealed record LoginRequest(string Email, string Password, string? DeviceId, string? DeviceName);

/// <summary>
/// DeviceId is optional here while RefreshToken is not.
/// </summary>
public sealed record RefreshRequest(string RefreshToken, string? DeviceId);

public sealed record RedeemCardRequest(string CardKey, string? DeviceId, string? DeviceName);

/// <summary>
/// All six values are non-nullable strings. LeaseId and PayloadHash are carried as opaque text, and
/// the record neither computes nor checks the hash.
/// </summary>
public sealed record CreatePlaybackSessionRequest(string DeviceId, string Kind, string Name, string SourceKind, string LeaseId, string PayloadHash);

public sealed record PlaybackHeartbeatRequest(string DeviceId);

/// <summary>
/// ServerTimeUtc is kept as a raw string, not a DateTimeOffset, so any caller that needs it as a
/// time must parse it. CommonAddresses defaults to null, which lets a missing list be told apart
/// from an empty one.
/// </summary>
public sealed record ClientMe(
    ClientProfile Profile,
    LicenseSummary? License,
    IReadOnlyList<ClientDevice> Devices,
    string ServerTimeUtc,
    IReadOnlyList<ServerCommonAddress>? CommonAddresses = null);

/// <summary>
/// Both timestamps are DateTimeOffset, so the offset sent by the server is kept. IsCurrent is taken
/// as received and not derived on the client.
/// </summary>
public sealed record ClientDevice(
    string DeviceId,
    string DeviceName,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    bool IsCurrent);

/// <summary>
/// The server-side form includes Id; CommonAddressRequest below has the same Name, Value and
/// IsDefault without it.
/// </summary>
public sealed record ServerCommonAddress(string Id, string Name, string Value, bool IsDefault);

public sealed record CommonAddressRequest(string Name, string Value, bool IsDefault);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Has nineteen required positional values followed by two defaulted ones. Adding or reordering a
/// parameter before AutomationState therefore shifts every positional call site. Elapsed times are
/// double milliseconds, so fractions survive. IdleCaptureElapsedMs is nullable, so a missing
/// measurement stays distinct from zero. The generation counters are longs.
/// </summary>
public sealed record PlaybackFailureReport(
    string Url,
    string Kind,
    string Name,
    long PositionMs,
    string? Error,
    string? QueueLeaseId,
    long QueueReleaseVersion,
    bool RetryWithCleanProfile,
    double TransportElapsedMs,
    string InstanceId,
    long PendingPauseGeneration,
    long CancelledPauseGeneration,
    long PauseGeneration,
    long IdleCaptureGeneration,
    string? IdleCaptureResult,
    double? IdleCaptureElapsedMs,
    string? IdleServicePhase,
    string? IdleLeadCause,
    string? IdlePreciseStallEvidence,
    string? AutomationState = null,
    string? LifecycleAction = null);

/// <summary>
/// Events is an array, not a list. Record equality compares arrays by reference, so two batches
/// holding equal events in different arrays are not equal.
/// </summary>
public sealed record AnonymousAnalyticsBatchRequest(AnonymousAnalyticsEventRequest[] Events);

/// <summary>
/// OccurredAtUtc is a preformatted string rather than a DateTimeOffset, so its format is whatever
/// the caller writes. ProtocolVersion defaults to null and may be omitted.
/// </summary>
public sealed record AnonymousAnalyticsEventRequest(
    string EventId,
    string EventType,
    string? Decision,
    string? ReasonCode,
    int? LatencyMs,
    string OccurredAtUtc,
    int? ProtocolVersion = null);

/// <summary>
/// Accepted is a single count, the reply to AnonymousAnalyticsBatchRequest.
/// </summary>
public sealed record AnonymousAnalyticsAcceptedDto(int Accepted);

/// <summary>
/// Both expiry values are DateTimeOffset. Comparing them with another DateTimeOffset compares
/// instants, whatever offset the server used.
/// </summary>
public sealed record TokenPair(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("accessTokenExpiresAtUtc")] DateTimeOffset AccessTokenExpiresAtUtc,
    [property: JsonPropertyName("refreshTokenExpiresAtUtc")] DateTimeOffset RefreshTokenExpiresAtUtc);

/// <summary>
/// Status and KeyType are free strings with no client-side set of allowed values. The four trailing
/// fields default to null, so a payload that has only status and the two dates still deserializes.
/// Balance is decimal, so amounts keep exact base-10 values.
/// </summary>
public sealed record LicenseSummary(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset? ExpiresAtUtc,
    [property: JsonPropertyName("lastRefreshedAtUtc")] DateTimeOffset? LastRefreshedAtUtc,
    [property: JsonPropertyName("keyType")] string? KeyType = null,
    [property: JsonPropertyName("keyTypeName")] string? KeyTypeName = null,
    [property: JsonPropertyName("remainingDays")] int? RemainingDays = null,
    [property: JsonPropertyName("balance")] decimal? Balance = null);

/// <summary>
/// Amount is decimal for exact money values. GrantValue and DurationDays are plain ints, carried
/// without any relation computed between them.
/// </summary>
public sealed record PaymentProduct(
    [property: JsonPropertyName("productCode")] string ProductCode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("grantValue")] int GrantValue,
    [property: JsonPropertyName("durationDays")] int DurationDays,
    [property: JsonPropertyName("keyTypeName")] string KeyTypeName);

/// <summary>
/// Has the same single field and wire name as BalancePurchaseRequest, but the two are distinct
/// types and never compare equal.
/// </summary>
public sealed record CreatePaymentOrderRequest(
    [property: JsonPropertyName("productCode")] string ProductCode);

/// <summary>
/// LicenseSummary is nested and nullable, so an order response may or may not carry the updated
/// license state. BalanceBefore and BalanceAfter are taken from the server, not computed from
/// Amount.
/// </summary>
public sealed record PaymentOrder(
    [property: JsonPropertyName("orderNo")] string OrderNo,
    [property: JsonPropertyName("productCode")] string ProductCode,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("balanceBefore")] decimal BalanceBefore,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter,
    [property: JsonPropertyName("keyTypeName")] string KeyTypeName,
    [property: JsonPropertyName("licenseSummary")] LicenseSummary? LicenseSummary);

/// <summary>
/// Unlike most records here, the two times are DateTime, not DateTimeOffset, so the value keeps no
/// offset.
/// </summary>
public sealed record PaymentOrderSummary(
    [property: JsonPropertyName("orderNo")] string OrderNo,
    [property: JsonPropertyName("productCode")] string ProductCode,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("createdAtUtc")] DateTime CreatedAtUtc,
    [property: JsonPropertyName("completedAtUtc")] DateTime? CompletedAtUtc);

/// <summary>
/// Has the same fields and wire names as PagedResultDto of PaymentOrderSummary, only in a different
/// positional order. Wire names, not constructor order, decide the JSON mapping, so both read the
/// same payload.
/// </summary>
public sealed record PaymentOrderListResult(
    [property: JsonPropertyName("items")] IReadOnlyList<PaymentOrderSummary> Items,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pageSize")] int PageSize,
    [property: JsonPropertyName("totalPages")] int TotalPages);

/// <summary>
/// Currency defaults to "CNY". For example, deserializing {"balance":12.5} gives Balance 12.5 and
/// Currency "CNY", because System.Text.Json uses the constructor parameter default when the
/// property is missing.
/// </summary>
public sealed record ClientBalance(
    [property: JsonPropertyName("balance")] decimal Balance,
    [property: JsonPropertyName("currency")] string Currency = "CNY");

/// <summary>
/// Message is display text from the server; SuggestedAmount is not computed on the client.
/// </summary>
public sealed record RechargeSuggestion(
    [property: JsonPropertyName("currentBalance")] decimal CurrentBalance,
    [property: JsonPropertyName("suggestedAmount")] decimal SuggestedAmount,
    [property: JsonPropertyName("message")] string Message);

public sealed record CreateBalanceRechargeRequest(
    [property: JsonPropertyName("amount")] decimal Amount);

/// <summary>
/// The balance before and after are reported by the server, not derived from Amount here.
/// </summary>
public sealed record BalanceRechargeOrder(
    [property: JsonPropertyName("orderNo")] string OrderNo,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("balanceBefore")] decimal BalanceBefore,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter);

public sealed record BalancePurchaseRequest(
    [property: JsonPropertyName("productCode")] string ProductCode);

/// <summary>
/// Id is a Guid, so the JSON value must be a GUID-formatted string or deserialization throws.
/// BusinessNo and Remark may be null.
/// </summary>
public sealed record BalanceTransaction(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("transactionType")] string TransactionType,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("balanceBefore")] decimal BalanceBefore,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter,
    [property: JsonPropertyName("businessNo")] string? BusinessNo,
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc);

/// <summary>
/// Has the same shape as PagedResultDto of BalanceTransaction, kept as its own named type.
/// </summary>
public sealed record BalanceTransactionListResult(
    [property: JsonPropertyName("items")] IReadOnlyList<BalanceTransaction> Items,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pageSize")] int PageSize,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("totalPages")] int TotalPages);

/// <summary>
/// The wire names "wechatBound" and "wechatNickname" differ in casing from the property names. The
/// attributes keep the lowercase form on the wire.
/// </summary>
public sealed record ReferralOverview(
    [property: JsonPropertyName("referralCode")] string ReferralCode,
    [property: JsonPropertyName("referralLink")] string? ReferralLink,
    [property: JsonPropertyName("referredCount")] int ReferredCount,
    [property: JsonPropertyName("paidReferralCount")] int PaidReferralCount,
    [property: JsonPropertyName("wechatBound")] bool WeChatBound,
    [property: JsonPropertyName("wechatNickname")] string? WeChatNickname);

/// <summary>
/// Every field is nullable, including Num, so a link entry with any subset of values still
/// deserializes. CreatedAt is a raw string, not a parsed time.
/// </summary>
public sealed record ReferralLink(
    [property: JsonPropertyName("num")] int? Num,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("shortUrl")] string? ShortUrl,
    [property: JsonPropertyName("createdAt")] string? CreatedAt);

public sealed record ReferralChannel(
    [property: JsonPropertyName("channelCode")] string ChannelCode,
    [property: JsonPropertyName("label")] string Label);

/// <summary>
/// Source is always present while ReferralCode and Channel may be null. IsReferred and IsBindable
/// are separate flags taken as received.
/// </summary>
public sealed record ReferralAttribution(
    [property: JsonPropertyName("referralCode")] string? ReferralCode,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("isReferred")] bool IsReferred,
    [property: JsonPropertyName("isBindable")] bool IsBindable);

/// <summary>
/// The error code and message are required; TraceId may be absent.
/// </summary>
public sealed record ApiError(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("traceId")] string? TraceId);

/// <summary>
/// Data is typed object. System.Text.Json therefore reads it as a JsonElement, not as any specific
/// type, and callers must inspect or convert it themselves.
/// </summary>
public sealed record ApiErrorEnvelope(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("data")] object? Data);

/// <summary>
/// A generic page wrapper. Its IReadOnlyList is filled by System.Text.Json with a List&lt;T&gt;,
/// and record equality compares that list by reference, not by contents.
/// </summary>
public sealed record PagedResultDto<T>(
    [property: JsonPropertyName("items")] IReadOnlyList<T> Items,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pageSize")] int PageSize,
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("totalPages")] int TotalPages);

/// <summary>
/// AvailableAtUtc is nullable, so a task with no availability time carries null. CooldownDays and
/// SortOrder are plain ints, and the record does no ordering itself.
/// </summary>
public sealed record PromotionTask(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("actionLabel")] string ActionLabel,
    [property: JsonPropertyName("actionUrl")] string? ActionUrl,
    [property: JsonPropertyName("rewardPoints")] int RewardPoints,
    [property: JsonPropertyName("isCompleted")] bool IsCompleted,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sortOrder")] int SortOrder,
    [property: JsonPropertyName("cooldownDays")] int CooldownDays,
    [property: JsonPropertyName("availableAtUtc")] DateTimeOffset? AvailableAtUtc);

public sealed record PromotionBenefit(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Has the same point totals and task and benefit lists as MarketingPointsOverview, but the cost
/// field here is wire-named "nextDrawCost". It is "currentDrawCost" there, so one payload does not
/// fill the other's cost.
/// </summary>
public sealed record PromotionTasksOverview(
    [property: JsonPropertyName("availablePoints")] int AvailablePoints,
    [property: JsonPropertyName("frozenPoints")] int FrozenPoints,
    [property: JsonPropertyName("consumedPoints")] int ConsumedPoints,
    [property: JsonPropertyName("nextDrawCost")] int NextDrawCost,
    [property: JsonPropertyName("tasks")] IReadOnlyList<PromotionTask> Tasks,
    [property: JsonPropertyName("benefits")] IReadOnlyList<PromotionBenefit> Benefits);

/// <summary>
/// Amount, FrozenAmount and ConsumedAmount are separate ints as reported; none is derived from the
/// others here.
/// </summary>
public sealed record PointLedgerEntry(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("sourceType")] string SourceType,
    [property: JsonPropertyName("sourceKey")] string? SourceKey,
    [property: JsonPropertyName("amount")] int Amount,
    [property: JsonPropertyName("frozenAmount")] int FrozenAmount,
    [property: JsonPropertyName("consumedAmount")] int ConsumedAmount,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("availableAtUtc")] DateTimeOffset? AvailableAtUtc,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Has three timestamps: InvitedAtUtc is required, while ValidatedAtUtc and CreditedAtUtc stay null
/// until the server sets them.
/// </summary>
public sealed record ReferralInvitation(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("referredCode")] string ReferredCode,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("campaign")] string? Campaign,
    [property: JsonPropertyName("statusCode")] string StatusCode,
    [property: JsonPropertyName("statusLabel")] string StatusLabel,
    [property: JsonPropertyName("isCredited")] bool IsCredited,
    [property: JsonPropertyName("invitedAtUtc")] DateTimeOffset InvitedAtUtc,
    [property: JsonPropertyName("validatedAtUtc")] DateTimeOffset? ValidatedAtUtc,
    [property: JsonPropertyName("creditedAtUtc")] DateTimeOffset? CreditedAtUtc);

/// <summary>
/// All three values are required. RequestKey is sent as an opaque string chosen by the caller.
/// </summary>
public sealed record RedeemPointsRequest(
    [property: JsonPropertyName("rewardType")] string RewardType,
    [property: JsonPropertyName("value")] int Value,
    [property: JsonPropertyName("requestKey")] string RequestKey);

/// <summary>
/// RedemptionNo, FailureReason and CompletedAtUtc are nullable, so a pending or failed redemption
/// still deserializes.
/// </summary>
public sealed record PointRedemption(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("redemptionNo")] string? RedemptionNo,
    [property: JsonPropertyName("rewardType")] string RewardType,
    [property: JsonPropertyName("rewardValue")] int RewardValue,
    [property: JsonPropertyName("pointsCost")] int PointsCost,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("failureReason")] string? FailureReason,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("completedAtUtc")] DateTimeOffset? CompletedAtUtc);

/// <summary>
/// Adds RecentEntries to the point totals shared with PromotionTasksOverview.
/// </summary>
public sealed record MarketingPointsOverview(
    [property: JsonPropertyName("availablePoints")] int AvailablePoints,
    [property: JsonPropertyName("frozenPoints")] int FrozenPoints,
    [property: JsonPropertyName("consumedPoints")] int ConsumedPoints,
    [property: JsonPropertyName("currentDrawCost")] int CurrentDrawCost,
    [property: JsonPropertyName("recentEntries")] IReadOnlyList<PointLedgerEntry> RecentEntries,
    [property: JsonPropertyName("tasks")] IReadOnlyList<PromotionTask> Tasks,
    [property: JsonPropertyName("benefits")] IReadOnlyList<PromotionBenefit> Benefits);

/// <summary>
/// Rate and RatePercent are both carried as received. The record does not compute one from the
/// other.
/// </summary>
public sealed record CommissionTier(
    [property: JsonPropertyName("tier")] int Tier,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("minimumValidPaidAmount")] decimal MinimumValidPaidAmount,
    [property: JsonPropertyName("rate")] decimal Rate,
    [property: JsonPropertyName("ratePercent")] decimal RatePercent);

/// <summary>
/// Has no JsonPropertyName attributes, so its wire names depend on the serializer's naming policy.
/// The defaulted decimals and ints come back as 0 when missing, which cannot be told apart from a
/// real zero. The three nullable next-tier and average values stay null when absent.
/// </summary>
public sealed record CommissionOverview(
    decimal AvailableBalance,
    decimal FrozenBalance,
    decimal TotalEarned,
    decimal TotalWithdrawn,
    decimal MinimumWithdrawalAmount,
    decimal TotalValidPaidAmountAcrossDirectReferrals,
    int RuleVersion,
    RealNameVerificationStatus? RealNameStatus,
    IReadOnlyList<CommissionTier> Tiers,
    IReadOnlyList<DirectReferralCommissionProgress> DirectReferrals,
    decimal SettledBalance = 0,
    decimal PendingSettlementBalance = 0,
    decimal AmountToMinimumWithdrawal = 0,
    int CurrentTier = 0,
    decimal CurrentRatePercent = 0,
    decimal? NextTierMinimumValidPaidAmount = null,
    decimal? NextTierRatePercent = null,
    decimal? AveragePaidReferralEarning = null);

/// <summary>
/// Has nullable links: ReferredUserId, OrderNo, TransactionType, PaidAtUtc and ReversedAtUtc may
/// each be absent. BaseAmount, Rate and Amount are all taken from the server.
/// </summary>
public sealed record CommissionLedgerEntry(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("referredUserId")] Guid? ReferredUserId,
    [property: JsonPropertyName("orderNo")] string? OrderNo,
    [property: JsonPropertyName("eventType")] string EventType,
    [property: JsonPropertyName("transactionType")] string? TransactionType,
    [property: JsonPropertyName("baseAmount")] decimal BaseAmount,
    [property: JsonPropertyName("rate")] decimal Rate,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("paidAtUtc")] DateTimeOffset? PaidAtUtc,
    [property: JsonPropertyName("reversedAtUtc")] DateTimeOffset? ReversedAtUtc);

/// <summary>
/// The tier rules arrive as CommissionTierRule entries. CreatedAt is nullable while every limit and
/// flag is required.
/// </summary>
public sealed record CommissionRules(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("directRewardEnabled")] bool DirectRewardEnabled,
    [property: JsonPropertyName("orderCreatedWebhookEnabled")] bool OrderCreatedWebhookEnabled,
    [property: JsonPropertyName("balanceRechargeEnabled")] bool BalanceRechargeEnabled,
    [property: JsonPropertyName("balanceRechargeMinAmount")] decimal BalanceRechargeMinAmount,
    [property: JsonPropertyName("withdrawalEnabled")] bool WithdrawalEnabled,
    [property: JsonPropertyName("withdrawalMinAmount")] decimal WithdrawalMinAmount,
    [property: JsonPropertyName("withdrawalMaxSingleAmount")] decimal WithdrawalMaxSingleAmount,
    [property: JsonPropertyName("withdrawalDailyAmount")] decimal WithdrawalDailyAmount,
    [property: JsonPropertyName("withdrawalDailyCount")] int WithdrawalDailyCount,
    [property: JsonPropertyName("frozenToAvailableDelayDays")] int FrozenToAvailableDelayDays,
    [property: JsonPropertyName("validPaymentMinAmount")] int ValidPaymentMinAmount,
    [property: JsonPropertyName("tierHoldDays")] int TierHoldDays,
    [property: JsonPropertyName("tiers")] IReadOnlyList<CommissionTierRule> Tiers,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("createdAt")] DateTimeOffset? CreatedAt);

/// <summary>
/// The threshold here is wire-named "minValidPaidAmount", while CommissionTier uses
/// "minimumValidPaidAmount", so the two records read different JSON keys for it. Id is nullable.
/// </summary>
public sealed record CommissionTierRule(
    [property: JsonPropertyName("id")] Guid? Id,
    [property: JsonPropertyName("tier")] int Tier,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("minValidPaidAmount")] decimal MinValidPaidAmount,
    [property: JsonPropertyName("rate")] decimal Rate,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Both values are sent as given, with no format checks on the client.
/// </summary>
public sealed record SubmitRealNameRequest(
    [property: JsonPropertyName("realName")] string RealName,
    [property: JsonPropertyName("idCardNumber")] string IdCardNumber);

/// <summary>
/// The server returns only a masked form of the ID number, which may be null, along with the status
/// code and label.
/// </summary>
public sealed record RealNameVerification(
    [property: JsonPropertyName("statusCode")] string StatusCode,
    [property: JsonPropertyName("statusLabel")] string StatusLabel,
    [property: JsonPropertyName("failureReason")] string? FailureReason,
    [property: JsonPropertyName("maskedIdCardNumber")] string? MaskedIdCardNumber);

/// <summary>
/// Four required values with no client-side limits. Any checks against CommissionRules limits are
/// not done by this record.
/// </summary>
public sealed record CreateWithdrawalRequest(
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("payeeName")] string PayeeName,
    [property: JsonPropertyName("payeeAccount")] string PayeeAccount,
    [property: JsonPropertyName("payeeBankName")] string PayeeBankName);

/// <summary>
/// RequestedAmount, ServiceFeeAmount and PayableAmount are all reported by the server. No relation
/// among them is computed here.
/// </summary>
public sealed record WithdrawalRequest(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("withdrawalNo")] string WithdrawalNo,
    [property: JsonPropertyName("requestedAmount")] decimal RequestedAmount,
    [property: JsonPropertyName("serviceFeeRatePercent")] decimal ServiceFeeRatePercent,
    [property: JsonPropertyName("serviceFeeAmount")] decimal ServiceFeeAmount,
    [property: JsonPropertyName("payableAmount")] decimal PayableAmount,
    [property: JsonPropertyName("payeeName")] string PayeeName,
    [property: JsonPropertyName("payeeAccount")] string PayeeAccount,
    [property: JsonPropertyName("payeeBankName")] string PayeeBankName,
    [property: JsonPropertyName("accountSnapshot")] WithdrawalAccountSnapshot AccountSnapshot,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("rejectReason")] string? RejectReason,
    [property: JsonPropertyName("adminRemark")] string? AdminRemark,
    [property: JsonPropertyName("proofUploadId")] Guid? ProofUploadId,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("reviewedAtUtc")] DateTimeOffset? ReviewedAtUtc,
    [property: JsonPropertyName("paidAtUtc")] DateTimeOffset? PaidAtUtc);

/// <summary>
/// IntendedDomain, TeamSize and Introduction are nullable but have no defaults, so every caller
/// must still pass them positionally.
/// </summary>
public sealed record PartnershipApplicationRequest(
    [property: JsonPropertyName("contactName")] string ContactName,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("companyName")] string CompanyName,
    [property: JsonPropertyName("organizationName")] string OrganizationName,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("cooperationModel")] string CooperationModel,
    [property: JsonPropertyName("targetCustomerType")] string TargetCustomerType,
    [property: JsonPropertyName("intendedDomain")] string? IntendedDomain,
    [property: JsonPropertyName("teamSize")] string? TeamSize,
    [property: JsonPropertyName("introduction")] string? Introduction);

/// <summary>
/// The server returns a desensitized summary in place of the submitted details.
/// </summary>
public sealed record PartnershipApplication(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("desensitizedSummary")] string DesensitizedSummary,
    [property: JsonPropertyName("rejectionReason")] string? RejectionReason,
    [property: JsonPropertyName("submittedAtUtc")] DateTimeOffset SubmittedAtUtc);

/// <summary>
/// PreviewUrl and DownloadUrl are nullable strings, not Uri values, so no URL parsing happens when
/// the record is deserialized.
/// </summary>
public sealed record PromotionMaterial(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("materialId")] string MaterialId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("previewUrl")] string? PreviewUrl,
    [property: JsonPropertyName("downloadUrl")] string? DownloadUrl,
    [property: JsonPropertyName("accessTag")] string AccessTag,
    [property: JsonPropertyName("publishedAtUtc")] DateTimeOffset PublishedAtUtc);

/// <summary>
/// ReadAtUtc stays null until the message has been read; IsRead is a separate flag taken as
/// received.
/// </summary>
public sealed record PromotionMessage(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("messageKey")] string MessageKey,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("actionUrl")] string? ActionUrl,
    [property: JsonPropertyName("isRead")] bool IsRead,
    [property: JsonPropertyName("publishedAtUtc")] DateTimeOffset PublishedAtUtc,
    [property: JsonPropertyName("readAtUtc")] DateTimeOffset? ReadAtUtc);

/// <summary>
/// The version is a long and is sent as-is.
/// </summary>
public sealed record MarkPromotionMessageReadRequest(
    [property: JsonPropertyName("readStateVersion")] long ReadStateVersion);

/// <summary>
/// WeekLabel is display text; the counts and amounts are precomputed by the server.
/// </summary>
public sealed record PromotionWeeklyReport(
    [property: JsonPropertyName("weekLabel")] string WeekLabel,
    [property: JsonPropertyName("sharedDevices")] int SharedDevices,
    [property: JsonPropertyName("newPaidReferrals")] int NewPaidReferrals,
    [property: JsonPropertyName("pendingSettlementBalance")] decimal PendingSettlementBalance,
    [property: JsonPropertyName("currentRatePercent")] decimal CurrentRatePercent,
    [property: JsonPropertyName("generatedAtUtc")] DateTimeOffset GeneratedAtUtc);

/// <summary>
/// Has the same tier, name, rate and ratePercent wire names as CommissionTier but no threshold
/// field.
/// </summary>
public sealed record CommissionTierProgress(
    [property: JsonPropertyName("tier")] int Tier,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("rate")] decimal Rate,
    [property: JsonPropertyName("ratePercent")] decimal RatePercent);

/// <summary>
/// The three next-tier values and the average are nullable, so a referral at the top tier or
/// without data carries nulls. AmountToNextTier comes from the server and is not derived here.
/// </summary>
public sealed record DirectReferralCommissionProgress(
    [property: JsonPropertyName("referralId")] Guid ReferralId,
    [property: JsonPropertyName("referredUserId")] Guid ReferredUserId,
    [property: JsonPropertyName("statusCode")] string StatusCode,
    [property: JsonPropertyName("statusLabel")] string StatusLabel,
    [property: JsonPropertyName("validPaidAmount")] decimal ValidPaidAmount,
    [property: JsonPropertyName("invitedAtUtc")] DateTimeOffset InvitedAtUtc,
    [property: JsonPropertyName("validatedAtUtc")] DateTimeOffset? ValidatedAtUtc,
    [property: JsonPropertyName("creditedAtUtc")] DateTimeOffset? CreditedAtUtc,
    [property: JsonPropertyName("currentRatePercent")] decimal CurrentRatePercent,
    [property: JsonPropertyName("nextTierMinimumValidPaidAmount")] decimal? NextTierMinimumValidPaidAmount,
    [property: JsonPropertyName("nextTierRatePercent")] decimal? NextTierRatePercent,
    [property: JsonPropertyName("amountToNextTier")] decimal? AmountToNextTier,
    [property: JsonPropertyName("averagePaidReferralEarning")] decimal? AveragePaidReferralEarning);

/// <summary>
/// Has no JsonPropertyName attributes. After the session, device, stream and license fields come
/// nine Raw values, in the same order and with the same types as at the end of HeartbeatResponse.
/// </summary>
public sealed record PlaybackSession(
    Guid SessionId,
    string DeviceId,
    Guid StreamId,
    DateTimeOffset LicenseExpiresAtUtc,
    int RawReadStateVersion,
    string RawMessageKey,
    string RawTitle,
    string RawBody,
    string RawCategory,
    string? RawActionUrl,
    DateTimeOffset RawPublishedAtUtc,
    int RawReadState,
    DateTimeOffset RawServerNowUtc);

/// <summary>
/// LeaseExpiresAtUtc and ServerTimeUtc are DateTimeOffset, so a time check against the lease keeps
/// the server's instant whatever its offset.
/// </summary>
public sealed record HeartbeatResponse(
    Guid SessionId,
    DateTimeOffset LeaseExpiresAtUtc,
    DateTimeOffset LicenseExpiresAtUtc,
    DateTimeOffset ServerTimeUtc,
    int RawReadStateVersion,
    string RawMessageKey,
    string RawTitle,
    string RawBody,
    string RawCategory,
    string? RawActionUrl,
    DateTimeOffset RawPublishedAtUtc,
    int RawReadState,
    DateTimeOffset RawServerNowUtc);

/// <summary>
/// StartsAt and EndsAt are optional raw strings, not parsed times. Any window check has to parse
/// them first.
/// </summary>
public sealed record PublicAnnouncement(
    string Key,
    string Title,
    string Message,
    string? StartsAt,
    string? EndsAt,
    int SortOrder);

/// <summary>
/// Images is a required list; ReadAtUtc may be null.
/// </summary>
public sealed record ClientAnnouncement(
    Guid Id,
    string MessageKey,
    string Title,
    string Body,
    string Category,
    string? ActionUrl,
    bool IsRead,
    DateTimeOffset? ReadAtUtc,
    IReadOnlyList<ClientAnnouncementImage> Images);

/// <summary>
/// ImageUrl is a Uri, so the JSON string must parse as a Uri or deserialization fails.
/// </summary>
public sealed record ClientAnnouncementImage(
    Guid Id,
    Uri ImageUrl,
    string OriginalFileName,
    int SortOrder);
