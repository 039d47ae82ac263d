/*
 * Immutable license snapshot of validity, expiry, status and device counts; omitted timed and
 * activity fields default to zero, false or null.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record LicenseSummary(
    bool IsValid,
    DateTime? ExpiresAt,
    string Status,
    int MaxDevices,
    int BoundDevices,
    long TimedRemainingSeconds = 0L,
    bool IsPermanent = false,
    DateTime? ActivityExpiresAt = null,
    long ActivityTotalSeconds = 0L);
