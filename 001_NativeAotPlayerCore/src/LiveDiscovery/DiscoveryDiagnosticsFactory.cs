/*
 * Classifies a downloaded room page by plain substring tests. Chinese and English phrases set the
 * rate-limit, offline and access-challenge flags, and fixed stream markers set the content flags.
 * All results go into one DiscoveryDiagnostics with no error text.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using NativeAotPlayer.Core.Extraction;

namespace NativeAotPlayer.Core.LiveDiscovery;

public static class DiscoveryDiagnosticsFactory
{
    public static DiscoveryDiagnostics ForPage(string text, int playableCount)
    {
        // This lower-cased copy is used with ordinal checks against lower-case needles, so
        // "Captcha" and "CAPTCHA" both match "captcha".
        string normalized = text.ToLowerInvariant();
        bool rateLimit = text.Contains("请求过快", StringComparison.OrdinalIgnoreCase) ||
                         text.Contains("操作频繁", StringComparison.OrdinalIgnoreCase) ||
                         text.Contains("请求过于频繁", StringComparison.OrdinalIgnoreCase) ||
                         text.Contains("too many requests", StringComparison.OrdinalIgnoreCase) ||
                         text.Contains("rate limit", StringComparison.OrdinalIgnoreCase);
        bool offline = text.Contains("直播已结束", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("暂未开播", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("暂未开始", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("主播未开播", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("已下播", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("live ended", StringComparison.Ordinal) ||
            normalized.Contains("not live", StringComparison.Ordinal);
        // A challenge is only reported when no rate limit was found, so a throttled page that also
        // shows a captcha reports just the rate limit.
        bool challenge = !rateLimit && (normalized.Contains("security verification", StringComparison.Ordinal) ||
                         normalized.Contains("captcha", StringComparison.Ordinal) ||
                         text.Contains("安全验证", StringComparison.Ordinal) ||
                         text.Contains("验证码", StringComparison.Ordinal) ||
                         text.Contains("滑块验证", StringComparison.Ordinal));
        // Lists, in this fixed order, which raw markers appear, ignoring case; a page containing
        // ".M3U8" and "playurls" yields ["playUrls", ".m3u8"].
        string[] markers = new[] { "livestream", "playUrls", ".flv", ".m3u8", "websocketUrls" }
            .Where(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // "No live stream" needs zero playable candidates and no rate limit, plus either offline
        // text or no challenge. Zero candidates with a captcha and no offline phrase therefore
        // gives false, while an empty page gives true. The FLV and HLS flags also turn on for
        // their fixed pull-host names.
        return new DiscoveryDiagnostics(rateLimit, challenge, playableCount == 0 && !rateLimit && (offline || !challenge),
            text.Contains("window.__INITIAL_STATE__", StringComparison.Ordinal),
            normalized.Contains("livestream", StringComparison.Ordinal),
            normalized.Contains("playurls", StringComparison.Ordinal) ||
                normalized.Contains("playurl", StringComparison.Ordinal),
            normalized.Contains(".flv", StringComparison.Ordinal) ||
                normalized.Contains("pull.yximgs.com", StringComparison.Ordinal),
            normalized.Contains(".m3u8", StringComparison.Ordinal) ||
                normalized.Contains("hlspull.yximgs.com", StringComparison.Ordinal),
            normalized.Contains("websocketurls", StringComparison.Ordinal),
            null, markers);
    }
}
