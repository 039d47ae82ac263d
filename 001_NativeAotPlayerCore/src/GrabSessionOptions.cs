/*
 * Holds the settings for one media-discovery session: startup and capture timeouts, headless mode,
 * browser choice, and an optional discover endpoint with its authorization string.
 */
namespace NativeAotPlayer.Core;

/// <summary>Controls for a naked media-discovery session.</summary>
public sealed record GrabSessionOptions(
    TimeSpan BrowserStartupTimeout,
    TimeSpan CaptureTimeout,
    bool Headless,
    string? BrowserPath = null,
    BrowserEngine BrowserEngine = BrowserEngine.Auto,
    string? KuaishouDiscoverEndpoint = null,
    string? KuaishouDiscoverAuthorization = null)
{
    /// <summary>
    /// Defaults to a 10-second browser startup, a 30-second capture, a visible browser, automatic
    /// engine choice, and no path, endpoint or authorization.
    /// </summary>
    public static GrabSessionOptions Default { get; } = new(
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        false,
        null,
        BrowserEngine.Auto,
        null,
        null);
}
