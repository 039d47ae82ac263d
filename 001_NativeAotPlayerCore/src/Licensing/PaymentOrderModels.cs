namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// ExpiresAt is required here, while summaries allow it null; PaidAt stays null until payment
/// completes.
/// </summary>
public sealed record PaymentOrder(
    Guid OrderId,
    string TradeOrderId,
    PaymentOrderStatus Status,
    decimal TotalFee,
    string Title,
    string PaymentUrl,
    string QrCodeUrl,
    DateTime ExpiresAt,
    DateTime? PaidAt);

/// <summary>
/// Duration fields are nullable and separate from IsPermanent and TimedHours, so callers must check
/// which applies per product.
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

/// <summary>
/// The unit of a plan's DurationValue. It travels as a number (0 minutes to 4 years), so members keep
/// their order.
/// </summary>
public enum PaymentDurationUnit
{
    Minutes,
    Hours,
    Days,
    Months,
    Years
}

/// <summary>
/// Page counts are carried as given, not computed from TotalCount.
/// </summary>
public sealed record PaymentOrderListResult(
    IReadOnlyList<PaymentOrderSummary> Items,
    int Page,
    int PageSize,
    int TotalCount,
    int TotalPages,
    bool HasNextPage);
