/*
 * Decides whether a DevTools network response event should be inspected for a live stream, and
 * returns its request id and URL if so. The event's "params" object is unwrapped and checked for a
 * non-blank requestId, an absolute http(s) URL and status 200. It then accepts either a text-like
 * response from a room host or a response from a known media CDN host whose path or query looks
 * like a stream.
 */
using System.Text.Json;

namespace NativeAotPlayer.Core.Browser;

public static class BrowserResponseFilter
{
    public static bool TryReadCandidateResponse(JsonElement message, out string requestId, out Uri? uri)
    {
        if (!message.TryGetProperty("params", out var parameters))
        {
            requestId = string.Empty;
            uri = null;
            return false;
        }
        return TryReadCandidateResponseParameters(parameters, out requestId, out uri);
    }

    public static bool TryReadCandidateResponseParameters(
        JsonElement parameters,
        out string requestId,
        out Uri? uri)
    {
        // Outputs are preset so every false return leaves requestId empty; uri is set only after
        // all structural checks pass, so it can be non-null when the later host and path checks
        // reject.
        requestId = string.Empty;
        uri = null;
        Uri? candidate = null;
        if (!parameters.TryGetProperty("response", out var response) ||
            !parameters.TryGetProperty("requestId", out var requestIdElement) ||
            requestIdElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(requestIdElement.GetString()) ||
            !response.TryGetProperty("url", out var urlElement) ||
            !Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out candidate) ||
            !response.TryGetProperty("status", out var statusElement) ||
            !statusElement.TryGetInt32(out var status) ||
            status != 200 || candidate is null ||
            (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        uri = candidate;
        var path = uri.AbsolutePath;
        var mime = response.TryGetProperty("mimeType", out var mimeElement) &&
            mimeElement.ValueKind == JsonValueKind.String
                ? mimeElement.GetString() ?? string.Empty
                : string.Empty;
        // A missing mimeType counts as text-like, so "application/json" or no type at all passes,
        // while "image/png" does not.
        var hasRoomApiMime = string.IsNullOrWhiteSpace(mime) ||
            mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
            mime.Contains("json", StringComparison.OrdinalIgnoreCase) ||
            mime.Contains("javascript", StringComparison.OrdinalIgnoreCase) ||
            mime.Contains("xml", StringComparison.OrdinalIgnoreCase);
        // Room hosts are those accepted by LiveRoomUrlParser plus h5api.m.taobao.com, and their
        // text-like responses are accepted whatever the path.
        var rawRoomApi =
            (LiveRoomUrlParser.IsSupportedHost(candidate.Host) ||
                candidate.Host.Equals("h5api.m.taobao.com", StringComparison.OrdinalIgnoreCase)) &&
            hasRoomApiMime;
        var mediaHost = IsAllowedMediaHost(candidate.Host);
        var mediaPath = path.Contains(".flv", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ||
            candidate.Query.Contains("flv", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("/api/live/", StringComparison.OrdinalIgnoreCase);
        if (!rawRoomApi && !mediaHost)
        {
            return false;
        }

        // A media CDN response must also look like a stream, so for example an image from the same
        // CDN is dropped here.
        if (!rawRoomApi && !mediaPath)
        {
            return false;
        }

        requestId = requestIdElement.GetString()!;
        return true;
    }

    private static bool IsAllowedMediaHost(string host)
    {
        // A trailing root dot is removed so "x.alicdn.com." matches; every suffix starts with a
        // dot, so a bare root domain is not accepted.
        var value = host.TrimEnd('.');
        return value.EndsWith(".xhscdn.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".xhscdn.net", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".douyincdn.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".yximgs.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".douyin.com", StringComparison.OrdinalIgnoreCase) &&
                value.Contains("cdn", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".kwaicdn.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".ksyuncdn.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".alicdn.com", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith(".taobao.com", StringComparison.OrdinalIgnoreCase) &&
                value.Contains("stream", StringComparison.OrdinalIgnoreCase);
    }
}
