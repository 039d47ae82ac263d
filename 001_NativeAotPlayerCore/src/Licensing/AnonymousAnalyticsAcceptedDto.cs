/*
 * Immutable record whose single integer field reports anonymous analytics acceptance.
 */
namespace NativeAotPlayer.Core.Licensing;

public sealed record AnonymousAnalyticsAcceptedDto(int Accepted);
