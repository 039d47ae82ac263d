/*
 * Discovers media for one platform over plain HTTP. The interface's raw-URL overload parses the
 * URL and hands the parsed address to the address overload. The base class supplies the shared
 * page fetch, title scrape and result builders. The Douyin discoverer fetches the room page once,
 * runs its own FLV selection, and feeds the chosen URLs or the whole HTML to the shared candidate
 * extractor. It then wraps the candidates with page diagnostics, turning request errors into a
 * Failure result and letting cancellation propagate.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NativeAotPlayer.Core.LiveDiscovery;

/// <summary>Platform strategy. Implementations may still delegate to existing protocol parsers.</summary>
public interface IPlatformDiscoverer
{
    /// <summary>
    /// LiveDiscoveryCoordinator keys its discoverers by this value; when two share a platform, the
    /// last one wins.
    /// </summary>
    LivePlatform Platform { get; }

    /// <summary>Discover media over plain HTTP requests.</summary>
    Task<DiscoveryResult> DiscoverAsync(LiveRoomAddress room, DiscoveryContext context,
        CancellationToken cancellationToken = default);

    /// <summary>Raw URL convenience overload for callers that do not parse input separately.</summary>
    public async Task<DiscoveryResult> DiscoverAsync(string roomUrl, DiscoveryContext context,
        CancellationToken cancellationToken = default)
    {
        // An unparsable URL throws PlaybackException with InvalidPageUrl instead of returning a
        // failure result.
        if (!LiveRoomUrlParser.TryParse(roomUrl, out LiveRoomAddress room))
            throw new PlaybackException("请输入有效的 HTTP/HTTPS 直播页地址。", PlaybackErrorCode.InvalidPageUrl);
        // Because room is typed LiveRoomAddress, this call binds to the address overload, so it
        // does not recurse.
        return await DiscoverAsync(room, context, cancellationToken).ConfigureAwait(false);
    }
}

public abstract class PlatformDiscovererBase : IPlatformDiscoverer
{
    protected PlatformDiscovererBase(CandidateExtractor extractor)
    {
        Extractor = extractor;
    }
    /// <summary>
    /// The coordinator's default constructor passes one extractor instance to every discoverer it
    /// builds, so this may be shared.
    /// </summary>
    protected CandidateExtractor Extractor { get; }
    public abstract LivePlatform Platform { get; }

    public abstract Task<DiscoveryResult> DiscoverAsync(LiveRoomAddress room, DiscoveryContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The request is disposed on return, but the caller owns the returned response and must
    /// dispose it. Error statuses are not thrown here; the status code is passed on for the result.
    /// </summary>
    protected static async Task<(HttpResponseMessage Response, string Text)> GetPageAsync(
        LiveRoomAddress room, DiscoveryContext context, string userAgent, string referer,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, room.Url);
        request.Headers.UserAgent.ParseAdd(userAgent);
        request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml,application/json;q=0.9,*/*;q=0.8");
        request.Headers.AcceptLanguage.ParseAdd("zh-CN,zh;q=0.9,en;q=0.8");
        // The referer must be an absolute URI, or the Uri constructor throws before any request is
        // sent.
        request.Headers.Referrer = new Uri(referer);
        HttpResponseMessage response = await context.Client
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // ResponseHeadersRead returns once the headers arrive, and this then reads the whole body
        // into one string.
        string text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return (response, text);
    }

    /// <summary>
    /// Takes the first "&lt;title", the next '&gt;' after it, then the closing tag. For example,
    /// "&lt;title lang=x&gt; A &amp;amp; B &lt;/title&gt;" gives "A &amp; B". Any missing piece
    /// gives null.
    /// </summary>
    protected static string? TryReadPageTitle(string html)
    {
        int start = html.IndexOf("<title", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;
        start = html.IndexOf('>', start);
        // When no '>' follows "<title", -1 skips the closing-tag search and leads to null.
        int end = start < 0 ? -1 : html.IndexOf("</title>", start, StringComparison.OrdinalIgnoreCase);
        return end < 0 ? null : WebUtility.HtmlDecode(html[(start + 1)..end]).Trim();
    }

    /// <summary>
    /// Rate limit and challenge are passed as false to the constructor and then set from the
    /// diagnostics.
    /// </summary>
    protected static DiscoveryResult Result(LiveRoomAddress room, IReadOnlyList<StreamCandidate> candidates,
        string finalUrl, HttpStatusCode status, string? title, DiscoveryDiagnostics diagnostics,
        int bodyBytes = 0, Extraction.FlvExtractionResult? preferredSelection = null) =>
        new(candidates, finalUrl, HasRateLimit: false, HasChallenge: false)
        {
            Platform = room.Platform,
            RoomUrl = room.Url,
            HasRateLimit = diagnostics.HasRateLimit,
            HasChallenge = diagnostics.HasAccessChallenge,
            Status = (int)status,
            StatusText = status.ToString(),
            RoomTitle = title,
            PreferredSelection = preferredSelection,
            BodyBytes = bodyBytes,
            Diagnostics = diagnostics,
            FetchedAt = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// Reports the room URL as the final URL, with no candidates or title. The code and message are
    /// folded into the diagnostics Error text as "Code: message".
    /// </summary>
    protected static DiscoveryResult Failure(LiveRoomAddress room, string message,
        PlaybackErrorCode errorCode = PlaybackErrorCode.BrowserCaptureFailed,
        HttpStatusCode status = HttpStatusCode.BadGateway) =>
        Result(room, Array.Empty<StreamCandidate>(), room.Url, status, null,
            new DiscoveryDiagnostics(
                HasRateLimit: false, HasAccessChallenge: false, HasNoLiveStream: false,
                HasInitialState: false, HasLiveStream: false,
                HasPlayUrls: false, HasFlv: false, HasHls: false,
                HasWebsocket: false, Error: $"{errorCode}: {message}", null));
}

/// <summary>Douyin discoverer built on the existing Douyin page extractor.</summary>
public sealed class DouyinDiscoverer : PlatformDiscovererBase
{
    /// <summary>
    /// Unlike Extractor, this page extractor belongs to this instance only.
    /// </summary>
    private readonly Extraction.DouyinFlvExtractor _douyinExtractor = new();
    /// <summary>
    /// A null extractor gets a private default instance rather than a shared one.
    /// </summary>
    public DouyinDiscoverer(CandidateExtractor? extractor = null) : base(extractor ?? new CandidateExtractor()) { }
    public override LivePlatform Platform => LivePlatform.Douyin;

    public override async Task<DiscoveryResult> DiscoverAsync(LiveRoomAddress room,
        DiscoveryContext context, CancellationToken cancellationToken = default)
    {
        // A wrong platform throws ArgumentException instead of returning a Failure result.
        EnsurePlatform(room);
        using CancellationTokenSource timeout = context.CreateTimeoutSource(cancellationToken);
        // From here on, the fetch and the body read observe the token from
        // context.CreateTimeoutSource rather than the caller's, and that source is disposed when
        // the method ends.
        cancellationToken = timeout.Token;
        // Only HttpRequestException becomes a Failure. OperationCanceledException, including the
        // one the timeout source raises, is rethrown.
        try
        {
            (HttpResponseMessage Response, string Text) page = await GetPageAsync(room, context,
                "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/125.0.0.0 Safari/537.36",
                "https://www.douyin.com/", cancellationToken).ConfigureAwait(false);
            using HttpResponseMessage response = page.Response;
            string text = page.Text;
            // RequestMessage.RequestUri is used when present, with the room URL as fallback, and
            // the result is the base for the extracted candidates.
            string finalUrl = response.RequestMessage?.RequestUri?.ToString() ?? room.Url;
            // One extraction pass over the already-downloaded HTML.
            Extraction.FlvExtractionResult? preferredSelection = _douyinExtractor.ExtractFlvSelectionFromHtml(text);
            List<string> sourceValues = new();
            // When a selection exists, both its main URL and its video URL become inputs to the
            // extractor.
            if (preferredSelection is not null)
            {
                sourceValues.Add(preferredSelection.Url);
                sourceValues.Add(preferredSelection.VideoUrl!);
            }
            // The full HTML is scanned only when there is no selection or the selection has no
            // video URL.
            if (preferredSelection is null || preferredSelection.VideoUrl is null)
            {
                sourceValues.Add(text);
            }
            // Candidates are tagged "douyin-page", allow incomplete URLs, and enforce the host
            // rule only when the context asks for it.
            IReadOnlyList<StreamCandidate> candidates = Extractor.Extract(sourceValues, new Uri(finalUrl),
                new CandidateExtractionOptions(RequireAllowedHost: context.RequireAllowedMediaHost,
                    RequireCompleteUrl: false, SourcePrefix: "douyin-page"));
            // Only playable candidates count toward the diagnostics. Body size is in UTF-8 bytes,
            // so three Chinese characters count as 9.
            return Result(room, candidates, finalUrl, response.StatusCode, TryReadPageTitle(text),
                DiscoveryDiagnosticsFactory.ForPage(text, candidates.Count(candidate => candidate.Playable)),
                System.Text.Encoding.UTF8.GetByteCount(text), preferredSelection);
        }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException exception)
        {
            // The failure keeps the defaults of Failure: status 502 BadGateway and code
            // BrowserCaptureFailed, with the exception message after a Chinese prefix.
            return Failure(room, "抖音页面请求失败：" + exception.Message);
        }
    }

    private static void EnsurePlatform(LiveRoomAddress room)
    {
        // Guards against a coordinator or caller routing another platform's room here.
        if (room.Platform != LivePlatform.Douyin)
            throw new ArgumentException("The Douyin discoverer can only process Douyin rooms.", nameof(room));
    }
}
