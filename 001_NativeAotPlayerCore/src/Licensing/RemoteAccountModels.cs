/*
 * Immutable positional records for account status, devices, saved addresses and password changes,
 * all with value-based equality.
 */
namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// CanClaimFreeTrial is false unless a caller supplies it.
/// </summary>
public sealed record ClientMe(
    string UserName,
    string Email,
    bool IsActive,
    bool HasClaimedFreeTrial,
    bool CanClaimFreeTrial = false);

public sealed record ClientDevice(
    Guid Id,
    string DeviceName,
    string DeviceType,
    DateTime CreatedAt,
    DateTime LastSeenAt,
    string? LastPlaybackTitle,
    DateTime? LastPlaybackAt,
    bool IsBound);

public sealed record ServerCommonAddress(
    Guid Id,
    string Name,
    string Url,
    string? Platform,
    string? Remark,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>
/// Id may be null, and Platform and Remark default to null when omitted.
/// </summary>
public sealed record CommonAddressRequest(
    Guid? Id,
    string Name,
    string Url,
    string? Platform = null,
    string? Remark = null);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
