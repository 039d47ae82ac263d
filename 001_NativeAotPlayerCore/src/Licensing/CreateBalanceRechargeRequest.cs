/*
 * Wraps the single decimal amount asked for in a balance recharge.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record CreateBalanceRechargeRequest(decimal Amount);
