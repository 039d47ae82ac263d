/*
 * Finds a path to a Chromium-based browser executable by trying sources in a fixed order: an
 * explicit path, Chrome's App Paths registry entry under HKLM, the usual per-machine and per-user
 * install folders, and then the PATH directories. Each source returns only a path that exists on
 * disk, and Chrome is tried before Edge at every step after the explicit path.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace NativeAotPlayer.Core.Browser;

public sealed class BrowserLocator
{
    public string? Find(string? configuredPath = null)
    {
        // A configured path that is blank or names a missing file is skipped silently and the
        // search goes on instead of failing.
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath;
        }

        var appPathChrome = TryReadChromeAppPath();
        if (appPathChrome is not null)
        {
            return appPathChrome;
        }

        string[] candidates =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe")
        ];

        // Install folders are checked in array order, so a Chrome install in any of them wins over
        // Edge; the result is null only when PATH has neither executable either.
        return candidates.FirstOrDefault(File.Exists) ?? FindOnPath("chrome.exe") ?? FindOnPath("msedge.exe");
    }

    private static string? TryReadChromeAppPath()
    {
        try
        {
            // The executable path is the key's default (unnamed) value, hence the empty value name
            // below; a missing key gives null through the null-conditional.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe");
            var path = key?.GetValue(string.Empty) as string;
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path) ? path : null;
        }
        catch (SecurityException)
        {
            // Denied registry access counts as not found; other exception types are not caught
            // here and leave Find.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? FindOnPath(string executable)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Entries are trimmed of surrounding spaces, and the first directory in PATH order
            // that holds the file wins.
            var candidate = Path.Combine(directory.Trim(), executable);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
