using System.Reflection;
using System.Runtime.InteropServices;

namespace NativeAotPlayer.App.Interop;

internal static class NativeLibraryResolver
{
    public static void Configure(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
        // Only resolves imports from this assembly; returning zero falls back to default probing.
        NativeLibrary.SetDllImportResolver(typeof(NativeLibraryResolver).Assembly,
            (libraryName, _, _) =>
            {
                // For example, a library named avcodec-61.dll resolves to that file inside the
                // directory.
                var candidate = Path.Combine(directory, libraryName);
                return File.Exists(candidate) &&
                    NativeLibrary.TryLoad(candidate, out var handle) ? handle : nint.Zero;
            });
    }
}
