using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NativeAotPlayer.Core.LiveDiscovery;

/// <summary>Public entry point for protocol-first platform discovery.</summary>
public sealed class LiveDiscoveryCoordinator
{
    private readonly IReadOnlyDictionary<LivePlatform, IPlatformDiscoverer> _discoverers;

    public LiveDiscoveryCoordinator(IEnumerable<IPlatformDiscoverer> discoverers)
    {
        ArgumentNullException.ThrowIfNull(discoverers);
        // When several discoverers share a platform, the last one registered wins instead of
        // throwing on a duplicate key.
        _discoverers = discoverers.GroupBy(discoverer => discoverer.Platform)
            .ToDictionary(group => group.Key, group => group.Last());
    }

    /// <summary>
    /// Builds the default set, sharing one extractor across all discoverers; a null extractor gets
    /// a fresh default one. Its priority makes a bare null argument pick this constructor.
    /// </summary>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public LiveDiscoveryCoordinator(CandidateExtractor? extractor = null)
    {
        CandidateExtractor candidateExtractor = extractor ?? new CandidateExtractor();
        // ToDictionary throws if two of these ever report the same platform, unlike the grouping
        // constructor.
        _discoverers = new IPlatformDiscoverer[]
        {
            // The default registration contains only Taobao, Douyin, Kuaishou,
            // and Xiaohongshu discoverers. Custom sets can be injected through the other constructor.
            new DouyinDiscoverer(candidateExtractor),
            new TaobaoDiscoverer(candidateExtractor),
            new XiaohongshuDiscoverer(candidateExtractor),
            new KuaishouDiscoverer(candidateExtractor)
        }.ToDictionary(discoverer => discoverer.Platform);
    }

    /// <summary>
    /// Returns a copy, so callers cannot alter the registered set.
    /// </summary>
    public IReadOnlyCollection<IPlatformDiscoverer> Discoverers => _discoverers.Values.ToArray();

    /// <summary>Discover from a raw URL, never launching a browser.</summary>
    public Task<DiscoveryResult> DiscoverAsync(string roomUrl, DiscoveryContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // Invalid input becomes a PlaybackException with the InvalidPageUrl code, the same kind
        // thrown for an unsupported platform.
        if (!LiveRoomUrlParser.TryParse(roomUrl, out LiveRoomAddress room))
            throw new PlaybackException("请输入有效的 HTTP/HTTPS 直播页地址。", PlaybackErrorCode.InvalidPageUrl);
        return DiscoverAsync(room, context, cancellationToken);
    }

    /// <summary>Discover from a pre-parsed address and a shared request context.</summary>
    public Task<DiscoveryResult> DiscoverAsync(LiveRoomAddress room, DiscoveryContext? context = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(room);
        if (!_discoverers.TryGetValue(room.Platform, out IPlatformDiscoverer? discoverer))
            throw new PlaybackException($"暂不支持 {room.Platform} 直播平台。", PlaybackErrorCode.InvalidPageUrl);
        // A null context falls back to the shared default one.
        return discoverer.DiscoverAsync(room, context ?? DiscoveryContext.Default, cancellationToken);
    }

    /// <summary>
    /// Only PlaybackException is turned into a failed tuple; cancellation and other exceptions
    /// still propagate.
    /// </summary>
    public async Task<(bool Success, DiscoveryResult? Result)> TryDiscoverAsync(string roomUrl,
        DiscoveryContext? context = null, CancellationToken cancellationToken = default)
    {
        try
        {
            return (true, await DiscoverAsync(roomUrl, context, cancellationToken).ConfigureAwait(false));
        }
        catch (PlaybackException)
        {
            return (false, null);
        }
    }
}
