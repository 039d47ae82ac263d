/*
 * Immutable record of one recharge order: its identifiers, amount, status, payment and QR links,
 * expiry, and a nullable paid time.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record BalanceRechargeOrder(
    Guid OrderId,
    string TradeOrderId,
    decimal Amount,
    PaymentOrderStatus Status,
    string PaymentUrl,
    string QrCodeUrl,
    DateTime ExpiresAt,
    DateTime? PaidAt);
