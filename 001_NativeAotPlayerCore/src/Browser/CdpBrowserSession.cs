/*
 * Opens a live-room page in an installed Chromium-family browser and watches its network traffic
 * to find a playable stream address. A grab runs under a one-at-a-time gate. It starts the browser
 * if none is running, reads the debugging port the browser writes to its profile folder, and opens
 * a tab through the browser's local HTTP endpoint. It then connects that tab's WebSocket, turns on
 * network events, navigates, and reads events until a stream address turns up, the capture times
 * out or the socket closes. CdpConnection pairs each command with its answer by id, and a receive
 * loop queues every other message as an event. The browser process, port and profile folder are
 * shared between grabs, so EnsureBrowserAsync must have set the port before any HTTP call.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using NativeAotPlayer.Core.Extraction;
using NativeAotPlayer.Core.Logging;

namespace NativeAotPlayer.Core.Browser;

/// <summary>
/// Captures the stream address with an installed Chromium-family browser driven over the Chrome
/// DevTools Protocol. The browser starts on the first grab with a temporary profile and stays up
/// between grabs until ResetAsync; each grab works in a tab of its own that is closed afterwards.
/// </summary>
public sealed class CdpBrowserSession : IFlvStreamSession
{
    private readonly BrowserLocator _locator;
    private readonly DouyinFlvExtractor _extractor;
    private readonly AppLogger _logger;
    private readonly IReadOnlyList<string> _extraArguments;
    /// <summary>
    /// Lets one grab or reset run at a time; the browser process, port and profile folder are only
    /// started, replaced or stopped while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Used only for the browser's local DevTools HTTP endpoints on 127.0.0.1.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Null, or the process the current port belongs to; StopBrowserAsync clears it before killing
    /// the process.
    /// </summary>
    private Process? _browser;
    /// <summary>
    /// Read from DevToolsActivePort; SendHttpAsync builds every address from it, so it only means
    /// something once EnsureBrowserAsync has finished.
    /// </summary>
    private int _port;
    /// <summary>
    /// Created on the first start and reused by later restarts (??=); only DisposeAsync deletes it.
    /// </summary>
    private string? _profileDirectory;

    /// <summary>
    /// extraArguments are appended to the browser's command line; the app passes none.
    /// </summary>
    public CdpBrowserSession(
        BrowserLocator locator,
        DouyinFlvExtractor extractor,
        AppLogger logger,
        IReadOnlyList<string>? extraArguments = null)
    {
        _locator = locator;
        _extractor = extractor;
        _logger = logger;
        // Null becomes an empty list, so EnsureBrowserAsync can enumerate it without a check.
        _extraArguments = extraArguments ?? [];
    }

    /// <summary>
    /// The "Browser" field of /json/version from the latest successful start; empty until then.
    /// </summary>
    public string LastBrowserVersion { get; private set; } = string.Empty;

    /// <summary>
    /// Every failure comes back as an unsuccessful GrabResult with its PlaybackErrorCode; only the
    /// caller's cancellation throws.
    /// </summary>
    public async Task<GrabResult> GrabFlvUrlAsync(
        string pageUrl,
        GrabSessionOptions options,
        CancellationToken cancellationToken,
        bool capturePageTitle = false)
    {
        // total covers the whole call, and step is restarted after each phase. A phase that was
        // never reached keeps its null duration, so the diagnostics show how far a failed grab
        // got.
        var total = Stopwatch.StartNew();
        var step = Stopwatch.StartNew();
        TimeSpan? startup = null, connect = null, navigation = null, wait = null;
        var candidates = 0;
        // Null when the parser does not recognise the address; the result then carries no
        // platform.
        LivePlatform? platform = LiveRoomUrlParser.TryParse(pageUrl, out var room) ? room!.Platform : null;
        // Reads the phase timings and the candidate count when it is called, so every result
        // carries the values reached up to that point. FallbackReason is the error code's name on
        // failure and null on success.
        GrabResult Result(bool success, string? flvUrl, string message, PlaybackErrorCode code,
            FlvExtractionResult? selection = null, string? title = null) =>
            new(success, flvUrl, message, total.Elapsed, code, selection, title,
                new CaptureDiagnostics("external-cdp", total.Elapsed, BrowserStartup: startup, CdpConnect: connect,
                    Navigation: navigation, ResponseWait: wait, CandidateResponses: candidates,
                    FallbackReason: success ? null : code.ToString()),
                platform);

        // The wait sits outside the try, so a cancelled wait never reaches the finally that would
        // Release a gate this call does not hold.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A null from the locator becomes a PlaybackException, which the catch below returns
            // as a BrowserNotFound result.
            var browserPath = _locator.Find(options.BrowserPath)
                ?? throw new PlaybackException("未检测到 Chrome 或 Edge 浏览器。", PlaybackErrorCode.BrowserNotFound);
            await EnsureBrowserAsync(browserPath, options, cancellationToken);
            startup = step.Elapsed;
            step.Restart();

            // PUT /json/new opens a blank tab; its JSON answer holds the tab's id and the
            // WebSocket address used next.
            using var target = JsonDocument.Parse(await SendHttpAsync(HttpMethod.Put, "/json/new?about:blank", cancellationToken));
            var targetId = target.RootElement.GetProperty("id").GetString()!;
            // This try begins once targetId is known, so the tab is closed on every path that
            // follows, whether the grab hits, times out or throws.
            try
            {
                await using var tab = new CdpConnection();
                await tab.ConnectAsync(new Uri(target.RootElement.GetProperty("webSocketDebuggerUrl").GetString()!), cancellationToken);
                // Network events are turned on before navigating, so the responses of the page
                // load are reported.
                await tab.SendAsync("Network.enable", cancellationToken);
                connect = step.Elapsed;
                step.Restart();
                // The navigation time covers only the wait for this command's answer. Events that
                // arrive meanwhile wait in the unbounded Events channel and are not lost.
                await tab.SendAsync("Page.navigate", cancellationToken, ("url", pageUrl));
                navigation = step.Elapsed;
                step.Restart();

                // The linked token trips on either the caller's cancellation or CaptureTimeout;
                // the catch filter below tells the two apart.
                using var captureTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                captureTimeout.CancelAfter(options.CaptureTimeout);
                // Request id to URL for room-API responses whose body is read once loadingFinished
                // arrives; it lives for this grab only.
                var roomApiRequests = new Dictionary<string, Uri>(StringComparer.Ordinal);
                try
                {
                    // The loop ends without a hit only when the receive loop completes Events,
                    // that is when the socket closed; that case falls through to
                    // BrowserCaptureFailed.
                    await foreach (var message in tab.Events.Reader.ReadAllAsync(captureTimeout.Token))
                    {
                        // The capture token is passed on, so a slow Network.getResponseBody also
                        // counts against CaptureTimeout.
                        var (flvUrl, selection, isCandidate) = await ReadStreamAsync(tab, message, roomApiRequests, captureTimeout.Token);
                        if (isCandidate) candidates++;
                        if (flvUrl is null) continue;

                        wait = step.Elapsed;
                        // The title is read with the caller's token rather than the capture token,
                        // so a hit found close to the deadline can still carry its title.
                        var title = capturePageTitle ? await ReadTitleAsync(tab, cancellationToken) : null;
                        _logger.Info("浏览器抓流命中直播流：" + _logger.RedactUrl(flvUrl));
                        // Unknown is the code on success; Result leaves FallbackReason null
                        // because success is true.
                        return Result(true, flvUrl, "已通过浏览器抓取到直播流。", PlaybackErrorCode.Unknown, selection, title);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    wait = step.Elapsed;
                    // Responses that looked like room data but held no stream mean the room has
                    // none; no such response at all means the page never got that far.
                    return candidates > 0
                        ? Result(false, null, "页面已加载，但未找到可播放的直播流。", PlaybackErrorCode.BrowserStreamNotFound)
                        : Result(false, null, "等待直播流超时。", PlaybackErrorCode.BrowserCaptureTimeout);
                }

                return Result(false, null, "浏览器调试连接已断开。", PlaybackErrorCode.BrowserCaptureFailed);
            }
            finally
            {
                // Closing the tab also stops the page's own download of the stream.
                try
                {
                    // CancellationToken.None lets the tab close even after the caller cancelled.
                    // An HTTP failure here is only logged, so it does not replace the grab's
                    // result.
                    await SendHttpAsync(HttpMethod.Get, "/json/close/" + targetId, CancellationToken.None);
                }
                catch (HttpRequestException exception)
                {
                    _logger.Error("关闭浏览器标签页失败。", exception);
                }
            }
        }
        catch (PlaybackException exception)
        {
            // Raised by the locator, by browser startup, or by a DevTools command that answered
            // with an error.
            return Result(false, null, exception.Message, exception.ErrorCode);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Catches other failures, such as a WebSocketException from a dropped connection or
            // malformed JSON, and any OperationCanceledException that did not come from the
            // caller; the caller's own cancellation is rethrown.
            _logger.Error("浏览器抓流失败。", exception);
            return Result(false, null, "浏览器抓流失败：" + exception.Message, PlaybackErrorCode.BrowserCaptureFailed);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Waits for a running grab to finish, then kills the browser. The next grab starts a new one
    /// with the same profile folder. This wait cannot be cancelled.
    /// </summary>
    public async Task ResetAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopBrowserAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the browser first, so its profile folder is deleted only after the process has
        // exited.
        await ResetAsync();
        if (_profileDirectory is not null)
        {
            try
            {
                Directory.Delete(_profileDirectory, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.Error("浏览器临时配置目录删除失败。", exception);
            }
        }
        _http.Dispose();
        _gate.Dispose();
    }

    /// <summary>
    /// A stream address found in a response URL wins at once; a room-API response is read once it
    /// has finished loading and its body goes to the Douyin extractor. IsCandidate marks a response
    /// the filter kept.
    /// </summary>
    private async Task<(string? FlvUrl, FlvExtractionResult? Selection, bool IsCandidate)> ReadStreamAsync(
        CdpConnection tab,
        JsonElement message,
        Dictionary<string, Uri> roomApiRequests,
        CancellationToken cancellationToken)
    {
        // Every message in Events has a "method" property, because the receive loop queues only
        // such messages.
        switch (message.GetProperty("method").GetString())
        {
            case "Network.responseReceived":
                // A response the filter does not keep gives (null, null, false), so it is not
                // counted as a candidate.
                if (!BrowserResponseFilter.TryReadCandidateResponse(message, out var requestId, out var uri)) break;
                // A response whose own URL is an allowed playable address is a hit straight away,
                // with no Selection.
                if (MediaUrlPolicy.IsAllowedPlayable(uri!)) return (uri!.AbsoluteUri, null, true);
                // The body is not ready yet, so the URL is kept until that request's
                // loadingFinished event arrives.
                roomApiRequests[requestId] = uri!;
                return (null, null, true);
            case "Network.loadingFinished":
                var finishedId = message.GetProperty("params").GetProperty("requestId").GetString()!;
                // Remove means each body is read at most once; loadingFinished for any other
                // request is ignored.
                if (!roomApiRequests.Remove(finishedId, out var roomApiUri)) break;
                JsonElement body;
                try
                {
                    // Only an error answer is caught here. A dropped connection fails the command
                    // with a WebSocketException, which goes up to GrabFlvUrlAsync and becomes
                    // BrowserCaptureFailed.
                    body = await tab.SendAsync("Network.getResponseBody", cancellationToken, ("requestId", finishedId));
                }
                catch (PlaybackException exception)
                {
                    // The browser may already have dropped the body; the capture goes on.
                    _logger.Info("读取页面响应失败：" + exception.Message);
                    break;
                }
                var text = body.GetProperty("body").GetString() ?? string.Empty;
                // When base64Encoded is true, the body arrives as base64 and is decoded as UTF-8
                // text.
                if (body.TryGetProperty("base64Encoded", out var encoded) && encoded.GetBoolean())
                {
                    text = Encoding.UTF8.GetString(Convert.FromBase64String(text));
                }
                // ExtractFlvSelectionFromResponse reads only the response's Body, so the other
                // CapturedResponse fields do not affect what is chosen.
                var selection = _extractor.ExtractFlvSelectionFromResponse(
                    new CapturedResponse(roomApiUri.AbsoluteUri, roomApiUri.Host, 200, text));
                // IsCandidate stays false here because this response was already counted when it
                // was received.
                if (selection is not null && MediaUrlPolicy.TryValidatePlayable(selection.Url, out _))
                    return (selection.Url, selection, false);
                break;
        }
        return (null, null, false);
    }

    private async Task<string?> ReadTitleAsync(CdpConnection tab, CancellationToken cancellationToken)
    {
        try
        {
            var result = await tab.SendAsync("Runtime.evaluate", cancellationToken, ("expression", "document.title"));
            // The value is missing when the expression gives nothing back; a blank title also
            // becomes null.
            var title = result.GetProperty("result").TryGetProperty("value", out var value) ? value.GetString() : null;
            return string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        }
        catch (PlaybackException exception)
        {
            _logger.Info("读取页面标题失败：" + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Port 0 lets the browser take a free debugging port, which it writes to DevToolsActivePort in
    /// the profile folder.
    /// </summary>
    private async Task EnsureBrowserAsync(string browserPath, GrabSessionOptions options, CancellationToken cancellationToken)
    {
        // A running browser is reused. One that has exited is cleaned up by StopBrowserAsync and
        // started again.
        if (_browser is { HasExited: false }) return;
        await StopBrowserAsync();
        _profileDirectory ??= Path.Combine(Path.GetTempPath(), "cdp-profile-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_profileDirectory);
        var portFile = Path.Combine(_profileDirectory, "DevToolsActivePort");
        // Removes the port file left by an earlier start, so the loop below waits for the new
        // browser's port; a missing file is not an error.
        File.Delete(portFile);

        var startInfo = new ProcessStartInfo(browserPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Port 0 together with --user-data-dir makes the browser write its chosen port into the
        // profile folder. The other switches turn off first-run pages, the GPU and background
        // traffic.
        foreach (var argument in (string[])[
            "--remote-debugging-port=0", "--user-data-dir=" + _profileDirectory, "--no-first-run",
            "--no-default-browser-check", "--disable-gpu", "--disable-background-networking",
            "--disable-component-update", "--disable-sync"])
        {
            startInfo.ArgumentList.Add(argument);
        }
        if (options.Headless) startInfo.ArgumentList.Add("--headless=new");
        foreach (var argument in _extraArguments) startInfo.ArgumentList.Add(argument);
        // about:blank goes last, as the page the browser opens at start.
        startInfo.ArgumentList.Add("about:blank");
        try
        {
            // A null from Process.Start and a Win32Exception (for example when the file cannot be
            // run) both become BrowserStartupFailed.
            _browser = Process.Start(startInfo)
                ?? throw new PlaybackException("浏览器进程未能启动。", PlaybackErrorCode.BrowserStartupFailed);
        }
        catch (Win32Exception exception)
        {
            throw new PlaybackException("浏览器启动失败：" + exception.Message, exception, PlaybackErrorCode.BrowserStartupFailed);
        }
        // The browser's own log output is drained and dropped so its pipes never fill.
        _browser.OutputDataReceived += static (_, _) => { };
        _browser.ErrorDataReceived += static (_, _) => { };
        // Reading the output needs the redirection set in startInfo above.
        _browser.BeginOutputReadLine();
        _browser.BeginErrorReadLine();

        try
        {
            var waited = Stopwatch.StartNew();
            // Polls every 100 ms. With a 10 s BrowserStartupTimeout that is about 100 tries. An
            // exited browser is reported before the timeout is checked.
            while (!TryReadPort(portFile, out _port))
            {
                if (_browser.HasExited)
                    throw new PlaybackException("浏览器启动后立即退出。", PlaybackErrorCode.BrowserStartupFailed);
                if (waited.Elapsed > options.BrowserStartupTimeout)
                    throw new PlaybackException("等待浏览器调试端口超时。", PlaybackErrorCode.BrowserConnectionTimeout);
                // The caller's cancellation throws here and reaches the catch below, which stops
                // the half-started browser.
                await Task.Delay(100, cancellationToken);
            }

            // Also shows that the endpoint answers on the port just read.
            using var version = JsonDocument.Parse(await SendHttpAsync(HttpMethod.Get, "/json/version", cancellationToken));
            LastBrowserVersion = version.RootElement.GetProperty("Browser").GetString() ?? string.Empty;
            _logger.Info("浏览器已启动：" + LastBrowserVersion);
        }
        catch
        {
            // A browser that never became reachable is not kept for the next grab.
            await StopBrowserAsync();
            // A PlaybackException rethrown here becomes a failed result in GrabFlvUrlAsync.
            throw;
        }
    }

    /// <summary>
    /// The browser writes the port on the first line and a browser path on the second. Requiring
    /// more than one line rejects a file still being written: a file holding only "5" gives one
    /// line and returns false. A missing file throws an IOException, which also returns false.
    /// </summary>
    private static bool TryReadPort(string portFile, out int port)
    {
        port = 0;
        try
        {
            // The file may still be half written, so only a whole first line counts.
            var lines = File.ReadAllLines(portFile);
            return lines.Length > 1 && int.TryParse(lines[0], out port) && port > 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private async Task StopBrowserAsync()
    {
        // The field is cleared first, so even a failed kill leaves no stale process for
        // EnsureBrowserAsync to reuse.
        var browser = _browser;
        _browser = null;
        if (browser is null) return;
        try
        {
            if (!browser.HasExited)
            {
                // entireProcessTree also ends the helper processes the browser started.
                browser.Kill(entireProcessTree: true);
                await browser.WaitForExitAsync();
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            _logger.Error("关闭浏览器失败。", exception);
        }
        finally
        {
            // The handle is disposed on every path, including a failed kill.
            browser.Dispose();
        }
    }

    private async Task<string> SendHttpAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{_port}{path}");
        using var response = await _http.SendAsync(request, cancellationToken);
        // A non-2xx answer throws HttpRequestException. In a grab it becomes BrowserCaptureFailed;
        // when a tab is closed it is only logged.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// One DevTools WebSocket: commands get their answer by id, events queue in Events, and a
    /// closed socket fails every waiting command and completes Events.
    /// </summary>
    private sealed class CdpConnection : IAsyncDisposable
    {
        private readonly ClientWebSocket _socket = new();
        /// <summary>
        /// Command id to waiting answer; SendAsync removes its entry when the wait ends, however it
        /// ends.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
        /// <summary>
        /// Cancelled by DisposeAsync to break the receive loop out of ReceiveAsync.
        /// </summary>
        private readonly CancellationTokenSource _closing = new();
        /// <summary>
        /// Stays completed until ConnectAsync starts the loop.
        /// </summary>
        private Task _receiveLoop = Task.CompletedTask;
        /// <summary>
        /// Interlocked.Increment makes the first id 1 and keeps ids unique across concurrent sends.
        /// </summary>
        private int _nextId;

        /// <summary>
        /// Unbounded, so the receive loop never waits on a slow reader; events pile up until
        /// GrabFlvUrlAsync reads them.
        /// </summary>
        public Channel<JsonElement> Events { get; } = Channel.CreateUnbounded<JsonElement>();

        public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            await _socket.ConnectAsync(uri, cancellationToken);
            // Not awaited here; DisposeAsync awaits it.
            _receiveLoop = ReceiveLoopAsync();
        }

        /// <summary>
        /// Returns the command's "result"; an "error" answer throws PlaybackException with
        /// BrowserCaptureFailed.
        /// </summary>
        public async Task<JsonElement> SendAsync(
            string method,
            CancellationToken cancellationToken,
            params (string Name, string Value)[] parameters)
        {
            // The answer is registered before sending, so a reply that arrives at once still finds
            // it.
            var id = Interlocked.Increment(ref _nextId);
            // RunContinuationsAsynchronously keeps the caller's continuation off the receive loop,
            // so the loop goes on reading while the caller works.
            var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = answer;
            // A command sent after the connection dropped would otherwise wait for ever.
            if (_receiveLoop.IsCompleted) answer.TrySetException(new WebSocketException("浏览器调试连接已断开。"));
            var buffer = new ArrayBufferWriter<byte>();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteNumber("id", id);
                writer.WriteString("method", method);
                writer.WriteStartObject("params");
                // Every parameter is written as a JSON string; the commands used here take only
                // string values.
                foreach (var (name, value) in parameters) writer.WriteString(name, value);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            await _socket.SendAsync(buffer.WrittenMemory, WebSocketMessageType.Text, true, cancellationToken);
            // If the token trips, for example when CaptureTimeout fires during
            // Network.getResponseBody, the wait ends with a cancellation; a later answer for this
            // id finds no entry and is dropped.
            using var registration = cancellationToken.Register(() => answer.TrySetCanceled(cancellationToken));
            try
            {
                return await answer.Task;
            }
            finally
            {
                // Removed on every outcome, so _pending holds only commands still waiting.
                _pending.TryRemove(id, out _);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling ends ReceiveAsync, and the loop swallows that exception. Awaiting the
            // loop makes sure it has finished before the socket is disposed.
            _closing.Cancel();
            await _receiveLoop;
            _socket.Dispose();
            _closing.Dispose();
        }

        private async Task ReceiveLoopAsync()
        {
            // Reads in 64 KiB pieces. A longer message spans several reads and is put together in
            // the memory stream until EndOfMessage.
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var received = await _socket.ReceiveAsync(buffer, _closing.Token);
                    // A close frame ends the loop, and the finally then completes Events.
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage) continue;

                    JsonElement root;
                    // Clone keeps the element valid after the JsonDocument that holds it is
                    // disposed.
                    using (var document = JsonDocument.Parse(message.ToArray())) root = document.RootElement.Clone();
                    // Empties the stream for the next message.
                    message.SetLength(0);
                    // Answers carry an id; an answer whose sender has already stopped waiting
                    // finds no entry and is dropped. Events carry a method and no id.
                    if (root.TryGetProperty("id", out var id) && _pending.TryGetValue(id.GetInt32(), out var answer))
                    {
                        if (root.TryGetProperty("error", out var error))
                            answer.TrySetException(new PlaybackException("浏览器调试命令失败：" + error.GetRawText(), PlaybackErrorCode.BrowserCaptureFailed));
                        else
                            answer.TrySetResult(root.GetProperty("result"));
                    }
                    else if (root.TryGetProperty("method", out _))
                    {
                        // Succeeds unless Events has already been completed.
                        Events.Writer.TryWrite(root);
                    }
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or WebSocketException or JsonException)
            {
            }
            finally
            {
                // Runs on a close frame, on cancellation by DisposeAsync, on a socket error and on
                // malformed JSON. Completing Events ends the read loop in GrabFlvUrlAsync, which
                // then reports a lost connection.
                Events.Writer.TryComplete();
                // Fails the commands still waiting; commands sent later are failed by the
                // IsCompleted check in SendAsync.
                foreach (var answer in _pending.Values)
                    answer.TrySetException(new WebSocketException("浏览器调试连接已断开。"));
            }
        }
    }
}
