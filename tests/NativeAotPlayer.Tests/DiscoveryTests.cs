/*
 * Tests live-room discovery end to end against a local page server, and its extractors on their
 * own. The coordinator picks the platform from the room URL and keeps only candidates on allowed
 * hosts, and Douyin pages yield a preferred audio selection and a best video. Unreachable pages
 * and unknown platforms fail in two different ways, and URL extraction resolves, filters, orders
 * and normalizes candidates.
 */
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.LiveDiscovery;

namespace NativeAotPlayer.Tests;

public class DiscoveryTests
{
    /// <summary>A Douyin room body: the flv_pull_url map and an only_audio stream_data level, escaped twice.</summary>
    private const string DouyinPage = """
        <html><head><title>主播的直播间</title></head><body><script>self.__pace_f.push([1,"{\"stream_url\":{\"flv_pull_url\":{\"HD1\":\"https:\\/\\/pull-flv-l1.douyincdn.com\\/stage\\/stream-1_hd.flv?a=1\\u0026b=2\",\"FULL_HD1\":\"https:\\/\\/pull-flv-l1.douyincdn.com\\/stage\\/stream-1_or4.flv?a=1\\u0026b=2\"}},\"stream_data\":\"{\\\"data\\\":{\\\"ao\\\":{\\\"main\\\":{\\\"flv\\\":\\\"https:\\/\\/pull-flv-l1.douyincdn.com\\/stage\\/stream-1.flv?only_audio=1\\\"}}}}\"}"])</script></body></html>
        """;

    [Theory]
    [InlineData("https://live.douyin.com/123456", LivePlatform.Douyin, "pull-flv-l3.douyincdn.com")]
    [InlineData("https://live.kuaishou.com/u/abc", LivePlatform.Kuaishou, "ali-pull.yximgs.com")]
    [InlineData("https://www.xiaohongshu.com/livestream/123", LivePlatform.Xiaohongshu, "live-play.xhscdn.com")]
    [InlineData("https://tbzb.taobao.com/live?liveId=123", LivePlatform.Taobao, "livecb.alicdn.com")]
    public async Task Coordinator_finds_the_allowed_stream_in_the_served_room_page(string roomUrl, LivePlatform platform, string host)
    {
        // Escaped JSON; the first address is on a host MediaUrlPolicy refuses.
        using LocalRoomServer server = new("<title>直播间</title><script>window.__INITIAL_STATE__={\"playUrls\":[" +
            "{\"url\":\"https:\\u002F\\u002Fcdn.example.com\\u002Flive\\u002Fa.flv\"}," +
            $"{{\"url\":\"https:\\u002F\\u002F{host}\\u002Flive\\u002Fa_hd.flv?x=1\\u0026y=2\"}}]}}</script>");

        DiscoveryResult result = await new LiveDiscoveryCoordinator().DiscoverAsync(roomUrl, server.Context);

        Assert.Equal(platform, result.Platform);
        Assert.Equal("直播间", result.RoomTitle);
        Assert.Equal($"https://{host}/live/a_hd.flv?x=1&y=2", Assert.Single(result.Candidates).Url);
        Assert.Equal(StreamProtocol.HttpFlv, result.BestPlayable?.Protocol);
    }

    [Fact]
    public async Task Douyin_discovery_keeps_the_page_selection_and_offers_the_best_video_first()
    {
        using LocalRoomServer server = new(DouyinPage);

        DiscoveryResult result = await new LiveDiscoveryCoordinator().DiscoverAsync("https://live.douyin.com/123456", server.Context);

        // The page's audio-only selection stays the preferred one, while BestPlayable is the
        // FULL_HD1 video, which the page lists after HD1.
        Assert.Equal("stream_data.ao.main.flv", result.PreferredSelection?.SelectionPath);
        Assert.Equal("https://pull-flv-l1.douyincdn.com/stage/stream-1_or4.flv?a=1&b=2", result.BestPlayable?.Url);
        Assert.Equal(2, result.PlayableCount);
    }

    [Fact]
    public async Task Unreachable_room_page_gives_a_failure_result()
    {
        // Disposing the server before the request makes the page fetch fail. The failure comes
        // back as a result carrying the error text, not as an exception.
        LocalRoomServer closed = new("");
        closed.Dispose();

        DiscoveryResult result = await new LiveDiscoveryCoordinator().DiscoverAsync("https://live.kuaishou.com/u/abc", closed.Context);

        Assert.False(result.Ok);
        Assert.Empty(result.Candidates);
        Assert.StartsWith("BrowserCaptureFailed: 快手页面请求失败：", result.Diagnostics.Error);
    }

    [Theory]
    [InlineData("https://example.com/live/1")]
    [InlineData("https://live.kuaishou.com/u/abc")]
    public async Task Unknown_or_unregistered_platform_is_an_invalid_page_url(string roomUrl)
    {
        // With only the Douyin discoverer registered, a Kuaishou room is as unknown as
        // example.com, and both throw instead of returning a failure result.
        LiveDiscoveryCoordinator coordinator = new([new DouyinDiscoverer()]);

        PlaybackException exception = await Assert.ThrowsAsync<PlaybackException>(() => coordinator.DiscoverAsync(roomUrl));

        Assert.Equal(PlaybackErrorCode.InvalidPageUrl, exception.ErrorCode);
    }

    [Theory]
    [InlineData(false, false, "https://cdn.example.com/x/c.flv|https://pull.douyincdn.com/d_ld.flv|https://live.douyin.com/hls/b_sd.m3u8")]
    [InlineData(false, true, "https://cdn.example.com/x/c.flv|https://pull.douyincdn.com/d_ld.flv")]
    [InlineData(true, false, "https://pull.douyincdn.com/d_ld.flv")]
    public void Extractor_resolves_filters_and_orders_candidates(bool requireAllowedHost, bool requireCompleteUrl, string expected)
    {
        string?[] values = [null, "/hls/b_sd.m3u8", "<a href=\"https://cdn.example.com/x/c.flv\">", "https:\\/\\/pull.douyincdn.com\\/d_ld.flv"];

        IReadOnlyList<StreamCandidate> candidates = new CandidateExtractor().Extract(values,
            new Uri("https://live.douyin.com/123"), new CandidateExtractionOptions(requireAllowedHost, requireCompleteUrl, "t"));

        Assert.Equal(expected.Split('|'), candidates.Select(candidate => candidate.Url));
        Assert.All(candidates, candidate => Assert.True(candidate.Playable && candidate.Id.StartsWith("t-")));
    }

    [Fact]
    public void Douyin_extractor_picks_audio_main_and_best_video()
    {
        FlvExtractionResult? selection = new DouyinFlvExtractor().ExtractFlvSelectionFromHtml(DouyinPage);

        Assert.NotNull(selection);
        Assert.True(selection.IsAudioOnly);
        // FULL_HD1 is chosen and listed first though the page gives HD1 first, so the candidate
        // order is not the page's order.
        Assert.Equal("stream_url.flv_pull_url.FULL_HD1", selection.VideoSelectionPath);
        Assert.Equal(
            ["https://pull-flv-l1.douyincdn.com/stage/stream-1_or4.flv?a=1&b=2", "https://pull-flv-l1.douyincdn.com/stage/stream-1_hd.flv?a=1&b=2"],
            selection.VideoCandidates!);
        Assert.Equal(selection.VideoCandidates![0], selection.VideoUrl);
        Assert.Null(new DouyinFlvExtractor().ExtractFlvSelectionFromHtml("<html>暂未开播</html>"));
    }

    [Theory]
    [InlineData(" https:\\/\\/a.douyincdn.com\\/s.flv?x=1\\u0026amp;y=2 ", "https://a.douyincdn.com/s.flv?x=1&y=2")]
    [InlineData("not a url", null)]
    [InlineData("ftp://a.douyincdn.com/s.flv", null)]
    [InlineData("/stage/s.flv", null)]
    public void NormalizeUrl_unescapes_and_refuses_what_is_not_an_http_url(string input, string? expected) =>
        Assert.Equal(expected, DouyinFlvExtractor.NormalizeUrl(input));
}
