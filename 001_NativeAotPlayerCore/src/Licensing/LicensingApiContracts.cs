/*
 * Immutable records for licensing API data: announcement images, and an error envelope with an
 * optional retry time.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record ClientAnnouncementImage(
    string Url,
    string Alt,
    int? Width,
    int? Height);

public sealed record ApiErrorEnvelope(ApiError Error);

/// <summary>
/// RetryAfter defaults to null, so it can be left out when constructing.
/// </summary>
public sealed record ApiError(
    string Code,
    string Message,
    DateTime? RetryAfter = null);
