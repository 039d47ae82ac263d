/*
 * Tests LiveRoomUrlParser.TryParse, which picks a link out of free text and maps its host to a
 * LivePlatform, and DouyinPageUrlParser's helpers for extracting the first usable HTTP link and
 * share titles. A refused parse returns false and leaves the room null.
 */
using NativeAotPlayer.Core;

namespace NativeAotPlayer.Tests;

public class RoomAddressTests
{
    [Fact]
    public void Share_text_gives_the_room_address_and_title()
    {
        // The room address is the link inside the text, and the title is the bracketed text at the
        // start.
        const string share = "【小明的直播间】正在直播，一起来看吧 https://v.douyin.com/iAbCdEf/ 复制此链接，打开抖音。";

        Assert.True(LiveRoomUrlParser.TryParse(share, out var room));
        Assert.Equal(new LiveRoomAddress("https://v.douyin.com/iAbCdEf/", LivePlatform.Douyin), room);
        Assert.Equal("小明的直播间", DouyinPageUrlParser.TryExtractShareTitle(share));
    }

    /// <summary>
    /// The last row has a trailing dot after the host, which is still recognised as the same host.
    /// </summary>
    [Theory]
    [InlineData("https://live.kuaishou.com/u/abc", LivePlatform.Kuaishou)]
    [InlineData("https://www.xiaohongshu.com/livestream/123", LivePlatform.Xiaohongshu)]
    [InlineData("https://tbzb.taobao.com/live?liveId=123456", LivePlatform.Taobao)]
    [InlineData("https://live.douyin.com./99", LivePlatform.Douyin)]
    public void Each_platform_host_is_recognised(string url, LivePlatform platform)
    {
        Assert.True(LiveRoomUrlParser.TryParse(url, out var room));
        Assert.Equal(platform, room!.Platform);
    }

    /// <summary>
    /// Refused inputs: null, no link, a host where the platform name is only part of a longer
    /// label, a non-numeric or missing liveId, and a non-HTTP scheme.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("no link here")]
    [InlineData("https://evildouyin.com/123")]
    [InlineData("https://tbzb.taobao.com/live?liveId=abc")]
    [InlineData("https://tbzb.taobao.com/live")]
    [InlineData("ftp://live.douyin.com/1")]
    public void Unsupported_or_malformed_addresses_are_refused(string? input)
    {
        Assert.False(LiveRoomUrlParser.TryParse(input, out var room));
        Assert.Null(room);
    }

    [Fact]
    public void Punctuation_after_a_link_is_not_part_of_it_and_a_bad_first_link_is_skipped()
    {
        // The trailing full-width punctuation is not taken as part of the URL.
        Assert.True(DouyinPageUrlParser.TryExtractHttpUrl("看这里：https://live.douyin.com/1。", out var url));
        Assert.Equal("https://live.douyin.com/1", url);
        // The first candidate has no host, so the scan moves on to the next link instead of
        // failing.
        Assert.True(DouyinPageUrlParser.TryExtractHttpUrl("http:// broken https://live.douyin.com/2", out url));
        Assert.Equal("https://live.douyin.com/2", url);
    }

    [Fact]
    public void Kuaishou_share_title_is_the_text_before_the_marker()
    {
        // The title is the text between the link and the marker; when nothing precedes the marker,
        // the result is null.
        Assert.Equal("主播甲", DouyinPageUrlParser.TryExtractKuaishouShareTitle("https://v.kuaishou.com/x 主播甲的直播很精彩，快来看"));
        Assert.Null(DouyinPageUrlParser.TryExtractKuaishouShareTitle("https://v.kuaishou.com/x 的直播很精彩"));
    }
}
