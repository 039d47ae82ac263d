/*
 * Tests that the HTTP discovery session pulls the FLV address, page title and platform out of a
 * room page, and that pages without a stream fail with particular error codes. Each test starts a
 * LocalRoomServer that serves one fixed page over TLS on loopback. It then gives the session a
 * DiscoveryContext whose HttpClient sends every request to that server, so the room URL's host is
 * never resolved. The server has to exist before Context is read, because Context connects to the
 * listener's port.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.LiveDiscovery;
using NativeAotPlayer.Core.Logging;

namespace NativeAotPlayer.Tests;

public class HttpFlvDiscoverySessionTests
{
    /// <summary>
    /// Only the URL's host and path matter to the session; the connection itself always goes to the
    /// local server.
    /// </summary>
    internal const string RoomUrl = "https://live.douyin.com/123456";
    /// <summary>
    /// The expected address is the one embedded in RoomPage with its JSON escapes undone: each
    /// backslash-slash becomes a slash and the escaped ampersand becomes a literal one.
    /// </summary>
    internal const string FlvUrl = "https://pull-flv-l1.douyincdn.com/stage/stream-1_hd.flv?a=1&b=2";
    /// <summary>
    /// The stream address sits in JSON inside a script tag, escaped, so a match against FlvUrl
    /// proves the session decodes the JSON escapes.
    /// </summary>
    internal const string RoomPage = """
        <html><head><title>主播的直播间</title></head><body><script>window.__room={"stream_url":{"flv_pull_url":{"HD1":"https:\/\/pull-flv-l1.douyincdn.com\/stage\/stream-1_hd.flv?a=1\u0026b=2"}}}</script></body></html>
        """;

    [Fact]
    public async Task Http_session_grabs_the_flv_address_from_the_served_room_page()
    {
        using LocalRoomServer server = new(RoomPage);
        await using HttpFlvDiscoverySession session = new(new LiveDiscoveryCoordinator(null), new AppLogger(null), server.Context);

        GrabResult result = await session.GrabFlvUrlAsync(RoomUrl, GrabSessionOptions.Default, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Equal(FlvUrl, result.FlvUrl);
        Assert.Equal(FlvUrl, result.FlvSelection?.Url);
        // Diagnostics records "http" as the source that produced this result.
        Assert.Equal(("主播的直播间", LivePlatform.Douyin, "http"), (result.PageTitle, result.Platform, result.Diagnostics?.Source));
    }

    /// <summary>
    /// Each page holds only a marker text and no stream JSON, so the session must work out the
    /// failure from the page text alone.
    /// </summary>
    [Theory]
    [InlineData("<html>请求过于频繁，请稍后再试</html>", PlaybackErrorCode.RateLimitExceeded)]
    [InlineData("<html>主播暂未开播</html>", PlaybackErrorCode.BrowserStreamNotFound)]
    [InlineData("<html>请完成安全验证</html>", PlaybackErrorCode.BrowserBlocked)]
    public async Task Page_without_a_stream_fails_with_the_code_the_router_reads(string page, PlaybackErrorCode expected)
    {
        using LocalRoomServer server = new(page);
        await using HttpFlvDiscoverySession session = new(new LiveDiscoveryCoordinator(null), new AppLogger(null), server.Context);

        GrabResult result = await session.GrabFlvUrlAsync(RoomUrl, GrabSessionOptions.Default, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Null(result.FlvUrl);
        // The error code, not the message, is what is compared.
        Assert.Equal(expected, result.ErrorCode);
    }
}

/// <summary>
/// Serves one fixed HTML page over TLS with a throwaway self-signed certificate for every request
/// on 127.0.0.1 until disposed. Context's client connects there whatever host a URL names and
/// accepts the certificate; a browser gets there through --host-resolver-rules.
/// </summary>
internal sealed class LocalRoomServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and Port reads the chosen one back.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The certificate is valid from one day before creation to one day after, so small clock
    /// differences don't matter.
    /// </summary>
    private readonly X509Certificate2 _certificate = new CertificateRequest("CN=live.douyin.com", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

    public LocalRoomServer(string page)
    {
        // Start binds the port, so Port and Context are usable only after this.
        _listener.Start();
        // The accept loop runs unawaited and ends when Dispose stops the listener.
        _ = ServeAsync(Encoding.UTF8.GetBytes(page));
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Each read builds a new HttpClient. Its ConnectCallback ignores the requested host and port,
    /// so any URL reaches this server.
    /// </summary>
    public DiscoveryContext Context => new(new HttpClient(new SocketsHttpHandler
    {
        ConnectCallback = async (_, cancellationToken) =>
        {
            Socket socket = new(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(IPAddress.Loopback, Port, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        },
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true }
    }));

    /// <summary>
    /// Stopping the listener makes the pending accept throw, which ends ServeAsync.
    /// </summary>
    public void Dispose() => _listener.Stop();

    private async Task ServeAsync(byte[] page)
    {
        while (true)
        {
            TcpClient client;
            // A SocketException or ObjectDisposedException from the stopped listener ends the loop
            // quietly.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { return; }
            // Clients are answered unawaited, so a slow connection does not hold up the next
            // accept.
            _ = AnswerAsync(client, page);
        }
    }

    private async Task AnswerAsync(TcpClient client, byte[] page)
    {
        using (client)
        {
            try
            {
                using SslStream stream = new(client.GetStream());
                await stream.AuthenticateAsServerAsync(_certificate);
                using StreamReader reader = new(stream, leaveOpen: true);
                // Discards request lines up to the blank line that ends the headers, or up to end
                // of stream. A request body is never read.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                // Content-Length counts the page's UTF-8 bytes, not its characters. Connection:
                // close stops the client from reusing the connection.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(page);
            }
            catch (Exception exception) when (exception is IOException or System.Security.Authentication.AuthenticationException) { }
        }
    }
}
