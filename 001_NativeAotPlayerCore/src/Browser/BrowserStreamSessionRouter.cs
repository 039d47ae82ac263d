/*
 * Routes each stream grab either straight to the external CDP browser session or first through an
 * optional HTTP discovery session, falling back to the browser when HTTP discovery misses for any
 * reason except a rate limit. The router disposes and resets both sessions, HTTP first, and logs
 * one metrics line per attempt tagged with its source. LastBrowserVersion mirrors the external
 * session's value after each browser capture.
 */
using NativeAotPlayer.Core.Logging;

namespace NativeAotPlayer.Core.Browser;

public sealed class BrowserStreamSessionRouter : IFlvStreamSession
{
    private readonly IFlvStreamSession _externalSession;
    private readonly IFlvStreamSession? _httpDiscoverySession;
    private readonly AppLogger _logger;

    public BrowserStreamSessionRouter(
        IFlvStreamSession externalSession,
        AppLogger logger,
        IFlvStreamSession? httpDiscoverySession = null)
    {
        _externalSession = externalSession;
        _logger = logger;
        _httpDiscoverySession = httpDiscoverySession;
    }

    /// <summary>
    /// Set only by external captures, so it keeps its previous value (null before any) when HTTP
    /// discovery succeeds.
    /// </summary>
    public string? LastBrowserVersion { get; private set; }

    public async Task<GrabResult> GrabFlvUrlAsync(
        string pageUrl,
        GrabSessionOptions options,
        CancellationToken cancellationToken,
        bool capturePageTitle = false)
    {
        // Choosing ExternalCdp skips HTTP discovery entirely, even when that session was supplied.
        if (options.BrowserEngine == BrowserEngine.ExternalCdp)
        {
            var externalResult = await CaptureExternalAsync(
                pageUrl,
                options,
                cancellationToken,
                capturePageTitle);
            LogCaptureMetrics("external-cdp", externalResult);
            return externalResult;
        }

        if (_httpDiscoverySession is not null)
        {
            var httpResult = await _httpDiscoverySession.GrabFlvUrlAsync(
                pageUrl,
                options,
                cancellationToken,
                capturePageTitle);
            LogCaptureMetrics("http", httpResult);
            if (httpResult.Success)
            {
                return httpResult;
            }

            // A rate-limit result ends the grab without a browser attempt; any other failure falls
            // through to the browser.
            if (httpResult.ErrorCode == PlaybackErrorCode.RateLimitExceeded)
            {
                _logger.Info("HTTP 快速发现阻止浏览器回退：" + httpResult.Message);
                return httpResult;
            }

            _logger.Info("HTTP 快速发现未命中，继续使用外部 CDP 浏览器抓取：" + httpResult.Message);
        }

        // Reached both when no HTTP session was given and after an HTTP miss; in the second case
        // one grab logs two metrics lines.
        var result = await CaptureExternalAsync(
            pageUrl,
            options,
            cancellationToken,
            capturePageTitle);
        LogCaptureMetrics("external-cdp", result);
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        // The HTTP session is disposed before the external one, in the same order ResetAsync uses.
        if (_httpDiscoverySession is not null)
        {
            await _httpDiscoverySession.DisposeAsync();
        }
        await _externalSession.DisposeAsync();
    }

    public async Task ResetAsync()
    {
        if (_httpDiscoverySession is not null)
        {
            await _httpDiscoverySession.ResetAsync();
        }

        await _externalSession.ResetAsync();
    }

    private async Task<GrabResult> CaptureExternalAsync(
        string pageUrl,
        GrabSessionOptions options,
        CancellationToken cancellationToken,
        bool capturePageTitle)
    {
        var result = await _externalSession.GrabFlvUrlAsync(
            pageUrl,
            options,
            cancellationToken,
            capturePageTitle);
        // Copied after every external grab that returns, whether it succeeded or not.
        LastBrowserVersion = _externalSession.LastBrowserVersion;
        return result;
    }

    private void LogCaptureMetrics(string source, GrabResult result)
    {
        // Without diagnostics only success and total duration are logged; with them, each null
        // phase timing formats as empty text and a missing fallback reason prints "none".
        var diagnostics = result.Diagnostics;
        if (diagnostics is null)
        {
            _logger.Info($"抓流指标 source={source}, success={result.Success}, durationMs={result.Duration.TotalMilliseconds:F0}。");
            return;
        }

        _logger.Info(
            $"抓流指标 source={source}, success={result.Success}, " +
            $"durationMs={result.Duration.TotalMilliseconds:F0}, " +
            $"requestMs={diagnostics.Request?.TotalMilliseconds:F0}, " +
            $"browserStartupMs={diagnostics.BrowserStartup?.TotalMilliseconds:F0}, " +
            $"cdpConnectMs={diagnostics.CdpConnect?.TotalMilliseconds:F0}, " +
            $"navigationMs={diagnostics.Navigation?.TotalMilliseconds:F0}, " +
            $"responseWaitMs={diagnostics.ResponseWait?.TotalMilliseconds:F0}, " +
            $"responseBodyMs={diagnostics.ResponseBody?.TotalMilliseconds:F0}, " +
            $"extractionMs={diagnostics.Extraction?.TotalMilliseconds:F0}, " +
            $"candidates={diagnostics.CandidateResponses}, " +
            $"bodyRetries={diagnostics.BodyReadRetries}, " +
            $"fallback={diagnostics.FallbackReason ?? "none"}。");
    }
}
