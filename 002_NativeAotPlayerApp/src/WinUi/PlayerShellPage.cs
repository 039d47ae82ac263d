/*
 * Declares plain enums for shell page identifiers and authorization status tiers.
 */
namespace NativeAotPlayer.App.WinUi;

public enum PlayerShellPage
{
    Discovery,
    Membership,
    Orders,
    Balance,
    Promotion,
    Settings,
    Account,
    Help
}

public enum AuthorizationStatusTier
{
    None,
    Timed,
    Activity,
    Calendar,
    Lifetime
}
