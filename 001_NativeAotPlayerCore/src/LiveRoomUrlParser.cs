/*
 * Classifies a pasted link as a live room on one of four platforms. TryParse takes the first http
 * or https link found by DouyinPageUrlParser.TryExtractHttpUrl, drops trailing dots from its host
 * and matches the host against each platform's domain or subdomains. A Taobao link also needs a
 * numeric liveId query value. IsSupportedHost is a looser host-only check that DouyinPageUrlParser
 * calls back into.
 */
namespace NativeAotPlayer.Core;

public sealed record LiveRoomAddress(string Url, LivePlatform Platform);

public static class LiveRoomUrlParser
{
    public static bool TryParse(string? input, out LiveRoomAddress? address)
    {
        address = null;
        if (!DouyinPageUrlParser.TryExtractHttpUrl(input, out var value) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Trailing dots are removed so that a fully qualified host such as "douyin.com." still
        // matches.
        var host = uri.Host.TrimEnd('.');
        LivePlatform? platform = null;
        if (IsHost(host, "douyin.com")) platform = LivePlatform.Douyin;
        else if (IsHost(host, "kuaishou.com")) platform = LivePlatform.Kuaishou;
        else if (IsHost(host, "xiaohongshu.com") || IsHost(host, "xhslink.com")) platform = LivePlatform.Xiaohongshu;
        else if (host.Equals("tbzb.taobao.com", StringComparison.OrdinalIgnoreCase) && uri.Query.Length > 0)
        {
            // The query is parsed by splitting pairs on '&' and then on the first '='. The key is
            // compared case-insensitively, the value is unescaped and the first match wins, so
            // "?liveId=123&x=1" gives "123".
            var liveId = uri.Query.TrimStart('?').Split('&')
                .Select(part => part.Split('=', 2))
                .Where(parts => parts.Length == 2 && parts[0].Equals("liveId", StringComparison.OrdinalIgnoreCase))
                .Select(parts => Uri.UnescapeDataString(parts[1]))
                .FirstOrDefault();
            // char.IsDigit accepts any Unicode decimal digit. A missing or blank liveId leaves
            // platform null, so TryParse returns false.
            if (IsNumericLiveId(liveId)) platform = LivePlatform.Taobao;
        }
        if (platform is null) return false;
        address = new LiveRoomAddress(uri.ToString(), platform.Value);
        return true;
    }

    /// <summary>
    /// Checks the host only, so tbzb.taobao.com passes without any liveId, and the host is not
    /// dot-trimmed here.
    /// </summary>
    public static bool IsSupportedHost(string host) =>
        IsHost(host, "douyin.com") || IsHost(host, "kuaishou.com") ||
        IsHost(host, "xiaohongshu.com") || IsHost(host, "xhslink.com") ||
        host.Equals("tbzb.taobao.com", StringComparison.OrdinalIgnoreCase);

    private static bool IsHost(string host, string root) =>
        host.Equals(root, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + root, StringComparison.OrdinalIgnoreCase);

    private static bool IsNumericLiveId(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.All(char.IsDigit);
}
