/*
 * Immutable positional records carrying playback-session data: a creation request, a heartbeat
 * request that reuses the session token, the session and heartbeat replies with expiry times,
 * billing mode and status, and announcement content.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record CreatePlaybackSessionRequest(
    string InstallationId,
    string DeviceName,
    bool UseTimedLicense = false,
    string? PageUrl = null,
    string? PageTitle = null,
    string DeviceType = "Windows")
{
}

public sealed record PlaybackHeartbeatRequest(
    string SessionToken,
    string InstallationId)
{
}

/// <summary>
/// Unless set, billing mode is Calendar, timed remaining seconds is zero and status is Active;
/// LicenseExpiresAt may be null.
/// </summary>
public sealed record PlaybackSession(
    string SessionToken,
    DateTime SessionExpiresAt,
    DateTime? LicenseExpiresAt,
    PlaybackBillingMode BillingMode = PlaybackBillingMode.Calendar,
    long TimedRemainingSeconds = 0,
    PlaybackSessionStatus Status = PlaybackSessionStatus.Active)
{
}

/// <summary>
/// Same expiry, billing and status fields and defaults as PlaybackSession, without the token.
/// </summary>
public sealed record HeartbeatResponse(
    DateTime SessionExpiresAt,
    DateTime? LicenseExpiresAt,
    PlaybackBillingMode BillingMode = PlaybackBillingMode.Calendar,
    long TimedRemainingSeconds = 0,
    PlaybackSessionStatus Status = PlaybackSessionStatus.Active)
{
}

public sealed record PublicAnnouncement(
    bool IsPublished,
    string Html,
    ClientAnnouncement ClientContent,
    DateTime? PublishedAt)
{
}

public sealed record ClientAnnouncement(
    string Text,
    IReadOnlyList<ClientAnnouncementImage> Images)
{
}
