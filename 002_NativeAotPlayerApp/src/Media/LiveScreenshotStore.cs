/*
 * Stores PNG screenshots made from raw BGRA frames in one folder per account, and lists them back
 * newest first. SaveAsync checks the pixel buffer, encodes it to PNG in memory with the Windows
 * imaging encoder, and writes a file named from the cleaned room name, a millisecond timestamp and
 * a random GUID. ReadCreatedAt and ExtractTitle get the time and title back by finding three
 * underscore-separated parts that parse as that timestamp, so saving and reading depend on the
 * same name format. Each account maps to a folder named from a shortened SHA-256 hash of its
 * normalized name.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace NativeAotPlayer.App.Media;

internal sealed record LiveScreenshotEntry(string FilePath, DateTime CreatedAtLocal)
{
    /// <summary>
    /// Worked out from the file name on each access rather than stored.
    /// </summary>
    internal string Title => LiveScreenshotStore.ExtractTitle(FilePath);
}

internal sealed class LiveScreenshotStore
{
    private readonly string _rootDirectory;

    internal LiveScreenshotStore(string? rootDirectory = null)
    {
        _rootDirectory = rootDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarneLin",
            "screenshots");
    }

    internal string StorageDirectory => _rootDirectory;

    /// <summary>
    /// Deletes the whole root recursively, so the screenshots of every account are removed.
    /// </summary>
    internal void Clear()
    {
        if (Directory.Exists(_rootDirectory))
        {
            Directory.Delete(_rootDirectory, recursive: true);
        }
    }

    internal async Task<LiveScreenshotEntry> SaveAsync(
        string accountName,
        string roomName,
        int width,
        int height,
        byte[] bgraPixels,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountName);
        ArgumentException.ThrowIfNullOrWhiteSpace(roomName);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(bgraPixels);
        // checked makes an overflowing width*height*4 throw OverflowException instead of wrapping;
        // a 1920x1080 frame must be exactly 8,294,400 bytes.
        if (bgraPixels.Length != checked(width * height * 4))
        {
            throw new ArgumentException("截图像素数据大小与画面尺寸不匹配。", nameof(bgraPixels));
        }

        var directory = GetAccountDirectory(accountName);
        Directory.CreateDirectory(directory);
        var createdAt = DateTime.Now;
        var safeRoomName = SanitizeFileName(roomName);
        var filePath = Path.Combine(
            directory,
            $"{safeRoomName}_{createdAt:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.png");

        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            (uint)width,
            (uint)height,
            96,
            96,
            bgraPixels);
        await encoder.FlushAsync().AsTask(cancellationToken);
        // Rewinds the encoded stream so the copy below starts at the beginning of the PNG data.
        stream.Seek(0);

        await using var fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        await stream.AsStreamForRead().CopyToAsync(fileStream, cancellationToken);

        return new LiveScreenshotEntry(filePath, createdAt);
    }

    internal IReadOnlyList<LiveScreenshotEntry> Load(string accountName)
    {
        var directory = GetAccountDirectory(accountName);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        // Only top-level .png files are listed, and their order comes from the name timestamp, or
        // from the file's creation time when the name has none.
        return Directory.EnumerateFiles(directory, "*.png", SearchOption.TopDirectoryOnly)
            .Select(path => new LiveScreenshotEntry(path, ReadCreatedAt(path)))
            .OrderByDescending(entry => entry.CreatedAtLocal)
            .ToArray();
    }

    private string GetAccountDirectory(string accountName)
    {
        return Path.Combine(_rootDirectory, HashAccountName(accountName));
    }

    private static string HashAccountName(string accountName)
    {
        // Trimming and upper-casing make "ab " and "AB" share a folder; the 16 hex characters kept
        // are the first 8 bytes of the hash.
        var normalized = accountName.Trim().ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes)[..16];
    }

    private static string SanitizeFileName(string roomName)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var cleaned = new string(roomName.Trim()
            .Select(character => invalidCharacters.Contains(character) || char.IsControl(character)
                ? '_'
                : character)
            .ToArray())
            .TrimEnd('.', ' ');
        // A name that becomes empty or whitespace after cleaning gets a fixed fallback title; any
        // other name is cut to at most 80 characters.
        return string.IsNullOrWhiteSpace(cleaned) ? "直播截图" : cleaned[..Math.Min(cleaned.Length, 80)];
    }

    private static DateTime ReadCreatedAt(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var parts = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // The room name may itself contain underscores, so every run of three consecutive parts is
        // tried, and the first one that parses is used.
        for (var index = 0; index <= parts.Length - 3; index++)
        {
            var timestampText = $"{parts[index]}_{parts[index + 1]}_{parts[index + 2]}";
            if (DateTime.TryParseExact(
                timestampText,
                "yyyyMMdd_HHmmss_fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var timestamp))
            {
                return timestamp;
            }
        }

        return File.GetCreationTime(path);
    }

    internal static string ExtractTitle(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var parts = name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index <= parts.Length - 3; index++)
        {
            var timestampText = $"{parts[index]}_{parts[index + 1]}_{parts[index + 2]}";
            if (DateTime.TryParseExact(
                timestampText,
                "yyyyMMdd_HHmmss_fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _) && index > 0)
            {
                // The parts before the timestamp are joined back with '_'; because empty entries
                // were removed, repeated underscores collapse to one. A match at index 0 has no
                // title in front of it, so the scan goes on.
                return string.Join('_', parts[..index]);
            }
        }

        // When no timestamp is found after a title, the whole file name is used, or the fallback
        // title if the name is blank.
        return string.IsNullOrWhiteSpace(name) ? "直播截图" : name;
    }
}
