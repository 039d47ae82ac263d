/*
 * Carries a product code and an optional hour count that defaults to null.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record BalancePurchaseRequest(
    string ProductCode,
    int? TimedHours = null);
