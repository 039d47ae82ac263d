/*
 * Immutable record pairing access and refresh tokens, each with its own expiry time.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record TokenPair(
    string AccessToken,
    string RefreshToken,
    DateTime AccessTokenExpiresAt,
    DateTime RefreshTokenExpiresAt);
