/*
 * Immutable product description with code, name, nullable prices, type, and optional duration,
 * permanence or timed-hours settings.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record PaymentProduct(
    string ProductCode,
    string Name,
    decimal? Amount,
    decimal? OriginalAmount,
    PaymentProductType Type,
    int? DurationValue = null,
    int? DurationUnit = null,
    bool IsPermanent = false,
    int? TimedHours = null);
