/*
 * Pulls the first usable http or https link out of pasted share text and reads broadcaster titles
 * from share captions. Every entry point finds links with the same two scanners:
 * FindHttpSchemeStart locates the earliest scheme and FindCandidateEnd cuts at whitespace or a
 * delimiter. Because of this, title extraction and URL extraction agree on where the link ends.
 * The filtered variants build on TryExtractHttpUrl and check the host of only the first valid link
 * it returns. No state is kept between calls.
 */
namespace NativeAotPlayer.Core;

/// <summary>
/// Extracts approved streamer room addresses from copied share text.
/// </summary>
public static class DouyinPageUrlParser
{
    private static readonly char[] UrlTrimCharacters =
    [
        '"', '\'', '`', '.', ',', ';', ':', '!', '?',
        ')', ']', '}', '，', '。', '！', '？', '；', '：', '、', '）', '】', '》', '”', '’'
    ];

    public static bool TryExtractHttpUrl(string? input, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var searchStart = 0;
        while (searchStart < input.Length)
        {
            var start = FindHttpSchemeStart(input, searchStart);
            if (start < 0)
            {
                return false;
            }

            var end = FindCandidateEnd(input, start);
            var candidate = input[start..end].Trim().TrimEnd(UrlTrimCharacters);
            // Only absolute URIs with an http or https scheme count, and the Uri.ToString() form
            // is returned rather than the raw slice.
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
                (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                url = uri.ToString();
                return true;
            }

            searchStart = start + 1;
        }

        return false;
    }

    /// <summary>
    /// Only the first valid link is checked, so text whose first link has an unsupported host
    /// returns false even when a later link is supported.
    /// </summary>
    public static bool TryExtractSupportedHttpUrl(string? input, out string url)
    {
        url = string.Empty;

        return TryExtractHttpUrl(input, out var candidate) &&
               Uri.TryCreate(candidate, UriKind.Absolute, out var uri) &&
               LiveRoomUrlParser.IsSupportedHost(uri.Host) &&
               SetOutput(uri.ToString(), out url);
    }

    public static bool TryExtractDouyinHttpUrl(string? input, out string url)
    {
        // On any failure url is reset, because TryExtractHttpUrl may already have filled it with a
        // non-Douyin link.
        if (!TryExtractHttpUrl(input, out url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !IsDouyinHost(uri.Host))
        {
            url = string.Empty;
            return false;
        }

        return SetOutput(uri.ToString(), out url);
    }

    /// <summary>
    /// Extracts the title Douyin writes before the share link. The share body can contain several
    /// unrelated 【...】 markers, while the account/live title always immediately precedes
    /// “正在直播，一起来看吧”.
    /// </summary>
    public static string? TryExtractShareTitle(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // The first 【...】 pair after the link's end wins if its trimmed content is non-blank.
        var urlStart = FindHttpSchemeStart(input, 0);
        if (urlStart >= 0)
        {
            var urlEnd = FindCandidateEnd(input, urlStart);
            var trailing = input[urlEnd..];
            var writtenStart = trailing.IndexOf('【');
            if (writtenStart >= 0)
            {
                var writtenEnd = trailing.IndexOf('】', writtenStart + 1);
                if (writtenEnd > writtenStart)
                {
                    var writtenTitle = trailing[(writtenStart + 1)..writtenEnd].Trim();
                    if (!string.IsNullOrWhiteSpace(writtenTitle))
                    {
                        return writtenTitle;
                    }
                }
            }
        }

        // The fallback searches only text before the link, or the whole text when there is none.
        // An index of 0 is rejected because no title can precede the phrase.
        var prefix = urlStart >= 0 ? input[..urlStart] : input;
        var broadcastStart = prefix.IndexOf("正在直播", StringComparison.Ordinal);
        if (broadcastStart <= 0)
        {
            return null;
        }

        var titleEnd = broadcastStart;
        // Searches backward from just before the phrase for the nearest 【, skipping earlier
        // unrelated markers. For example, "【A】正在直播" gives the phrase at 3, 【 at 0, 】 at 2 and the
        // title "A".
        var titleStart = prefix.LastIndexOf('【', titleEnd - 1);
        if (titleStart < 0)
        {
            return null;
        }

        var markerEnd = prefix.IndexOf('】', titleStart + 1);
        // A 】 missing, or found at or after the phrase, means the nearest 【 is not closed before
        // it, so there is no title.
        if (markerEnd < 0 || markerEnd >= titleEnd)
        {
            return null;
        }

        var title = prefix[(titleStart + 1)..markerEnd].Trim();
        return string.IsNullOrWhiteSpace(title) ? null : title;
    }

    /// <summary>
    /// Kuaishou app and web share captions start with the broadcaster name.
    /// </summary>
    public static string? TryExtractKuaishouShareTitle(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var urlStart = FindHttpSchemeStart(input, 0);
        if (urlStart < 0)
        {
            return null;
        }

        var urlEnd = FindCandidateEnd(input, urlStart);
        var trailing = input[urlEnd..].Trim();
        const string marker = "的直播很精彩";
        var markerIndex = trailing.IndexOf(marker, StringComparison.Ordinal);
        // A marker at index 0 means nothing precedes it, so null is returned instead of an empty
        // title.
        if (markerIndex <= 0)
        {
            return null;
        }

        var title = trailing[..markerIndex].Trim();
        return string.IsNullOrWhiteSpace(title) ? null : title;
    }

    private static int FindHttpSchemeStart(string input, int searchStart)
    {
        var http = input.IndexOf("http://", searchStart, StringComparison.OrdinalIgnoreCase);
        var https = input.IndexOf("https://", searchStart, StringComparison.OrdinalIgnoreCase);
        // Returns the smaller non-negative index, or -1 when neither case-insensitive scheme
        // appears.
        return http < 0 ? https : https < 0 ? http : Math.Min(http, https);
    }

    /// <summary>
    /// Returns the exclusive end of a link beginning at start: the first whitespace or delimiter,
    /// or the input length.
    /// </summary>
    private static int FindCandidateEnd(string input, int start)
    {
        for (var i = start; i < input.Length; i++)
        {
            var value = input[i];
            if (char.IsWhiteSpace(value) || IsUrlDelimiter(value))
            {
                return i;
            }
        }

        return input.Length;
    }

    /// <summary>
    /// Quotes, angle brackets and full-width closing punctuation end a link. ASCII ')' ',' '.' do
    /// not end it; they are removed later, and only when trailing.
    /// </summary>
    private static bool IsUrlDelimiter(char value)
    {
        return value is '"' or '\'' or '<' or '>' or '`' or
            '’' or '”' or '、' or '。' or '》' or '】' or
            '！' or '）' or '，' or '：' or '；' or '？';
    }

    private static bool IsDouyinHost(string host)
    {
        // An exact host or a dot before "douyin.com" is required, so "notdouyin.com" is rejected.
        return host.Equals("douyin.com", StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith(".douyin.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Assigns the out value inside a boolean &amp;&amp; chain and always returns true.
    /// </summary>
    private static bool SetOutput(string value, out string output)
    {
        output = value;
        return true;
    }
}
