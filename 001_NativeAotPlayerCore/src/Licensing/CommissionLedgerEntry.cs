/*
 * Immutable record of one commission ledger row: its amount, the balance after it, status, order
 * link, rule version and optional dates.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record CommissionLedgerEntry(
    Guid Id,
    decimal Amount,
    decimal BalanceAfter,
    CommissionLedgerEntryStatus Status,
    string? ReferredUserName,
    string OrderReference,
    int RuleVersion,
    DateTime CreatedAt,
    DateTime? SettlementAt,
    DateTime? FrozenUntil,
    string? ReversalReason);
