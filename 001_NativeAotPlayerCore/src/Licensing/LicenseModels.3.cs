/*
 * Declares the immutable request and response shapes exchanged with a remote account, licensing,
 * payment, referral, promotion and playback service, plus one source-generated System.Text.Json
 * context that serializes them. Each positional record becomes a JSON object keyed by its
 * camel-cased property names. A request is built by calling the constructor, and a response is
 * read back by matching those keys to constructor parameters. The records hold no logic and share
 * no state. Their one tie to each other is that every type sent or read as a top-level value,
 * including its array or closed generic form, is listed on LicenseJsonContext.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Writes as {"account": "..."}; the password reset code request has the same one-field shape but
/// is a separate type, so editing one payload leaves the other unchanged.
/// </summary>
public sealed record SendRegistrationCodeRequest(string Account);
/// <summary>
/// The three trailing codes are nullable, and the context drops null properties when writing.
/// RegisterRequest("a", "p", null, "X1", null) therefore sends only account, password and
/// inviteCode.
/// </summary>
public sealed record RegisterRequest(string Account, string Password, string? RegistrationCode, string? InviteCode, string? ReferralToken);
public sealed record ConfirmRegistrationRequest(string Account, string RegistrationCode);
public sealed record BindReferralRequest(string InviteCode);
public sealed record RegistrationCodeSent(string Message);
public sealed record SendPasswordResetCodeRequest(string Account);
public sealed record ConfirmPasswordResetRequest(string Account, string ResetCode, string NewPassword);
public sealed record PasswordResetCodeSent(string Message);
public sealed record LoginRequest(string Account, string Password);
public sealed record RefreshRequest(string RefreshToken);
public sealed record RedeemCardRequest(string CardCode);
public sealed record CreatePlaybackSessionRequest(string Provider);
/// <summary>
/// A Guid is written as its standard hyphenated string, so the session id travels as a JSON string,
/// not an object.
/// </summary>
public sealed record PlaybackHeartbeatRequest(Guid SessionId);
/// <summary>
/// The nullable strings come back null when their keys are absent from the response. The bool flags
/// are independent values; nothing here derives one from another.
/// </summary>
public sealed record ClientMe(
    Guid Id,
    string Account,
    string? Email,
    string? Phone,
    string Status,
    bool RegistrationCodeRequired,
    bool InviteCodeRequired,
    string? RegistrationCode,
    string? InviteCode,
    bool HasBoundInviter,
    string? InviteSource,
    bool HasBoundMainPromoter);

/// <summary>
/// LastSeenAt may be null while FirstSeenAt may not. DateTime values are read from ISO 8601 text,
/// and a trailing Z yields Kind Utc.
/// </summary>
public sealed record ClientDevice(Guid Id, string ClientName, string? ClientVersion, string OperatingSystem, string Architecture, DateTime? LastSeenAt, DateTime FirstSeenAt, bool IsCurrent);

/// <summary>
/// Both this record and ServerCommonAddress[] are registered on the context, so a bare JSON array
/// of addresses can be read directly. SortOrder is carried as received; nothing here sorts by it.
/// </summary>
public sealed record ServerCommonAddress(
    Guid Id,
    string Name,
    string BaseUrl,
    int SortOrder,
    string Status,
    DateTime CreatedAt,
    DateTime UpdatedAt);

public sealed record CommonAddressRequest(string Name, string BaseUrl);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

/// <summary>
/// Almost every field is nullable, so a report with only Kind set writes just {"kind": "..."}.
/// Retryable is an int?, not a bool, so it goes out as a number.
/// </summary>
public sealed record PlaybackFailureReport(
    string? Provider,
    string Kind,
    string? Code,
    string? Message,
    int? Retryable,
    string? StatusCode,
    string? DirectManifestUrl,
    string? FallbackManifestUrl,
    string? RequestedUrl,
    string? SessionId,
    string? Host,
    string? SourceType,
    string? ErrorDetail);

/// <summary>
/// Attribution fields sit once on the batch, while per-event data lives in Events. A null
/// ReferralId or ReferralToken is left out of the body rather than sent as null.
/// </summary>
public sealed record AnonymousAnalyticsBatchRequest(
    string SdkName,
    string SdkVersion,
    string Platform,
    string Locale,
    string DistributionChannel,
    Guid? ReferralId,
    string? ReferralToken,
    string? InviteCode,
    string? EntryUri,
    string? LandingPage,
    string? Referrer,
    IReadOnlyList<AnonymousAnalyticsEventRequest> Events);

/// <summary>
/// Keys in Properties are written exactly as given, because the camel-case policy renames record
/// properties but not dictionary keys. OccurredAtUtc is written with a trailing Z only when its
/// Kind is Utc; an Unspecified value carries no offset.
/// </summary>
public sealed record AnonymousAnalyticsEventRequest(
    string EventId,
    string AnonymousId,
    string? SessionId,
    string EventName,
    DateTime OccurredAtUtc,
    string? RouteName,
    string? RouteTemplate,
    string? Page,
    string? Screen,
    IReadOnlyDictionary<string, string?>? Properties);

/// <summary>
/// Three separate counts from the server; nothing here checks that they add up to the number of
/// events sent.
/// </summary>
public sealed record AnonymousAnalyticsAcceptedDto(int Accepted, int Duplicates, int InvalidCount);
public sealed record TokenPair(string AccessToken, string RefreshToken, DateTime AccessTokenExpiresAt, DateTime RefreshTokenExpiresAt);
public sealed record LicenseSummary(Guid SubscriptionId, string Status, DateTime ExpireTime, string? PlusProductSource, int? PlusDays, string? PlusAccountLabel, string? PlusAccountStatus, DateTime? PlusAccountActiveTime);

/// <summary>
/// Prices and balances use decimal, so base-10 amounts such as 9.90 stay exact and serialize as
/// JSON numbers. WorkflowCostPoint and PlusDays are whole ints.
/// </summary>
public sealed record PaymentProduct(string Id, KeyKind Kind, string Name, int WorkflowCostPoint, decimal Workflow33dBasePrice, int PlusDays, decimal PlusBasePrice, decimal RequiredClientBalance);

public sealed record CreatePaymentOrderRequest(PaymentOrderItemType ItemType, string ProductId, PaymentMethod PaymentMethod);

/// <summary>
/// Amount, RequiredBalance, BalanceShortfall and ActualPaidAmount all arrive as separate values.
/// None is computed from the others here, so any display logic must take them as given.
/// </summary>
public sealed record PaymentOrder(
    Guid Id,
    string OrderNo,
    PaymentOrderItemType ItemType,
    string ProductId,
    string ProductName,
    int Days,
    decimal BasePrice,
    decimal CumulativeFactor,
    decimal Amount,
    decimal RequiredBalance,
    decimal BalanceShortfall,
    decimal ActualPaidAmount,
    PaymentMethod PaymentMethod,
    PaymentOrderStatus Status,
    string? PaymentUrl,
    string? QrCodeUrl,
    DateTime ExpiresAt,
    DateTime? PaidAt,
    DateTime? ClosedAt,
    DateTime CreatedAt);

/// <summary>
/// Holds a subset of PaymentOrder's fields under the same names, so a list row and the full order
/// read the same keys.
/// </summary>
public sealed record PaymentOrderSummary(
    Guid Id,
    string OrderNo,
    PaymentOrderItemType ItemType,
    string ProductId,
    string ProductName,
    int Days,
    decimal Amount,
    PaymentMethod PaymentMethod,
    PaymentOrderStatus Status,
    DateTime ExpiresAt,
    DateTime? PaidAt,
    DateTime CreatedAt);

/// <summary>
/// Has the same shape as PagedResultDto but is a distinct type with its own context entry. Total is
/// a separate long and is not derived from Items.Count.
/// </summary>
public sealed record PaymentOrderListResult(IReadOnlyList<PaymentOrderSummary> Items, long Total);

/// <summary>
/// Balance, FrozenBalance and AvailableBalance are all received. Nothing here enforces that
/// available equals balance minus frozen.
/// </summary>
public sealed record ClientBalance(Guid WalletId, decimal Balance, decimal FrozenBalance, decimal AvailableBalance, string Currency);

/// <summary>
/// Fee and TransferFeePercent are delivered side by side; this record computes neither from Amount.
/// </summary>
public sealed record RechargeSuggestion(decimal Amount, decimal TransferFeePercent, decimal Fee, bool Selected);

public sealed record CreateBalanceRechargeRequest(decimal Amount, PaymentMethod PaymentMethod);

public sealed record BalanceRechargeOrder(Guid Id, string OrderNo, decimal Amount, PaymentMethod PaymentMethod, PaymentOrderStatus Status, DateTime ExpiresAt, DateTime? PaidAt, DateTime CreatedAt);

/// <summary>
/// Unlike CreatePaymentOrderRequest, this carries no PaymentMethod; only the item type and product
/// id are sent.
/// </summary>
public sealed record BalancePurchaseRequest(PaymentOrderItemType ItemType, string ProductId);

public sealed record BalanceTransaction(Guid Id, BalanceTransactionType Type, decimal Amount, decimal BalanceAfter, string Description, DateTime CreatedAt);

/// <summary>
/// Has a separate Total alongside Items, like PaymentOrderListResult, and is registered on its own.
/// </summary>
public sealed record BalanceTransactionListResult(IReadOnlyList<BalanceTransaction> Items, long Total);

/// <summary>
/// The nested lists and Attribution get serializer metadata through this record, and ReferralLink,
/// ReferralChannel and ReferralAttribution are also listed on the context for top-level use.
/// </summary>
public sealed record ReferralOverview(
    string ReferralCode,
    decimal CommissionRate,
    decimal Commission30dPayableTotal,
    decimal Commission30dAmount,
    decimal CommissionTotalAmount,
    decimal RewardedCommissionAmount,
    int ReferralCount,
    IReadOnlyList<ReferralLink> Links,
    IReadOnlyList<ReferralChannel> Channels,
    ReferralAttribution Attribution);

public sealed record ReferralLink(Guid Id, string? Name, string InviteCode, string RegisterUrl, int ReferralCount, bool IsDefault);

public sealed record ReferralAttribution(bool HasAttribution, string State, string Message, string DefaultChannelCode);
/// <summary>
/// QrCodeUrl is the only nullable field; every other string is non-nullable in the declaration.
/// </summary>
public sealed record ReferralChannel(
    Guid Id,
    string ChannelCode,
    string Name,
    string InviteCode,
    string RegisterUrl,
    string DownloadUrl,
    string EntryDocumentUrl,
    string EntryDocumentFormat,
    string DocumentHeader,
    string DocumentBody,
    string DocumentFooter,
    string PromotionCopy,
    string CustomCopy,
    string? QrCodeUrl,
    bool IsDefault,
    DateTime ConfiguredAt);

/// <summary>
/// Each closed form, such as PagedResultDto&lt;PointLedgerEntry&gt;, is a separate type to the
/// source generator. A new PagedResultDto&lt;X&gt; needs its own JsonSerializable entry before it
/// can be read as a top-level value.
/// </summary>
public sealed record PagedResultDto<T>(IReadOnlyList<T> Items, long Total);

/// <summary>
/// ExpiresAt is nullable while CreatedAt is not. Amount and BalanceAfter are ints, unlike the
/// decimal money fields elsewhere.
/// </summary>
public sealed record PointLedgerEntry(Guid Id, int Amount, int BalanceAfter, PointLedgerEntryType Type, string Source, string? Description, string? ReferenceKey, DateTime? ExpiresAt, DateTime CreatedAt);

public sealed record ReferralInvitation(Guid Id, string InviteeAccount, string? InviteCode, string? ChannelCode, ReferralSource Source, string Status, DateTime CreatedAt, DateTime? ActivatedAt);

/// <summary>
/// RedemptionKey defaults to null and is then omitted, so new RedeemPointsRequest(500) writes
/// {"points":500}.
/// </summary>
public sealed record RedeemPointsRequest(int Points, string? RedemptionKey = null);

/// <summary>
/// PointsAmount is an int while BalanceAmount is a long, so the two use different numeric ranges.
/// </summary>
public sealed record PointRedemption(Guid Id, int PointsAmount, long BalanceAmount, int PlusDays, DateTime CreatedAt);

public sealed record MarketingPointsOverview(int AvailableBalance, int FrozenBalance, DateTime ExpireTime, IReadOnlyList<PointLedgerEntry> Transactions);

public sealed record CommissionTier(int Level, decimal Rate, int UnlockReferrals);
/// <summary>
/// The decimal? fields are left out of written JSON when null and read as null when absent.
/// NextTier may be null, and WithdrawnAmount is a long while the other amounts are decimal.
/// </summary>
public sealed record CommissionOverview(bool CanWithdraw, decimal? WithdrawableBalance, long WithdrawnAmount, decimal PendingPayableAmount, decimal PayableCommissionAmount, decimal? CommissionBalanceAdjustmentAmount, decimal? PlusFreezeAmount, decimal? AdminPaymentConfirmationReserveAmount, decimal MarketingPointsBalanceAmount, int CurrentLevel, CommissionTier? NextTier, int NextTierReferralCount, decimal NextTierProgressPercent, decimal NextTierProgressRemainAmount, IReadOnlyList<CommissionTier> Tiers);
public sealed record CommissionLedgerEntry(Guid Id, string PromotionCode, string InviteeAccount, decimal CommissionAmount, int PointsAmount, PointLedgerEntryType PointType, string? Description, DateTime CreatedAt);
/// <summary>
/// Version is typed as DateTime, so it is read and written as an ISO 8601 timestamp, not a number.
/// </summary>
public sealed record CommissionRules(DateTime Version, decimal Commission30dRate, decimal? CommissionBalanceAdjustmentAmount, decimal? PlusFreezeAmount, decimal? AdminPaymentConfirmationReserveAmount, decimal WithdrawalMinimumAmount, DateTime CreatedAt, DateTime UpdatedAt, string? UpdatedByAdminId);

public sealed record CommissionTierRule(decimal ThresholdAmount, decimal Rate);

public sealed record SubmitRealNameRequest(string Name, RealNameIdType IdType, string IdNumber, bool IsMainPromoter);

public sealed record RealNameVerification(Guid Id, string Name, string MaskedIdNumber, RealNameIdType IdType, bool IsMainPromoter, string VerificationStatus, string? RejectReason, DateTime SubmittedAt, DateTime? VerifiedAt);

/// <summary>
/// VerificationCode defaults to null, so a request built without it sends no verificationCode key.
/// </summary>
public sealed record CreateWithdrawalRequest(decimal Amount, string ReceiverAccount, string VerificationChannel, string? VerificationCode = null);

/// <summary>
/// FeeAmount and ActualAmount are received alongside Amount; this record does not compute either
/// from it.
/// </summary>
public sealed record WithdrawalRequest(Guid Id, decimal Amount, decimal FeeAmount, decimal ActualAmount, WithdrawalStatus Status, string ReceiverAccount, string VerificationChannel, DateTime CreatedAt, DateTime? PaidAt);

/// <summary>
/// MonthlyTraffic is a decimal and is required. The optional descriptive fields are omitted from
/// the body when null.
/// </summary>
public sealed record PartnershipApplicationRequest(string ContactName, string ContactAccount, string CompanyName, string? Industry, decimal MonthlyTraffic, string? Channels, string? AssetUrl, string? Website, string? Remark, string? ShareCode);

public sealed record PartnershipApplication(Guid Id, string ContactName, string ContactAccount, string CompanyName, PartnershipApplicationStatus Status, string? AdminNote, DateTime SubmittedAt, DateTime? ReviewedAt);

public sealed record PromotionMaterial(Guid Id, string Category, string Title, string Description, string MediaUrl, string ThumbnailUrl, DateTime UpdatedAt);

/// <summary>
/// Items is a list of PromotionMessageItemDto whose metadata comes through this record. IsRead and
/// ReadAt are separate values, so nothing here ties one to the other.
/// </summary>
public sealed record PromotionMessage(
    Guid Id,
    PromotionMessageType Type,
    string? TriggerCode,
    string? Title,
    string Summary,
    string? Content,
    IReadOnlyList<PromotionMessageItemDto> Items,
    bool IsRead,
    DateTime? ReadAt,
    DateTime? SentAt,
    DateTime CreatedAt);

/// <summary>
/// MessageIds is nullable. When it is null the key is omitted and the body serializes as {}.
/// </summary>
public sealed record MarkPromotionMessageReadRequest(IReadOnlyList<Guid>? MessageIds);

public sealed record PromotionWeeklyReport(DateTime WeekStart, decimal Commission30dAmount, PromotionWeeklyCommissionDto Commission7d, PromotionWeeklyInviteeDto Invitees, PromotionWeeklyCommissionDto Commissions);

/// <summary>
/// NextThresholdAmount and NextTierRate are nullable and travel beside the separate IsHighestLevel
/// flag; none is derived from another here.
/// </summary>
public sealed record CommissionTierProgress(decimal CurrentProgressAmount, decimal ProgressAmountBase, decimal? NextThresholdAmount, decimal? NextTierRate, bool IsHighestLevel);

public sealed record DirectReferralCommissionProgress(decimal CurrentProgressAmount, decimal ProgressAmountBase);

/// <summary>
/// ExpiresAt is received with the session; this record does not track or renew it.
/// </summary>
public sealed record PlaybackSession(Guid Id, string StreamId, string Provider, string ManifestUrl, DateTime ExpiresAt);

/// <summary>
/// Carries the server's ok flag and a new ExpiresAt together; nothing here applies the time to a
/// PlaybackSession.
/// </summary>
public sealed record HeartbeatResponse(bool Ok, DateTime ExpiresAt);

/// <summary>
/// Holds at most one image URL, unlike ClientAnnouncement, which carries a list of sized images.
/// </summary>
public sealed record PublicAnnouncement(
    Guid Id,
    string Title,
    string Content,
    string? ImageUrl,
    string? LinkUrl,
    string? LinkProgramName,
    string? LinkParameters,
    DateTime? PublishedAt,
    DateTime CreatedAt);

/// <summary>
/// Images is a list of ClientAnnouncementImage, whose metadata is also registered directly on the
/// context.
/// </summary>
public sealed record ClientAnnouncement(
    Guid Id,
    string Title,
    string Content,
    IReadOnlyList<ClientAnnouncementImage> Images,
    string? LinkUrl,
    string? LinkProgramName,
    string? LinkParameters,
    DateTime? PublishedAt,
    DateTime CreatedAt);

public sealed record ClientAnnouncementImage(Guid Id, string Url, int Width, int Height);

/// <summary>
/// Reads a nested body such as {"error":{"code":"...","message":"..."}}; the outer "error" key
/// wraps an ApiError.
/// </summary>
public sealed record ApiErrorEnvelope(ApiError Error);
public sealed record ApiError(string Code, string Message);

// Source generation emits serializer metadata at compile time, so these types are handled without
// runtime reflection. The options apply camel-case names and skip null properties on write to
// every listed type. Types reached as properties of a listed record are generated too. Arrays and
// closed generics are distinct root types, hence paired entries such as ClientDevice and
// ClientDevice[]. The class must stay partial because the generator supplies its body.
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
