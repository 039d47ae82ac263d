using System.Text.Json;

namespace NativeAotPlayer.Core;

/// <summary>
/// Keeps the client settings in one JSON file in the same app-data folder as the address and
/// history stores.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;

    public SettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "belvoDex",
            "settings.json");
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives AppSettings.Default, and a stored null server
    /// address gives the default one, so LicenseServerUrl is never null.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return AppSettings.Default;
            var settings = JsonSerializer.Deserialize(File.ReadAllText(_path), NativeAotJsonContext.Default.AppSettings);
            if (settings is null) return AppSettings.Default;
            return settings.LicenseServerUrl is null
                ? settings with { LicenseServerUrl = AppSettings.DefaultLicenseServerUrl }
                : settings;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return AppSettings.Default;
        }
    }

    /// <summary>
    /// IOException and UnauthorizedAccessException reach the caller, which keeps the settings in
    /// memory for this run.
    /// </summary>
    public void Save(AppSettings settings)
    {
        AppDataFile.WriteAllText(_path, JsonSerializer.Serialize(settings, NativeAotJsonContext.Default.AppSettings));
    }
}

internal static class AppDataFile
{
    /// <summary>
    /// Writing to a unique temp file and then moving it over the target replaces the file in one
    /// step, so readers never see a half-written file; the finally removes the temp if the move
    /// fails. A path without a folder throws InvalidOperationException with the given message.
    /// </summary>
    public static void WriteAllText(string path, string text, string invalidDirectoryMessage = "数据文件目录无效。")
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException(invalidDirectoryMessage);
        Directory.CreateDirectory(directory);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
