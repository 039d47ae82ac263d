/*
 * Immutable request naming a product code, with timed hours optional (null by default).
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record CreatePaymentOrderRequest(
    string ProductCode,
    int? TimedHours = null);
