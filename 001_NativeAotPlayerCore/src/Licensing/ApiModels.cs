/*
 * Defines the JSON shapes exchanged with the account, licensing, payment, referral and playback
 * endpoints: request records that the client serializes and response records that it deserializes.
 * Each record is positional, and [property: JsonPropertyName] puts the camelCase key on the
 * generated property, which System.Text.Json also matches to the constructor parameter of the same
 * name. Trailing parameters with defaults let a response omit those keys; the parameter's default
 * is used instead. Nullable annotations here are not enforced during deserialization under default
 * options, so a non-nullable string can still arrive as null when the key is missing or null.
 * Records nest, such as a token pair holding a license summary, so the whole graph deserializes in
 * one call.
 */
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Email and Phone are both nullable while Password is not, so the type itself lets a registration
/// carry either contact, both or neither.
/// </summary>
public sealed record RegisterRequest(
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("inviteCode")] string? InviteCode);

/// <summary>
/// With default serializer options a null Email is written as "email": null rather than being left
/// out of the body.
/// </summary>
public sealed record SendRegistrationCodeRequest(
    [property: JsonPropertyName("email")] string? Email);

/// <summary>
/// Email is nullable but Code and Password are required, and the referral keys are optional, so a
/// confirmation can be sent without any attribution data.
/// </summary>
public sealed record ConfirmRegistrationRequest(
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("inviteCode")] string? InviteCode,
    [property: JsonPropertyName("referralCode")] string? ReferralCode,
    [property: JsonPropertyName("registrationSource")] string? RegistrationSource);

/// <summary>
/// Unlike ConfirmRegistrationRequest, InviteCode is non-nullable here, so binding always sends an
/// invite code, while the referral code and source may be null.
/// </summary>
public sealed record BindReferralRequest(
    [property: JsonPropertyName("inviteCode")] string InviteCode,
    [property: JsonPropertyName("referralCode")] string? ReferralCode,
    [property: JsonPropertyName("registrationSource")] string? RegistrationSource);

/// <summary>
/// Code is nullable, so the response may or may not echo the sent code; ExpiresAt is non-nullable
/// and falls back to default(DateTime) if the key is absent.
/// </summary>
public sealed record RegistrationCodeSent(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("expiresAt")] DateTime ExpiresAt);

/// <summary>
/// Email is non-nullable here, unlike in the registration code request.
/// </summary>
public sealed record SendPasswordResetCodeRequest(
    [property: JsonPropertyName("email")] string Email);

/// <summary>
/// The password field is named newPassword on the wire, not password as in the registration
/// requests.
/// </summary>
public sealed record ConfirmPasswordResetRequest(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("newPassword")] string NewPassword);

/// <summary>
/// Shares the email, code and expiry shape of RegistrationCodeSent but has no purpose field.
/// </summary>
public sealed record PasswordResetCodeSent(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("expiresAt")] DateTime ExpiresAt);

/// <summary>
/// Account is one free-form string, so the same request carries whichever identifier the user
/// typed.
/// </summary>
public sealed record LoginRequest(
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("password")] string Password);

/// <summary>
/// Sends only the refresh token; the response type is not fixed by this record.
/// </summary>
public sealed record RefreshRequest(
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

public sealed record RedeemCardRequest(
    [property: JsonPropertyName("code")] string Code);

/// <summary>
/// EnabledSteps is a set, so duplicate step names cannot be sent, and it serializes as a JSON array
/// whose order follows the set's enumeration. OperationInstanceId uses the same key as in
/// PlaybackFailureReport, so one value can tie a session to a later failure report.
/// </summary>
public sealed record CreatePlaybackSessionRequest(
    [property: JsonPropertyName("enabledSteps")] IReadOnlySet<string> EnabledSteps,
    [property: JsonPropertyName("isVip")] bool IsVip,
    [property: JsonPropertyName("clientStreamId")] string? ClientStreamId = null,
    [property: JsonPropertyName("operationInstanceId")] string? OperationInstanceId = null);

/// <summary>
/// ElapsedSeconds and RemainingOperations are plain ints, so a heartbeat carries whole seconds and
/// a count in the int range.
/// </summary>
public sealed record PlaybackHeartbeatRequest(
    [property: JsonPropertyName("currentStep")] string CurrentStep,
    [property: JsonPropertyName("elapsedSeconds")] int ElapsedSeconds,
    [property: JsonPropertyName("remainingOperations")] int RemainingOperations);

/// <summary>
/// Carries the same balance fields as LicenseSummary but without defaults, so a missing key becomes
/// 0 or null by the serializer's default handling rather than through a parameter default. It also
/// adds the latest app version fields.
/// </summary>
public sealed record ClientMe(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("isVip")] bool IsVip,
    [property: JsonPropertyName("vipExpiresAt")] DateTime? VipExpiresAt,
    [property: JsonPropertyName("remainingOperations")] int RemainingOperations,
    [property: JsonPropertyName("vipEne")] int VipEne,
    [property: JsonPropertyName("pointsBalance")] int PointsBalance,
    [property: JsonPropertyName("vipOperationsBalance")] int VipOperationsBalance,
    [property: JsonPropertyName("nonVipOperationsBalance")] int NonVipOperationsBalance,
    [property: JsonPropertyName("latestAppVersion")] string LatestAppVersion,
    [property: JsonPropertyName("latestAppDownloadUrl")] string LatestAppDownloadUrl,
    [property: JsonPropertyName("latestAppReleaseNotes")] string LatestAppReleaseNotes);

/// <summary>
/// DeviceFingerprintHash and LoginIpMasked arrive already hashed and masked; the record only holds
/// the strings and does no hashing or masking itself.
/// </summary>
public sealed record ClientDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("deviceFingerprintHash")] string DeviceFingerprintHash,
    [property: JsonPropertyName("deviceDisplayName")] string? DeviceDisplayName,
    [property: JsonPropertyName("appVersion")] string? AppVersion,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("firstSeenAt")] DateTime? FirstSeenAt,
    [property: JsonPropertyName("lastSeenAt")] DateTime? LastSeenAt,
    [property: JsonPropertyName("loginIpMasked")] string? LoginIpMasked);

/// <summary>
/// The server-side saved address, with id and timestamps that CommonAddressRequest does not send.
/// </summary>
public sealed record ServerCommonAddress(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("isDefault")] bool IsDefault,
    [property: JsonPropertyName("sortOrder")] int SortOrder,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt,
    [property: JsonPropertyName("updatedAt")] DateTime UpdatedAt);

/// <summary>
/// Carries only the editable fields of ServerCommonAddress; the id, createdAt and updatedAt keys
/// are absent from the body.
/// </summary>
public sealed record CommonAddressRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("isDefault")] bool IsDefault,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Both passwords are required strings sent in the same body.
/// </summary>
public sealed record ChangePasswordRequest(
    [property: JsonPropertyName("currentPassword")] string CurrentPassword,
    [property: JsonPropertyName("newPassword")] string NewPassword);

/// <summary>
/// Step and Reason are required; the player name, ADB serial and operation instance id default to
/// null, so callers can report a failure before any device is known.
/// </summary>
public sealed record PlaybackFailureReport(
    [property: JsonPropertyName("step")] string Step,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("playerName")] string? PlayerName = null,
    [property: JsonPropertyName("adbSerial")] string? AdbSerial = null,
    [property: JsonPropertyName("operationInstanceId")] string? OperationInstanceId = null);

/// <summary>
/// Device and app metadata sit once on the batch, and every event in Events shares them.
/// </summary>
public sealed record AnonymousAnalyticsBatchRequest(
    [property: JsonPropertyName("deviceId")] string? DeviceId,
    [property: JsonPropertyName("appPlatform")] string? AppPlatform,
    [property: JsonPropertyName("appVersion")] string? AppVersion,
    [property: JsonPropertyName("appChannel")] string? AppChannel,
    [property: JsonPropertyName("events")] AnonymousAnalyticsEventRequest[] Events);

/// <summary>
/// Payload is typed object, so System.Text.Json serializes it by its runtime type; any shape can be
/// sent, but it comes back as a JsonElement if this record is ever deserialized.
/// </summary>
public sealed record AnonymousAnalyticsEventRequest(
    [property: JsonPropertyName("eventName")] string EventName,
    [property: JsonPropertyName("payload")] object? Payload = null,
    [property: JsonPropertyName("occurredAt")] DateTime? OccurredAt = null);

/// <summary>
/// Accepted is the server's count for the batch, which need not equal the number of events sent.
/// </summary>
public sealed record AnonymousAnalyticsAcceptedDto(
    [property: JsonPropertyName("accepted")] int Accepted);

/// <summary>
/// Bundles the tokens with a LicenseSummary, so login or refresh can update the user view without a
/// separate profile request.
/// </summary>
public sealed record TokenPair(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresAt")] DateTime ExpiresAt,
    [property: JsonPropertyName("user")] LicenseSummary User);

/// <summary>
/// The four trailing balances default to 0, so a response that omits them still deserializes, and
/// they read as zero rather than failing.
/// </summary>
public sealed record LicenseSummary(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("isVip")] bool IsVip,
    [property: JsonPropertyName("vipExpiresAt")] DateTime? VipExpiresAt,
    [property: JsonPropertyName("remainingOperations")] int RemainingOperations,
    [property: JsonPropertyName("vipOperationsBalance")] int VipOperationsBalance = 0,
    [property: JsonPropertyName("nonVipOperationsBalance")] int NonVipOperationsBalance = 0,
    [property: JsonPropertyName("vipEne")] int VipEne = 0,
    [property: JsonPropertyName("pointsBalance")] int PointsBalance = 0);

/// <summary>
/// Prices are integer cents; for example, priceCents 1990 is 19.90 in the given currency, which
/// avoids floating-point rounding.
/// </summary>
public sealed record PaymentProduct(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("grantKind")] string GrantKind,
    [property: JsonPropertyName("grantDays")] int GrantDays,
    [property: JsonPropertyName("priceCents")] int PriceCents,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("isLimitedTime")] bool IsLimitedTime,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>
/// Only the product code is sent; the amount shown in PaymentOrder is not chosen by this request.
/// </summary>
public sealed record CreatePaymentOrderRequest(
    [property: JsonPropertyName("productCode")] string ProductCode);

/// <summary>
/// ExpiresAt defaults to null, so an order without a payment deadline still deserializes.
/// </summary>
public sealed record PaymentOrder(
    [property: JsonPropertyName("orderNo")] string OrderNo,
    [property: JsonPropertyName("productCode")] string ProductCode,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("paymentMethod")] string PaymentMethod,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt,
    [property: JsonPropertyName("expiresAt")] DateTime? ExpiresAt = null);

/// <summary>
/// Unlike PaymentOrder, this list item carries grant kind and days and a nullable paidAt, but no
/// product code.
/// </summary>
public sealed record PaymentOrderSummary(
    [property: JsonPropertyName("orderNo")] string OrderNo,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("grantKind")] string GrantKind,
    [property: JsonPropertyName("grantDays")] int GrantDays,
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("paymentMethod")] string PaymentMethod,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt,
    [property: JsonPropertyName("paidAt")] DateTime? PaidAt,
    [property: JsonPropertyName("expiresAt")] DateTime? ExpiresAt);

/// <summary>
/// This paging shape uses currentPage and totalItems, which differs from the keys in
/// PagedResultDto, so the two types cannot be swapped without changing the wire contract.
/// </summary>
public sealed record PaymentOrderListResult(
    [property: JsonPropertyName("items")] PaymentOrderSummary[] Items,
    [property: JsonPropertyName("currentPage")] int CurrentPage,
    [property: JsonPropertyName("totalItems")] int TotalItems,
    [property: JsonPropertyName("totalPages")] int TotalPages);

/// <summary>
/// Points and their cent value come as separate fields; for example, pointsBalance 500 and
/// pointsValueCents 250 are whatever the server computed, with no conversion done here.
/// </summary>
public sealed record ClientBalance(
    [property: JsonPropertyName("pointsBalance")] int PointsBalance,
    [property: JsonPropertyName("pointsValueCents")] int PointsValueCents,
    [property: JsonPropertyName("availableCommissionCents")] int AvailableCommissionCents,
    [property: JsonPropertyName("pendingCommissionCents")] int PendingCommissionCents,
    [property: JsonPropertyName("minWithdrawalCents")] int MinWithdrawalCents,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("vipOperationsBalance")] int VipOperationsBalance = 0,
    [property: JsonPropertyName("nonVipOperationsBalance")] int NonVipOperationsBalance = 0);

/// <summary>
/// OperationsCount defaults to 1 when the key is missing, so every suggestion grants at least one
/// operation as parsed unless the server sends another value.
/// </summary>
public sealed record RechargeSuggestion(
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("operationsCount")] int OperationsCount = 1);

/// <summary>
/// ProductCode defaults to null, so a recharge can be for a bare amount in cents without naming a
/// product.
/// </summary>
public sealed record CreateBalanceRechargeRequest(
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("productCode")] string? ProductCode = null);

/// <summary>
/// The product fields are nullable to match recharges made without a product code, while GrantDays
/// and OperationsGranted are non-nullable ints that read as 0 when absent.
/// </summary>
public sealed record BalanceRechargeOrder(
    [property: JsonPropertyName("rechargeNo")] string RechargeNo,
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("productCode")] string? ProductCode,
    [property: JsonPropertyName("productName")] string? ProductName,
    [property: JsonPropertyName("grantKind")] string? GrantKind,
    [property: JsonPropertyName("grantDays")] int GrantDays,
    [property: JsonPropertyName("operationsGranted")] int OperationsGranted,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("paymentMethod")] string PaymentMethod,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt,
    [property: JsonPropertyName("paidAt")] DateTime? PaidAt = null,
    [property: JsonPropertyName("expiresAt")] DateTime? ExpiresAt = null);

/// <summary>
/// Purpose is a required free-form string; the cents amount and optional product code mirror
/// CreateBalanceRechargeRequest.
/// </summary>
public sealed record BalancePurchaseRequest(
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("productCode")] string? ProductCode = null);

/// <summary>
/// AmountCents is a signed int, so one record type can hold both credits and debits.
/// </summary>
public sealed record BalanceTransaction(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("sourceType")] string? SourceType,
    [property: JsonPropertyName("sourceId")] string? SourceId,
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

/// <summary>
/// Uses the same paging keys as PaymentOrderListResult, not those of PagedResultDto.
/// </summary>
public sealed record BalanceTransactionListResult(
    [property: JsonPropertyName("items")] BalanceTransaction[] Items,
    [property: JsonPropertyName("currentPage")] int CurrentPage,
    [property: JsonPropertyName("totalItems")] int TotalItems,
    [property: JsonPropertyName("totalPages")] int TotalPages);

/// <summary>
/// ReferralLinks and ReferralChannels are non-nullable arrays, but a missing key still yields null
/// under default options, so callers should guard before enumerating them.
/// </summary>
public sealed record ReferralOverview(
    [property: JsonPropertyName("inviteCode")] string? InviteCode,
    [property: JsonPropertyName("pointsBalance")] int PointsBalance,
    [property: JsonPropertyName("availableCommissionCents")] int AvailableCommissionCents,
    [property: JsonPropertyName("pendingCommissionCents")] int PendingCommissionCents,
    [property: JsonPropertyName("minWithdrawalCents")] int MinWithdrawalCents,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("referralLinks")] ReferralLink[] ReferralLinks,
    [property: JsonPropertyName("referralChannels")] ReferralChannel[] ReferralChannels,
    [property: JsonPropertyName("currentAttribution")] ReferralAttribution? CurrentAttribution);

/// <summary>
/// IsPrimary is a per-link flag, and nothing in the type stops several links from being marked
/// primary.
/// </summary>
public sealed record ReferralLink(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("channelCode")] string? ChannelCode,
    [property: JsonPropertyName("isPrimary")] bool IsPrimary);

/// <summary>
/// ClickCount and RegistrationCount are server totals that the client only reads.
/// </summary>
public sealed record ReferralChannel(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("isPrimary")] bool IsPrimary,
    [property: JsonPropertyName("clickCount")] int ClickCount,
    [property: JsonPropertyName("registrationCount")] int RegistrationCount,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

/// <summary>
/// Every code field is nullable, but BoundAt is not, so an attribution always has a timestamp once
/// it is present.
/// </summary>
public sealed record ReferralAttribution(
    [property: JsonPropertyName("referralCode")] string? ReferralCode,
    [property: JsonPropertyName("inviteCode")] string? InviteCode,
    [property: JsonPropertyName("registrationSource")] string? RegistrationSource,
    [property: JsonPropertyName("boundAt")] DateTime BoundAt);

/// <summary>
/// Points and ValueCents are signed ints, so one entry type can record both grants and spends.
/// </summary>
public sealed record PointLedgerEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("points")] int Points,
    [property: JsonPropertyName("valueCents")] int ValueCents,
    [property: JsonPropertyName("sourceType")] string? SourceType,
    [property: JsonPropertyName("sourceId")] string? SourceId,
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

/// <summary>
/// InviteeDisplay is a display string from the server; the record holds no raw contact of the
/// invitee.
/// </summary>
public sealed record ReferralInvitation(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("inviteeDisplay")] string InviteeDisplay,
    [property: JsonPropertyName("registrationSource")] string? RegistrationSource,
    [property: JsonPropertyName("registeredAt")] DateTime RegisteredAt,
    [property: JsonPropertyName("pointsGranted")] int PointsGranted);

/// <summary>
/// Sends a bare point count; any minimum or multiple the server requires is not checked here.
/// </summary>
public sealed record RedeemPointsRequest(
    [property: JsonPropertyName("points")] int Points);

/// <summary>
/// MembershipExpiresAt is nullable, so a redemption may be reported without a resulting membership
/// end date.
/// </summary>
public sealed record PointRedemption(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("pointsSpent")] int PointsSpent,
    [property: JsonPropertyName("grantDays")] int GrantDays,
    [property: JsonPropertyName("membershipExpiresAt")] DateTime? MembershipExpiresAt,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

/// <summary>
/// Embeds two PagedResultDto pages, so invitations and ledger entries each carry their own page
/// number and totals.
/// </summary>
public sealed record MarketingPointsOverview(
    [property: JsonPropertyName("pointsBalance")] int PointsBalance,
    [property: JsonPropertyName("inviteCode")] string? InviteCode,
    [property: JsonPropertyName("referralLinks")] ReferralLink[] ReferralLinks,
    [property: JsonPropertyName("invitations")] PagedResultDto<ReferralInvitation> Invitations,
    [property: JsonPropertyName("ledger")] PagedResultDto<PointLedgerEntry> Ledger,
    [property: JsonPropertyName("lastRedemption")] PointRedemption? LastRedemption);

/// <summary>
/// Generic page wrapper whose keys are totalCount, page and pageSize; for example, totalCount 45
/// with pageSize 20 gives totalPages 3 if the server rounds up, and the client takes totalPages as
/// sent.
/// </summary>
public sealed record PagedResultDto<T>(
    [property: JsonPropertyName("items")] T[] Items,
    [property: JsonPropertyName("totalCount")] int TotalCount,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("pageSize")] int PageSize,
    [property: JsonPropertyName("totalPages")] int TotalPages);

/// <summary>
/// MaxQualifiedOrders is nullable, so a tier can come with no upper bound. Rate is a decimal so the
/// value is kept exactly as parsed.
/// </summary>
public sealed record CommissionTier(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("minQualifiedOrders")] int MinQualifiedOrders,
    [property: JsonPropertyName("maxQualifiedOrders")] int? MaxQualifiedOrders,
    [property: JsonPropertyName("rate")] decimal Rate);

/// <summary>
/// QualifiedOrderType defaults to Vip1Month and TierProgress to null when absent. How these enum
/// and nested types map to JSON depends on the serializer options or converters configured
/// elsewhere.
/// </summary>
public sealed record CommissionOverview(
    [property: JsonPropertyName("availableCents")] int AvailableCents,
    [property: JsonPropertyName("pendingCents")] int PendingCents,
    [property: JsonPropertyName("qualifiedOrderCount")] int QualifiedOrderCount,
    [property: JsonPropertyName("currentTier")] CommissionTier? CurrentTier,
    [property: JsonPropertyName("nextTier")] CommissionTier? NextTier,
    [property: JsonPropertyName("ordersToNextTier")] int OrdersToNextTier,
    [property: JsonPropertyName("withdrawable")] bool Withdrawable,
    [property: JsonPropertyName("withdrawalThresholdCents")] int WithdrawalThresholdCents,
    [property: JsonPropertyName("lastWithdrawalRequest")] WithdrawalRequest? LastWithdrawalRequest,
    [property: JsonPropertyName("qualifiedOrderType")] QualifiedOrderType QualifiedOrderType = QualifiedOrderType.Vip1Month,
    [property: JsonPropertyName("tierProgress")] CommissionTierProgress? TierProgress = null);

/// <summary>
/// Same field layout as BalanceTransaction but a distinct type, so commission and balance ledgers
/// cannot be mixed up by the compiler.
/// </summary>
public sealed record CommissionLedgerEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("amountCents")] int AmountCents,
    [property: JsonPropertyName("sourceType")] string? SourceType,
    [property: JsonPropertyName("sourceId")] string? SourceId,
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt);

/// <summary>
/// QualifiedOrderTypeMask is passed through as a raw int. MembershipCommissionBasisPoints maps a
/// key to an int; read as basis points, 250 would mean 2.5 percent. The two commission rates are
/// decimals, not basis points.
/// </summary>
public sealed record CommissionRules(
    [property: JsonPropertyName("tiers")] CommissionTierRule[] Tiers,
    [property: JsonPropertyName("externalRechargeDirectCommissionRate")] decimal ExternalRechargeDirectCommissionRate,
    [property: JsonPropertyName("internalPurchaseDirectCommissionEnabled")] bool InternalPurchaseDirectCommissionEnabled,
    [property: JsonPropertyName("externalRechargeIrrigationCommissionRate")] decimal ExternalRechargeIrrigationCommissionRate,
    [property: JsonPropertyName("qualifiedOrderTypeMask")] int QualifiedOrderTypeMask,
    [property: JsonPropertyName("membershipCommissionBasisPoints")] IReadOnlyDictionary<string, int> MembershipCommissionBasisPoints,
    [property: JsonPropertyName("directReferralCommission")] DirectReferralCommissionProgress DirectReferralCommission,
    [property: JsonPropertyName("networkQualifiedOrderTarget")] int NetworkQualifiedOrderTarget,
    [property: JsonPropertyName("recruitStageCommissionCents")] int RecruitStageCommissionCents,
    [property: JsonPropertyName("minWithdrawalCents")] int MinWithdrawalCents,
    [property: JsonPropertyName("revocationWindowDays")] int RevocationWindowDays,
    [property: JsonPropertyName("weeklyReport")] PromotionWeeklyReport WeeklyReport);

/// <summary>
/// Has the same fields and JSON keys as CommissionTier but is a separate type used inside
/// CommissionRules.
/// </summary>
public sealed record CommissionTierRule(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("minQualifiedOrders")] int MinQualifiedOrders,
    [property: JsonPropertyName("maxQualifiedOrders")] int? MaxQualifiedOrders,
    [property: JsonPropertyName("rate")] decimal Rate);

/// <summary>
/// Only RealName is required. IsMainlandResident defaults to true and every identity and payout
/// field defaults to null, so the caller fills in just the fields that apply and the rest are sent
/// as JSON null under default options.
/// </summary>
public sealed record SubmitRealNameRequest(
    [property: JsonPropertyName("realName")] string RealName,
    [property: JsonPropertyName("isMainlandResident")] bool IsMainlandResident = true,
    [property: JsonPropertyName("idCardNumber")] string? IdCardNumber = null,
    [property: JsonPropertyName("alipayAccount")] string? AlipayAccount = null,
    [property: JsonPropertyName("bankAccountName")] string? BankAccountName = null,
    [property: JsonPropertyName("bankName")] string? BankName = null,
    [property: JsonPropertyName("bankAccountNo")] string? BankAccountNo = null);

/// <summary>
/// The response holds only a flag and a timestamp, with none of the submitted identity data.
/// </summary>
public sealed record RealNameVerification(
    [property: JsonPropertyName("verified")] bool Verified,
    [property: JsonPropertyName("updatedAt")] DateTime UpdatedAt);

/// <summary>
/// AmountCents is nullable and may be sent as null, while Channel must always be supplied.
/// </summary>
public sealed record CreateWithdrawalRequest(
    [property: JsonPropertyName("amountCents")] int? AmountCents,
    [property: JsonPropertyName("channel")] string Channel);

/// <summary>
/// Id and UserId are Guid, unlike the string ids elsewhere, so a value that is not a valid GUID
/// string makes deserialization throw a JsonException. Amount is a decimal with no unit in its
/// name, unlike the integer cents fields.
/// </summary>
public sealed record WithdrawalRequest(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("userId")] Guid UserId,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("payoutChannel")] string PayoutChannel,
    [property: JsonPropertyName("payoutAccountMasked")] string PayoutAccountMasked,
    [property: JsonPropertyName("status")] WithdrawalRequestStatus Status,
    [property: JsonPropertyName("createdAt")] DateTime CreatedAt,
    [property: JsonPropertyName("reviewedAt")] DateTime? ReviewedAt,
    [property: JsonPropertyName("paidAt")] DateTime? PaidAt,
    [property: JsonPropertyName("reviewNote")] string? ReviewNote,
    [property: JsonPropertyName("paymentReference")] string? PaymentReference,
    [property: JsonPropertyName("riskReason")] string? RiskReason,
    [property: JsonPropertyName("appealUrl")] string? AppealUrl,
    [property: JsonPropertyName("requiresRealName")] bool RequiresRealName);
