using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NativeAotPlayer.Core.Extraction;

namespace NativeAotPlayer.Core.LiveDiscovery;

/// <summary>
/// RequireAllowedHost drops every address MediaUrlPolicy refuses; RequireCompleteUrl keeps only
/// absolute addresses, so nothing is resolved against the page; SourcePrefix starts every Id and
/// Source.
/// </summary>
public sealed record CandidateExtractionOptions(bool RequireAllowedHost, bool RequireCompleteUrl, string SourcePrefix);

/// <summary>
/// Finds stream addresses in plain URL strings or in page HTML/JSON, escaped JSON included, and
/// classifies them. The result is ordered best first, because DiscoveryResult.BestPlayable takes
/// the first playable entry.
/// </summary>
public sealed partial class CandidateExtractor
{
    [GeneratedRegex(@"(?:https?|wss?)://[^\s""'`<>\\]+", RegexOptions.IgnoreCase)]
    private static partial Regex AbsoluteUrlRegex();

    /// <summary>A quoted or attribute value that is a relative path to an .flv or .m3u8 file.</summary>
    [GeneratedRegex(@"(?<=[""'=])(?![a-z]+:)[\w\-./%]+\.(?:flv|m3u8)(?:\?[^\s""'`<>\\]*)?", RegexOptions.IgnoreCase)]
    private static partial Regex RelativeMediaRegex();

    /// <summary>Quality suffix in a stream file name, e.g. stream-1_or4.flv or stream-1_hd.m3u8.</summary>
    [GeneratedRegex(@"_(or\d*|origin|uhd|hd|sd|ld)(?=[._/?&]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex QualitySuffixRegex();

    public IReadOnlyList<StreamCandidate> Extract(IEnumerable<string?> values, Uri baseUri, CandidateExtractionOptions options)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentNullException.ThrowIfNull(options);
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<(Uri Uri, StreamProtocol Protocol, string Source)> found = new();
        foreach (string? value in values)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            string text = DouyinFlvExtractor.Unescape(value).Trim();
            // A value without spaces or markup is one address; anything else is a page to scan.
            bool plain = text.IndexOfAny([' ', '\t', '\n', '<', '{', '"']) < 0;
            IEnumerable<string> addresses = plain
                ? [text]
                : AbsoluteUrlRegex().Matches(text).Concat(RelativeMediaRegex().Matches(text)).Select(match => match.Value);
            foreach (string address in addresses)
            {
                Uri? uri;
                bool parsed = options.RequireCompleteUrl
                    ? Uri.TryCreate(address, UriKind.Absolute, out uri)
                    : Uri.TryCreate(baseUri, address, out uri);
                if (!parsed || uri is null || !seen.Add(uri.AbsoluteUri)) continue;
                StreamProtocol protocol = Classify(uri);
                if (protocol == StreamProtocol.Unknown) continue;
                if (options.RequireAllowedHost && !MediaUrlPolicy.IsAllowedPlayable(uri)) continue;
                found.Add((uri, protocol, options.SourcePrefix + (plain ? ":url" : ":page")));
            }
        }

        // OrderBy is stable, so equal candidates keep the order they were found in.
        return found
            .Select(item => (item.Uri, item.Protocol, item.Source, Score: Score(item.Uri, item.Protocol)))
            .OrderByDescending(item => IsPlayable(item.Protocol))
            .ThenByDescending(item => item.Score)
            .Select((item, index) => new StreamCandidate(
                $"{options.SourcePrefix}-{index + 1}",
                item.Uri.AbsoluteUri,
                item.Protocol,
                IsPlayable(item.Protocol),
                item.Protocol == StreamProtocol.Hls ? StreamLatencyTier.Standard : StreamLatencyTier.Low,
                item.Score,
                item.Source))
            .ToList();
    }

    /// <summary>Unknown for every address that does not look like a stream.</summary>
    private static StreamProtocol Classify(Uri uri)
    {
        string url = uri.AbsoluteUri;
        bool flv = url.Contains(".flv", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("format=flv", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("flv_pull", StringComparison.OrdinalIgnoreCase);
        bool hls = url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("pull-hls", StringComparison.OrdinalIgnoreCase);
        if (uri.Scheme is "ws" or "wss") return flv || hls ? StreamProtocol.WebSocket : StreamProtocol.Unknown;
        if (uri.AbsolutePath.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase)) return StreamProtocol.LlsSdp;
        if (uri.Scheme is not ("http" or "https")) return StreamProtocol.Unknown;
        if (flv) return StreamProtocol.HttpFlv;
        return hls ? StreamProtocol.Hls : StreamProtocol.Unknown;
    }

    /// <summary>The player opens HTTP-FLV and HLS addresses.</summary>
    private static bool IsPlayable(StreamProtocol protocol) =>
        protocol is StreamProtocol.HttpFlv or StreamProtocol.Hls;

    /// <summary>
    /// FLV ranks above HLS above the rest; within a protocol the file name's quality suffix
    /// (origin above uhd, hd, sd, ld; none counts as hd) raises the score and only_audio=1 lowers it
    /// below every video address of that protocol.
    /// </summary>
    private static int Score(Uri uri, StreamProtocol protocol)
    {
        int score = protocol switch { StreamProtocol.HttpFlv => 300, StreamProtocol.Hls => 200, _ => 100 };
        if (new FlvExtractionResult(uri.AbsoluteUri, string.Empty).IsAudioOnly) return score;
        Match suffix = QualitySuffixRegex().Match(uri.AbsolutePath);
        string quality = suffix.Success ? suffix.Groups[1].Value.ToLowerInvariant() : "hd";
        return score + 10 * (quality switch
        {
            "uhd" => 5,
            "hd" => 4,
            "sd" => 3,
            "ld" => 2,
            _ => 6
        });
    }
}
