using System.Net;
using System.Text.RegularExpressions;

namespace NativeAotPlayer.Core.Extraction;

/// <summary>
/// Picks the FLV addresses out of a Douyin room page or room-API body, which embed the room as
/// JSON, often escaped once or twice: the stream_url.flv_pull_url map (quality keys FULL_HD1, HD1,
/// SD1, SD2) and the stream_data levels (origin, uhd, hd, sd, ld, md, and ao for only_audio).
/// </summary>
public sealed partial class DouyinFlvExtractor
{
    /// <summary>Quality keys best first; a key not listed ranks after all of them.</summary>
    private static readonly string[] QualityOrder =
        ["origin", "ORIGION", "FULL_HD1", "uhd", "HD1", "hd", "SD1", "sd", "SD2", "ld", "md"];

    /// <summary>
    /// Either a stream_data level ("hd":{"main":{"flv":"..."}) or an upper-case flv_pull_url key
    /// ("HD1":"..."); only addresses containing .flv are kept afterwards.
    /// </summary>
    [GeneratedRegex(@"""(?<level>[a-z_]+)""\s*:\s*\{\s*""main""\s*:\s*\{\s*""flv""\s*:\s*""(?<url>https?://[^""\s]+)""|""(?<key>[A-Z][A-Z0-9_]*)""\s*:\s*""(?<url>https?://[^""\s]+)""")]
    private static partial Regex FlvEntryRegex();

    /// <summary>Any run of backslashes counts as one, so nested JSON strings unescape in one pass.</summary>
    [GeneratedRegex(@"\\+u([0-9a-fA-F]{4})")]
    private static partial Regex UnicodeEscapeRegex();

    [GeneratedRegex(@"\\+([/""])")]
    private static partial Regex CharEscapeRegex();

    /// <summary>
    /// Null when the page holds no FLV address. The main Url is the only_audio stream when the room
    /// offers one (the player opens it for sound and VideoUrl beside it, see PlaybackMediaPlan),
    /// otherwise the best video stream; VideoUrl and VideoCandidates never hold only_audio streams.
    /// </summary>
    public FlvExtractionResult? ExtractFlvSelectionFromHtml(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        var entries = FlvEntryRegex().Matches(Unescape(html))
            .Select(match =>
            {
                var level = match.Groups["level"];
                var key = level.Success ? level.Value : match.Groups["key"].Value;
                var path = level.Success ? $"stream_data.{key}.main.flv" : $"stream_url.flv_pull_url.{key}";
                return (Key: key, Path: path, Url: match.Groups["url"].Value);
            })
            .Where(entry => entry.Url.Contains(".flv", StringComparison.OrdinalIgnoreCase) && NormalizeUrl(entry.Url) is not null)
            .OrderBy(entry => Rank(entry.Key))
            .DistinctBy(entry => entry.Url)
            .ToList();
        if (entries.Count == 0)
        {
            return null;
        }

        var videos = entries.Where(entry => !new FlvExtractionResult(entry.Url, entry.Path).IsAudioOnly).ToList();
        var main = entries.Except(videos).Concat(videos).First();
        return new FlvExtractionResult(
            main.Url,
            main.Path,
            videos.Count > 0 ? videos[0].Url : null,
            videos.Count > 0 ? videos[0].Path : null,
            videos.Select(entry => entry.Url).ToList());
    }

    /// <summary>A captured room-API response body carries the same JSON as the page.</summary>
    public FlvExtractionResult? ExtractFlvSelectionFromResponse(CapturedResponse response) =>
        ExtractFlvSelectionFromHtml(response.Body);

    /// <summary>Unescapes JSON and HTML escapes and trims; null unless an absolute http(s) URL remains.</summary>
    public static string? NormalizeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var value = Unescape(url).Trim();
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? value
                : null;
    }

    /// <summary>
    /// Turns \u0026, \/ and \" (at any nesting depth) and HTML entities such as &amp;amp; back into
    /// their characters; other escapes stay as they are. Also used by CandidateExtractor.
    /// </summary>
    internal static string Unescape(string text)
    {
        if (text.Contains('\\'))
        {
            text = UnicodeEscapeRegex().Replace(text, match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString());
            text = CharEscapeRegex().Replace(text, "$1");
        }

        return text.Contains('&') ? WebUtility.HtmlDecode(text) : text;
    }

    private static int Rank(string key)
    {
        var index = Array.IndexOf(QualityOrder, key);
        return index < 0 ? QualityOrder.Length : index;
    }
}
