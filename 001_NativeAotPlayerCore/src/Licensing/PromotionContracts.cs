using System;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Immutable request with value equality, since records compare by their values.
/// ExpectedMonthlyReferrals may be null, and IdempotencyKey defaults to null when omitted.
/// </summary>
public sealed record PartnershipApplicationRequest(
    string ResourceType,
    string ResourceScale,
    string PromotionExperience,
    int? ExpectedMonthlyReferrals,
    string ContactName,
    string ContactInformation,
    string? IdempotencyKey = null);

/// <summary>
/// Holds ContactInformationMasked in place of the request's ContactInformation. ReviewedAt and
/// ReviewNote are nullable.
/// </summary>
public sealed record PartnershipApplication(
    Guid Id,
    PartnershipApplicationStatus Status,
    string ResourceType,
    string ResourceScale,
    string PromotionExperience,
    int? ExpectedMonthlyReferrals,
    string ContactName,
    string ContactInformationMasked,
    DateTime SubmittedAt,
    DateTime? ReviewedAt,
    string? ReviewNote,
    string ContactChannel);

/// <summary>
/// IsRead and the nullable ReadAt are independent positional values, and the record itself does not
/// tie one to the other.
/// </summary>
public sealed record PromotionMessage(
    Guid Id,
    PromotionMessageType MessageType,
    string Title,
    string Body,
    string ReferenceKey,
    bool IsRead,
    DateTime CreatedAt,
    DateTime? ReadAt);

/// <summary>
/// Its only member is an optional IdempotencyKey, which defaults to null.
/// </summary>
public sealed record MarkPromotionMessageReadRequest(string? IdempotencyKey = null);
