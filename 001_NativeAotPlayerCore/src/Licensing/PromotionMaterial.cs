/*
 * Immutable record for one versioned promotion item, with optional content, image link, channel
 * and campaign, plus a publish flag and an optional availability window.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record PromotionMaterial(
    Guid Id,
    string Category,
    string Title,
    PromotionMaterialType Type,
    string? Content,
    string? ImageUrl,
    string? Channel,
    string? Campaign,
    int Version,
    bool IsPublished,
    DateTime? AvailableFrom,
    DateTime? AvailableUntil);
