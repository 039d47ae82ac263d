using System.Net;

namespace NativeAotPlayer.Core.LiveDiscovery;

/// <summary>
/// What every discoverer shares for one or more discoveries: the HTTP client, whether stream hosts
/// must pass MediaUrlPolicy, and the time one discovery may take.
/// </summary>
public sealed class DiscoveryContext
{
    public DiscoveryContext(HttpClient client)
    {
        Client = client;
    }

    /// <summary>One shared client for the whole process, with cookies off and decompression on.</summary>
    public static DiscoveryContext Default { get; } = new(new HttpClient(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        UseCookies = false,
        AllowAutoRedirect = true
    }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan });

    public HttpClient Client { get; }

    public bool RequireAllowedMediaHost { get; } = true;

    public TimeSpan Timeout { get; } = TimeSpan.FromSeconds(15);

    /// <summary>Linked to the caller's token and cancelled after Timeout.</summary>
    public CancellationTokenSource CreateTimeoutSource(CancellationToken cancellationToken)
    {
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(Timeout);
        return source;
    }
}
