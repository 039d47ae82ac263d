/*
 * Turns page titles into short address names and keeps per-account lists of saved HTTP/HTTPS
 * addresses in one JSON file. Every store operation takes the instance lock, reads the whole file,
 * changes one account's list in memory and writes the whole file back, so nothing is cached
 * between calls. Account keys are the trimmed, upper-cased account name, and names, URLs,
 * platforms and remarks are normalized before any write. Add and Put enforce the 100-entry cap per
 * account, Replace checks the incoming count instead, and Clear removes the file for all accounts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NativeAotPlayer.Core;

public static class CommonAddressNameFormatter
{
    private const int MaxNameLength = 24;
    private const string FallbackName = "未命名";
    private static readonly string[] SiteSuffixes = ["- 抖音直播", "– 抖音直播", "— 抖音直播", "| 抖音直播", "_ 抖音直播", "-抖音直播", "–抖音直播", "—抖音直播", "|抖音直播", "_抖音直播", "- 抖音", "– 抖音", "— 抖音", "| 抖音", "_ 抖音", "-抖音", "–抖音", "—抖音", "|抖音", "_抖音"];

    public static string Format(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return FallbackName;
        // Splitting with null separators splits on whitespace, so runs of spaces, tabs or newlines
        // collapse to single spaces and leading or trailing whitespace disappears.
        var name = string.Join(" ", title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        foreach (var suffix in SiteSuffixes)
        {
            // The comparison ignores case, and only the first matching suffix in array order is
            // removed before the loop stops, e.g. "Room A | 抖音" becomes "Room A".
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^suffix.Length].TrimEnd();
                break;
            }
        }
        // A title that was nothing but a site suffix ends up blank here and gets the fallback
        // name.
        if (string.IsNullOrWhiteSpace(name)) return FallbackName;
        // A 30-character name keeps its first 24 characters, then any space left at the cut is
        // trimmed.
        if (name.Length > MaxNameLength) name = name[..MaxNameLength].TrimEnd();
        return string.IsNullOrWhiteSpace(name) ? FallbackName : name;
    }
}

public sealed record CommonAddress(string Id, string Name, string Url, string Platform = "抖音", string? Remark = null);

public sealed class CommonAddressStore(string? path = null)
{
    public const int MaxAddressesPerAccount = 100;
    /// <summary>
    /// Without an explicit path, the file lives under the user's application-data folder.
    /// </summary>
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "belvoDex", "common-addresses.json");
    public string StoragePath => _path;
    /// <summary>
    /// Serializes each read-modify-write cycle of this instance.
    /// </summary>
    private readonly object _sync = new();

    public IReadOnlyList<CommonAddress> Load(string accountName)
    {
        var accountKey = NormalizeAccountName(accountName);
        lock (_sync)
        {
            var file = LoadFile();
            // ToArray hands back a copy, so callers cannot change the stored list; an unknown
            // account yields an empty list.
            return file.Accounts.TryGetValue(accountKey, out var addresses) ? addresses.ToArray() : [];
        }
    }

    public CommonAddress Add(string accountName, string name, string url, string? platform = null, string? remark = null)
    {
        var accountKey = NormalizeAccountName(accountName);
        var normalizedName = NormalizeName(name);
        var normalizedUrl = NormalizeUrl(url);
        lock (_sync)
        {
            var file = LoadFile();
            var addresses = GetOrCreateAccount(file.Accounts, accountKey);
            // The check runs before adding, so Add never takes an account past 100 entries.
            if (addresses.Count >= MaxAddressesPerAccount)
            {
                throw new InvalidOperationException("每个账号最多保存 100 条常用地址。");
            }
            // The Id is a new GUID in 32-digit form without hyphens; the platform is derived from
            // the normalized URL when none is given.
            var address = new CommonAddress(Guid.NewGuid().ToString("N"), normalizedName, normalizedUrl, NormalizePlatform(platform, normalizedUrl), NormalizeRemark(remark));
            addresses.Add(address);
            SaveFile(file);
            return address;
        }
    }

    public void Put(string accountName, CommonAddress address)
    {
        var accountKey = NormalizeAccountName(accountName);
        // Normalization runs before the lock, so invalid input throws before the file is read; a
        // blank Id gets a fresh GUID.
        var normalized = address with
        {
            Id = string.IsNullOrWhiteSpace(address.Id) ? Guid.NewGuid().ToString("N") : address.Id.Trim(),
            Name = NormalizeName(address.Name),
            Url = NormalizeUrl(address.Url),
            Platform = NormalizePlatform(address.Platform, address.Url),
            Remark = NormalizeRemark(address.Remark)
        };
        lock (_sync)
        {
            var file = LoadFile();
            var addresses = GetOrCreateAccount(file.Accounts, accountKey);
            PutLocked(file, addresses, normalized);
        }
    }

    public void Replace(string accountName, IReadOnlyList<CommonAddress> addresses)
    {
        var accountKey = NormalizeAccountName(accountName);
        // Checked before the file is touched; unlike Put, Ids are only trimmed, never generated,
        // and an empty list stores an empty account rather than removing it.
        if (addresses.Count > MaxAddressesPerAccount)
        {
            throw new InvalidOperationException("服务器返回的常用地址数量超过本地上限。");
        }
        lock (_sync)
        {
            var file = LoadFile();
            // Only this account's list is replaced wholesale; other accounts in the file are kept.
            file.Accounts[accountKey] = addresses.Select(address => address with
            {
                Id = address.Id.Trim(),
                Name = NormalizeName(address.Name),
                Url = NormalizeUrl(address.Url),
                Platform = NormalizePlatform(address.Platform, address.Url),
                Remark = NormalizeRemark(address.Remark)
            }).ToList();
            SaveFile(file);
        }
    }

    public CommonAddress Update(string accountName, string addressId, string name, string url, string? platform = null, string? remark = null)
    {
        var accountKey = NormalizeAccountName(accountName);
        if (string.IsNullOrWhiteSpace(addressId)) throw new ArgumentException("常用地址 ID 不能为空。", nameof(addressId));
        var normalizedName = NormalizeName(name);
        var normalizedUrl = NormalizeUrl(url);
        lock (_sync)
        {
            var file = LoadFile();
            // An account with no entry throws KeyNotFoundException here rather than being created.
            var addresses = GetAccount(file.Accounts, accountKey);
            var index = addresses.FindIndex(address => string.Equals(address.Id, addressId, StringComparison.Ordinal));
            if (index < 0) throw new KeyNotFoundException("常用地址不存在。");
            // The id is kept exactly as passed, matching the ordinal lookup above.
            var updated = new CommonAddress(addressId, normalizedName, normalizedUrl, NormalizePlatform(platform, normalizedUrl), NormalizeRemark(remark));
            addresses[index] = updated;
            SaveFile(file);
            return updated;
        }
    }

    public void Delete(string accountName, string addressId)
    {
        var accountKey = NormalizeAccountName(accountName);
        if (string.IsNullOrWhiteSpace(addressId)) throw new ArgumentException("常用地址 ID 不能为空。", nameof(addressId));
        lock (_sync)
        {
            var file = LoadFile();
            var addresses = GetAccount(file.Accounts, accountKey);
            var index = addresses.FindIndex(address => string.Equals(address.Id, addressId, StringComparison.Ordinal));
            if (index < 0) throw new KeyNotFoundException("常用地址不存在。");
            addresses.RemoveAt(index);
            // Dropping the emptied account keeps empty lists out of the file, so later Update or
            // Delete calls report a missing account.
            if (addresses.Count == 0) file.Accounts.Remove(accountKey);
            SaveFile(file);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            // This deletes the data of every account at once.
            if (File.Exists(_path)) File.Delete(_path);
        }
    }

    private static List<CommonAddress> GetAccount(Dictionary<string, List<CommonAddress>> accounts, string accountKey)
        => accounts.TryGetValue(accountKey, out var addresses) ? addresses : throw new KeyNotFoundException("当前账号没有常用地址。");

    private static List<CommonAddress> GetOrCreateAccount(Dictionary<string, List<CommonAddress>> accounts, string accountKey)
    {
        if (!accounts.TryGetValue(accountKey, out var addresses)) { addresses = []; accounts[accountKey] = addresses; }
        return addresses;
    }

    private void PutLocked(CommonAddressFile file, List<CommonAddress> addresses, CommonAddress address)
    {
        // An entry matches by exact Id or by URL ignoring case, so putting a known URL overwrites
        // that entry under the new Id instead of duplicating it.
        var index = addresses.FindIndex(existing => string.Equals(existing.Id, address.Id, StringComparison.Ordinal)
                                                     || string.Equals(existing.Url, address.Url, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) addresses[index] = address;
        else
        {
            // The cap applies only when appending; overwriting an entry works even on a full list.
            if (addresses.Count >= MaxAddressesPerAccount) throw new InvalidOperationException("每个账号最多保存 100 条常用地址。");
            addresses.Add(address);
        }
        // Callers must hold _sync and pass the list taken from this same file object, or the saved
        // JSON would miss the change.
        SaveFile(file);
    }

    private CommonAddressFile LoadFile()
    {
        // A missing file or a JSON null reads as an empty store; malformed JSON lets the
        // deserializer's exception propagate.
        if (!File.Exists(_path)) return new CommonAddressFile([]);
        var json = File.ReadAllText(_path);
        return JsonSerializer.Deserialize<CommonAddressFile>(json, CommonAddressJsonContext.Default.CommonAddressFile) ?? new CommonAddressFile([]);
    }

    private void SaveFile(CommonAddressFile file)
    {
        AppDataFile.WriteAllText(_path, JsonSerializer.Serialize(file, CommonAddressJsonContext.Default.CommonAddressFile),
            "常用地址文件目录无效。");
    }

    private static string NormalizeAccountName(string? accountName)
    {
        if (string.IsNullOrWhiteSpace(accountName)) throw new ArgumentException("当前账号不能为空。", nameof(accountName));
        // Invariant upper-casing makes " alice " and "ALICE" share one list.
        return accountName.Trim().ToUpperInvariant();
    }

    private static string NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("常用地址名称不能为空。", nameof(name));
        return name.Trim();
    }

    private static string NormalizeUrl(string? url)
    {
        // Only absolute http or https URLs pass; other schemes, relative paths or blank text throw
        // ArgumentException.
        if (!Uri.TryCreate(url!.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("常用地址必须是有效的 HTTP/HTTPS URL。", nameof(url));
        }
        return uri.ToString();
    }

    private static string NormalizePlatform(string? platform, string url)
    {
        if (!string.IsNullOrWhiteSpace(platform)) return platform.Trim();
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.Host.Contains("douyin", StringComparison.OrdinalIgnoreCase) ? "抖音" : uri.Host
            : "其他平台";
    }

    private static string? NormalizeRemark(string? remark)
    {
        var text = remark?.Trim();
        // Blank or whitespace-only remarks are stored as null.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
