/*
 * Records product-analytics events, but only when the user has opted in, and saves support
 * diagnostics to a file. TrackEvent filters and truncates the caller's properties, adds fixed
 * context fields, and passes the result to _analyticsStore. File-access and JSON errors from
 * storing are logged, not thrown. The installation ID leaves only as a shortened SHA-256 hash.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NativeAotPlayer.Core;
using NativeAotPlayer.Core.Licensing;
using NativeAotPlayer.Core.Playback;
using System;
using System.IO;
using System.Text;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.Storage.Pickers;
using Windows.Graphics;
using WinRT.Interop;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace NativeAotPlayer.App.WinUi;

partial class MainWindow
{
    private void TrackEvent(
        string name,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? properties = null)
    {
        if (!_settings.CollectProductImprovementData)
        {
            return;
        }

        try
        {
            // Keys flagged as sensitive are dropped, and values over 128 characters keep their
            // first 128. Null properties give an empty dictionary that still receives the context
            // fields below.
            var data = properties
                ?.Where(pair => !IsSensitiveAnalyticsKey(pair.Key))
                .ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.Length > 128 ? pair.Value[..128] : pair.Value,
                    StringComparer.Ordinal)
                ?? new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            // TryAdd keeps a value the caller already supplied under the same key, so these
            // context fields do not overwrite caller data.
            data.TryAdd("app_version", ClientVersion);
            data.TryAdd("platform", "windows");
            data.TryAdd("account_state", _licenseClient.CurrentUser is not null ? "signed_in" : "guest");
            data.TryAdd("installation_id_hash", HashInstallationId(_licenseClient.InstallationId));
            data.TryAdd("parsing_engine", _settings.BrowserEngine.ToString());
            data.TryAdd("audio_channel_mode", _experimentalMonoAudio ? "mono" : "stereo");
            _analyticsStore.Track(name, data);
        }
        catch (IOException exception)
        {
            _logger.Error("保存产品埋点失败：" + name + "。", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.Error("保存产品埋点时没有文件权限：" + name + "。", exception);
        }
        catch (JsonException exception)
        {
            _logger.Error("产品埋点文件格式无效：" + name + "。", exception);
        }
    }

    private static string HashInstallationId(string installationId)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(installationId));
        // Keeps the first 16 hex characters, that is 8 of the digest's 32 bytes, in lowercase.
        return Convert.ToHexString(digest)[..16].ToLowerInvariant();
    }

    private static bool IsSensitiveAnalyticsKey(string key)
    {
        // Matching is on substrings, ignoring case, so keys such as "PageURL" or "refresh_token"
        // are also dropped.
        return key.Contains("url", StringComparison.OrdinalIgnoreCase)
            || key.Contains("token", StringComparison.OrdinalIgnoreCase)
            || key.Contains("password", StringComparison.OrdinalIgnoreCase)
            || key.Contains("email", StringComparison.OrdinalIgnoreCase)
            || key.Contains("secret", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the latest support diagnostics in Documents\belvoDex\diagnostics-最近诊断.txt; false when
    /// the file cannot be written.
    /// </summary>
    private async Task<bool> TrySaveSupportDiagnosticsAsync(string diagnostics)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "belvoDex");
            Directory.CreateDirectory(folder);
            // The write uses the window's lifetime token. A cancellation exception is neither an
            // IOException nor an UnauthorizedAccessException, so it passes through the filter
            // below.
            await File.WriteAllTextAsync(Path.Combine(folder, "diagnostics-最近诊断.txt"), diagnostics, _lifetimeCts.Token);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error("保存客服诊断信息失败。", exception);
            return false;
        }
    }
}
