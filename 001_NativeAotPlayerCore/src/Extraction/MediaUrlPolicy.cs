/*
 * Decides which stream URLs the player may open and prepares them for use. Validation requires
 * http(s), a host under one of a fixed set of CDN root domains, and a stream-like marker in the
 * URL. Helper methods upgrade http to https, choose a Referer for a media host, and mask sensitive
 * query parameters for display.
 */
namespace NativeAotPlayer.Core.Extraction;

public static class MediaUrlPolicy
{
    /// <summary>
    /// IsAllowedHost matches these as the whole host or as a dot-separated suffix, so subdomains of
    /// each root are allowed too.
    /// </summary>
    private static readonly string[] AllowedRoots =
    [
        "douyincdn.com",
        "yximgs.com",
        "xhscdn.com",
        "xhscdn.net",
        "alicdn.com",
        "kwaicdn.com",
        "ksyuncdn.com"
    ];

    public static bool IsAllowedPlayable(Uri uri)
    {
        if ((!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            || string.IsNullOrWhiteSpace(uri.Host)
            || !IsAllowedHost(uri.Host))
        {
            return false;
        }

        // Markers are searched in the full absolute URI, query included, so ".../live?format=flv"
        // passes even without a file extension.
        var media = uri.AbsoluteUri;
        return media.Contains(".flv", StringComparison.OrdinalIgnoreCase) ||
            media.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ||
            media.Contains("flv_pull", StringComparison.OrdinalIgnoreCase) ||
            media.Contains("pull-hls", StringComparison.OrdinalIgnoreCase) ||
            media.Contains("format=flv", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Contains("pull.yximgs.com", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Contains("hlspull.yximgs.com", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryValidatePlayable(string? value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed))
        {
            uri = parsed;
            return IsAllowedPlayable(parsed);
        }

        // On parse failure uri is null despite the non-nullable signature, so read it only after a
        // true return.
        uri = null!;
        return false;
    }

    public static string NormalizeToHttps(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        var builder = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 };
        return builder.Uri.ToString();
    }

    public static bool IsAllowedHost(string host)
    {
        var value = host.TrimEnd('.');
        // The leading dot keeps similar names out: "cdn.alicdn.com" matches, "evilalicdn.com" does
        // not.
        return AllowedRoots.Any(root =>
            value.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("." + root, StringComparison.OrdinalIgnoreCase));
    }

    public static string RefererForMedia(Uri uri)
    {
        var host = uri.Host.TrimEnd('.');
        if (host.Equals("alicdn.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".alicdn.com", StringComparison.OrdinalIgnoreCase))
        {
            return "https://tbzb.taobao.com/";
        }

        if (host.Equals("xiaohongshu.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".xiaohongshu.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".xhscdn.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".xhscdn.net", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.xiaohongshu.com/";
        }

        return $"{uri.Scheme}://{uri.Authority}/";
    }

    public static string Redact(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Query))
        {
            return value;
        }

        // Example: ?auth_key=abc&t=1 keeps t=1 and masks only the auth_key value. Parts without
        // '=' pass through unchanged, and empty parts from a doubled '&' are dropped.
        var query = string.Join('&', uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                var separator = part.IndexOf('=');
                if (separator < 0)
                {
                    return part;
                }

                var name = part[..separator];
                return IsSensitiveParameter(name) ? name + "=<redacted>" : part;
            }));
        var builder = new UriBuilder(uri) { Query = query };
        return builder.Uri.ToString();
    }

    private static bool IsSensitiveParameter(string name)
    {
        // Most checks are substring matches, so "signature" or "authorization" are masked too,
        // while "key" and "t_id" must match the whole name.
        return name.Contains("token", StringComparison.OrdinalIgnoreCase)
            || name.Contains("sign", StringComparison.OrdinalIgnoreCase)
            || name.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || name.Contains("auth", StringComparison.OrdinalIgnoreCase)
            || name.Equals("key", StringComparison.OrdinalIgnoreCase)
            || name.Equals("t_id", StringComparison.OrdinalIgnoreCase);
    }
}
