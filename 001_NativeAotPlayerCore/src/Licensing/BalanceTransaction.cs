/*
 * Immutable record of one balance change: its type, amount, resulting balance, optional reference,
 * description and creation time.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record BalanceTransaction(
    Guid TransactionId,
    BalanceTransactionType Type,
    decimal Amount,
    decimal BalanceAfter,
    string? ReferenceId,
    string Description,
    DateTime CreatedAt);
