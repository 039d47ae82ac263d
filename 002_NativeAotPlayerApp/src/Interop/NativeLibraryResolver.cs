using System.Reflection;
using System.Runtime.InteropServices;

namespace NativeAotPlayer.App.Interop;

internal static class NativeLibraryResolver
{
    /// <summary>
    /// The imports name the Windows DLLs (FFmpeg 7.x); on Linux the same imports load Debian 12's
    /// FFmpeg 5.1 and SDL2 under these sonames.
    /// </summary>
    private static readonly Dictionary<string, string> LinuxNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SDL2.dll"] = "libSDL2-2.0.so.0",
        ["avformat-61.dll"] = "libavformat.so.59",
        ["avcodec-61.dll"] = "libavcodec.so.59",
        ["avutil-59.dll"] = "libavutil.so.57",
        ["swresample-5.dll"] = "libswresample.so.4",
        ["swscale-8.dll"] = "libswscale.so.6",
    };
    private static string? _directory;
    private static int _registered;

    public static void Configure(string directory)
    {
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            Volatile.Write(ref _directory, directory);
        EnsureRegistered();
    }

    /// <summary>
    /// Registers the resolver once; the runtime accepts only one resolver per assembly.
    /// </summary>
    internal static void EnsureRegistered()
    {
        // Only resolves imports from this assembly; returning zero falls back to default probing.
        if (Interlocked.Exchange(ref _registered, 1) == 0)
            NativeLibrary.SetDllImportResolver(typeof(NativeLibraryResolver).Assembly, Resolve);
    }

    private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // For example, a library named avcodec-61.dll resolves to that file inside the directory.
        var directory = Volatile.Read(ref _directory);
        if (directory is not null)
        {
            var candidate = Path.Combine(directory, libraryName);
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
                return handle;
        }

        return OperatingSystem.IsLinux() && LinuxNames.TryGetValue(libraryName, out var soname) &&
            NativeLibrary.TryLoad(soname, assembly, searchPath, out var mapped) ? mapped : nint.Zero;
    }
}
