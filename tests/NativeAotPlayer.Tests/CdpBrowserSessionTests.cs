/*
 * Runs CdpBrowserSession against a real Chromium and a local page server. One room page yields the
 * FLV address, the page title and the browser version, while a browser that cannot start and a
 * page with no stream each fail with their own PlaybackErrorCode.
 */
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Browser;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.Logging;

namespace NativeAotPlayer.Tests;

/// <summary>
/// Debian's chromium drives these (.ci/run installs it). The session's extra browser arguments run
/// it as root, send the room host to the local page server and accept its certificate.
/// </summary>
public class CdpBrowserSessionTests
{
    private const string Chromium = "/usr/bin/chromium";

    [Fact]
    public async Task Browser_session_captures_the_flv_address_from_the_served_room_page()
    {
        using LocalRoomServer server = new(HttpFlvDiscoverySessionTests.RoomPage);
        await using CdpBrowserSession session = Create(server);

        GrabResult result = await session.GrabFlvUrlAsync(HttpFlvDiscoverySessionTests.RoomUrl, Options(Chromium, 20), CancellationToken.None, capturePageTitle: true);

        Assert.True(result.Success, result.Message);
        Assert.Equal(HttpFlvDiscoverySessionTests.FlvUrl, result.FlvUrl);
        Assert.Equal(("主播的直播间", "external-cdp"), (result.PageTitle, result.Diagnostics?.Source));
        Assert.StartsWith("Chrome/", session.LastBrowserVersion);
    }

    [Theory]
    [InlineData("/bin/true", "<html>主播的直播间</html>", PlaybackErrorCode.BrowserStartupFailed)]
    [InlineData(Chromium, "<html>主播暂未开播</html>", PlaybackErrorCode.BrowserStreamNotFound)]
    public async Task Browser_that_cannot_start_or_page_without_a_stream_fails_with_its_code(string browserPath, string page, PlaybackErrorCode expected)
    {
        using LocalRoomServer server = new(page);
        await using CdpBrowserSession session = Create(server);

        GrabResult result = await session.GrabFlvUrlAsync(HttpFlvDiscoverySessionTests.RoomUrl, Options(browserPath, 3), CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(expected, result.ErrorCode);
    }

    private static CdpBrowserSession Create(LocalRoomServer server) =>
        new(new BrowserLocator(), new DouyinFlvExtractor(), new AppLogger(null),
            ["--no-sandbox", "--ignore-certificate-errors", $"--host-resolver-rules=MAP live.douyin.com 127.0.0.1:{server.Port}"]);

    /// <summary>
    /// The second TimeSpan is the capture window: 20 seconds where a stream should be found, 3
    /// where failure is expected.
    /// </summary>
    private static GrabSessionOptions Options(string browserPath, int captureSeconds) =>
        new(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(captureSeconds), true, browserPath, BrowserEngine.ExternalCdp);
}
