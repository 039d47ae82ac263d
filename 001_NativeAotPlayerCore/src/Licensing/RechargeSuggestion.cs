/*
 * Bundles a product's amount with a balance, the shortfall, a balance-purchase flag, a recharge
 * cap and suggested recharge amounts.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record RechargeSuggestion(
    string ProductCode,
    decimal ProductAmount,
    decimal Balance,
    decimal Shortfall,
    bool CanPurchaseWithBalance,
    decimal MaxRechargeAmount,
    decimal[] SuggestedAmounts);
