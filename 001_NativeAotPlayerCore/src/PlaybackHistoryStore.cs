/*
 * Keeps a per-account list of recently played HTTP/HTTPS URLs in one indented JSON file, using
 * source-generated serialization. Each public call re-reads the file inside a single lock, so
 * nothing is cached between calls. AddOrUpdate changes the loaded dictionary and writes the whole
 * file back. Account names and URLs are normalized first, so account lookups ignore case and
 * surrounding spaces, and repeat plays of a URL merge into one entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core;

public sealed class PlaybackHistoryStore
{
    /// <summary>
    /// Caps both how many entries are stored per account and how many Load returns.
    /// </summary>
    public const int MaxEntriesPerAccount = 6;

    private readonly string _path;
    public string StoragePath => _path;
    /// <summary>
    /// Serializes every read-modify-write cycle on the file that goes through this instance.
    /// </summary>
    private readonly object _sync = new();

    public PlaybackHistoryStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "belvoDex",
            "playback-history.json");
    }

    public IReadOnlyList<PlaybackHistoryEntry> Load(string accountName)
    {
        var account = NormalizeAccountName(accountName);
        lock (_sync)
        {
            // Sorting by LastPlayedAtUtc makes the result independent of the stored order, and an
            // unknown account yields an empty array rather than null.
            return LoadFile().Accounts.TryGetValue(account, out var entries)
                ? entries.OrderByDescending(entry => entry.LastPlayedAtUtc).Take(MaxEntriesPerAccount).ToArray()
                : [];
        }
    }

    public void AddOrUpdate(string accountName, string name, string url, DateTime? playedAtUtc = null)
    {
        var accountKey = NormalizeAccountName(accountName);
        var entryName = string.IsNullOrWhiteSpace(name) ? "直播音频" : name.Trim();
        var normalizedUrl = NormalizeUrl(url);
        var eventTime = playedAtUtc ?? DateTime.UtcNow;
        lock (_sync)
        {
            var file = LoadFile();
            var entries = GetOrCreateAccount(file.Accounts, accountKey);
            var existingIndex = entries.FindIndex(entry => string.Equals(entry.Url, normalizedUrl, StringComparison.OrdinalIgnoreCase));
            var playCount = existingIndex >= 0 ? entries[existingIndex].PlayCount + 1 : 1;
            // An existing entry keeps its Id and gains one play, while its name and time are
            // replaced by this call's values.
            var updated = new PlaybackHistoryEntry(
                existingIndex >= 0 ? entries[existingIndex].Id : Guid.NewGuid().ToString("N"),
                entryName,
                normalizedUrl,
                eventTime,
                playCount);
            // Removing and then inserting at index 0 moves a replayed URL to the front. With six
            // entries already stored, a new seventh URL pushes the entry at index 6 out.
            if (existingIndex >= 0) entries.RemoveAt(existingIndex);
            entries.Insert(0, updated);
            if (entries.Count > MaxEntriesPerAccount) entries.RemoveRange(MaxEntriesPerAccount, entries.Count - MaxEntriesPerAccount);
            SaveFile(file);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            // Deleting the single file clears the history of every account at once.
            if (File.Exists(_path)) File.Delete(_path);
        }
    }

    private static List<PlaybackHistoryEntry> GetOrCreateAccount(Dictionary<string, List<PlaybackHistoryEntry>> accounts, string accountKey)
    {
        if (!accounts.TryGetValue(accountKey, out var entries))
        {
            entries = [];
            accounts[accountKey] = entries;
        }
        return entries;
    }

    private PlaybackHistoryFile LoadFile()
    {
        // A missing file and a JSON null literal both yield an empty account map.
        if (!File.Exists(_path)) return new PlaybackHistoryFile(new Dictionary<string, List<PlaybackHistoryEntry>>());
        return JsonSerializer.Deserialize(File.ReadAllText(_path), PlaybackHistoryJsonContext.Default.PlaybackHistoryFile)
            ?? new PlaybackHistoryFile(new Dictionary<string, List<PlaybackHistoryEntry>>());
    }

    private void SaveFile(PlaybackHistoryFile file)
    {
        AppDataFile.WriteAllText(_path, JsonSerializer.Serialize(file, PlaybackHistoryJsonContext.Default.PlaybackHistoryFile),
            "播放历史文件目录无效。");
    }

    private static string NormalizeAccountName(string accountName)
    {
        if (string.IsNullOrWhiteSpace(accountName))
            throw new ArgumentException("当前账号不能为空。", nameof(accountName));
        // Trimming and upper-casing with the invariant culture make " user1 " and "USER1" share
        // one key.
        return accountName.Trim().ToUpperInvariant();
    }

    private static string NormalizeUrl(string url)
    {
        // Relative URLs and any scheme other than http or https, such as ftp, are rejected with
        // ArgumentException.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("播放历史地址必须是有效的 HTTP/HTTPS URL。", nameof(url));
        return uri.ToString();
    }
}

internal sealed record PlaybackHistoryFile(Dictionary<string, List<PlaybackHistoryEntry>> Accounts);

[JsonSerializable(typeof(PlaybackHistoryFile))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal partial class PlaybackHistoryJsonContext : JsonSerializerContext
{
}
