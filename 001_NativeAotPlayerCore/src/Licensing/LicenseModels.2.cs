/*
 * Two immutable positional records carry payment products and order summaries as plain data, with
 * value-based equality and no behaviour of their own.
 */
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Price, UnitPrice and the duration fields are nullable, so a product can leave any of them unset.
/// </summary>
public sealed record PaymentProduct(
    string Code,
    string Title,
    decimal? Price,
    decimal? UnitPrice,
    PaymentProductType ProductType,
    int? DurationValue,
    int? DurationUnit,
    bool IsPermanent,
    int? TimedHours);

/// <summary>
/// Unlike a product's price, TotalFee is always present, while ExpiresAt and PaidAt may be null.
/// </summary>
public sealed record PaymentOrderSummary(
    Guid OrderId,
    string TradeOrderId,
    string ProductCode,
    string Title,
    decimal TotalFee,
    PaymentProductType ProductType,
    int? DurationValue,
    int? DurationUnit,
    bool IsPermanent,
    int? TimedHours,
    PaymentOrderStatus Status,
    DateTime CreatedAt,
    DateTime? ExpiresAt,
    DateTime? PaidAt);
