using System.Diagnostics;
using NativeAotPlayer.Core.Browser;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.Logging;

namespace NativeAotPlayer.Core.LiveDiscovery;

/// <summary>
/// Plain HTTP discovery behind the stream-session interface, so the router can try it before the
/// browser. It holds no browser and no per-grab state.
/// </summary>
public sealed class HttpFlvDiscoverySession : IFlvStreamSession
{
    private readonly LiveDiscoveryCoordinator _coordinator;
    private readonly AppLogger _logger;
    private readonly DiscoveryContext? _context;

    /// <summary>
    /// A null context uses the coordinator's shared default one.
    /// </summary>
    public HttpFlvDiscoverySession(LiveDiscoveryCoordinator coordinator, AppLogger logger, DiscoveryContext? context)
    {
        _coordinator = coordinator;
        _logger = logger;
        _context = context;
    }

    public string LastBrowserVersion => string.Empty;

    public Task ResetAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// The page title comes with the fetched page at no extra cost, so capturePageTitle changes
    /// nothing. A rate-limited page answers RateLimitExceeded so the router does not fall back to
    /// the browser; the caller's cancellation propagates, the discovery timeout does not.
    /// </summary>
    public async Task<GrabResult> GrabFlvUrlAsync(
        string pageUrl,
        GrabSessionOptions options,
        CancellationToken cancellationToken,
        bool capturePageTitle = false)
    {
        var stopwatch = Stopwatch.StartNew();
        DiscoveryResult result;
        try
        {
            result = await _coordinator.DiscoverAsync(pageUrl, _context, cancellationToken).ConfigureAwait(false);
        }
        catch (PlaybackException exception)
        {
            return Failure(exception.Message, exception.ErrorCode, stopwatch.Elapsed);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failure("HTTP 快速发现超时。", PlaybackErrorCode.BrowserCaptureTimeout, stopwatch.Elapsed);
        }

        var elapsed = stopwatch.Elapsed;
        var diagnostics = new CaptureDiagnostics("http", elapsed, Request: elapsed,
            CandidateResponses: result.Candidates.Count, Markers: result.Diagnostics.Markers);
        if (result.HasRateLimit)
        {
            return new GrabResult(false, null, "平台提示请求过于频繁，请稍后再试。", elapsed,
                PlaybackErrorCode.RateLimitExceeded, Diagnostics: diagnostics with { FallbackReason = "rate-limit" },
                Platform: result.Platform, FinalUrl: result.FinalUrl);
        }

        // The page's own selection counts only where the media policy allows its address.
        var selection = result.PreferredSelection is { } preferred && MediaUrlPolicy.TryValidatePlayable(preferred.Url, out _)
            ? preferred
            : null;
        var flvUrl = selection?.Url ?? result.BestPlayable?.Url;
        if (flvUrl is null)
        {
            // A challenge page is reported as blocked; anything else without a stream falls back
            // to the browser as not found.
            var (code, reason) = result.HasChallenge
                ? (PlaybackErrorCode.BrowserBlocked, "challenge")
                : (PlaybackErrorCode.BrowserStreamNotFound, "no-playable-candidate");
            return new GrabResult(false, null, "HTTP 快速发现未找到可播放的直播流。", elapsed, code,
                Diagnostics: diagnostics with { FallbackReason = reason },
                Platform: result.Platform, FinalUrl: result.FinalUrl);
        }

        _logger.Info("HTTP 快速发现命中直播流：" + _logger.RedactUrl(flvUrl));
        return new GrabResult(true, flvUrl, "已通过 HTTP 快速发现找到直播流。", elapsed,
            FlvSelection: selection, PageTitle: result.RoomTitle, Diagnostics: diagnostics,
            Platform: result.Platform, FinalUrl: result.FinalUrl);
    }

    private static GrabResult Failure(string message, PlaybackErrorCode code, TimeSpan elapsed) =>
        new(false, null, message, elapsed, code, Diagnostics: new CaptureDiagnostics("http", elapsed, FallbackReason: code.ToString()));
}
