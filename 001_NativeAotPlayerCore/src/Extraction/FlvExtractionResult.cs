/*
 * Holds an extracted stream URL plus optional video data, and derives host, path, an audio-only
 * flag and a masked query display from the main Url. Each derived property builds a new Uri from
 * Url, so a relative or malformed Url throws when any of them is read.
 */
namespace NativeAotPlayer.Core.Extraction;

public sealed record FlvExtractionResult(
    string Url,
    string SelectionPath,
    string? VideoUrl = null,
    string? VideoSelectionPath = null,
    IReadOnlyList<string>? VideoCandidates = null)
{
    public Uri Uri => new(Url);

    public string Host => Uri.Host;

    public string Path => Uri.AbsolutePath;

    /// <summary>
    /// True when a pair named only_audio, in any case, has the decoded value 1. A bare "only_audio"
    /// gives false because Split with a limit of 2 yields one part.
    /// </summary>
    public bool IsAudioOnly => Uri.Query
        .TrimStart('?')
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(part => part.Split('=', 2))
        .Any(parts =>
            parts.Length == 2 &&
            string.Equals(parts[0], "only_audio", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Uri.UnescapeDataString(parts[1]), "1", StringComparison.OrdinalIgnoreCase));

    public string QueryParameters => FormatQueryParameters(Uri.Query);

    private static string FormatQueryParameters(string query)
    {
        var parts = query
            .TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries);

        // An empty query or a lone "?" leaves no parts, so a fixed placeholder text is returned.
        if (parts.Length == 0)
        {
            return "无";
        }

        return string.Join("&", parts.Select(FormatQueryPart));
    }

    private static string FormatQueryPart(string part)
    {
        var separatorIndex = part.IndexOf('=');
        if (separatorIndex < 0)
        {
            return part;
        }

        var name = part[..separatorIndex];
        var value = part[(separatorIndex + 1)..];
        // Only the name decides masking, and a shown value stays escaped. For example,
        // "auth_sig=x" becomes "auth_sig=<redacted>".
        return IsSensitiveParameter(name) ? $"{name}=<redacted>" : $"{name}={value}";
    }

    private static bool IsSensitiveParameter(string name)
    {
        // Substring checks catch names such as "signature", while "key" and "t_id" must match
        // exactly, so "apikey" stays visible.
        return
            name.Contains("sign", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("token", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("auth", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "key", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "t_id", StringComparison.OrdinalIgnoreCase);
    }
}
