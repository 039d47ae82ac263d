/*
 * Carries a decimal balance together with an optional time it was last updated.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record ClientBalance(
    decimal Balance,
    DateTime? UpdatedAt);
