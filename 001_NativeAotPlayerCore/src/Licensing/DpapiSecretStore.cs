/*
 * Stores small secrets as one <name>.bin file each in a single directory. Write encrypts the
 * value, writes it to a uniquely named temporary file and then moves that file over the target, so
 * the target holds either the old value or the new one in full. On Windows the bytes are protected
 * with DPAPI for the current user plus fixed extra entropy; elsewhere they are stored as they are,
 * in files only the owner can access. IO, permission and crypto failures surface as
 * SecretStorageException.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace NativeAotPlayer.Core.Licensing;

/// <summary>
/// Keeps small secrets (tokens, the installation id) as one file per name. On Windows each value is
/// protected with DPAPI for the current user. A missing value reads as null.
/// </summary>
public sealed class DpapiSecretStore
{
    /// <summary>
    /// Unprotect needs the same bytes Protect used; a file protected with other entropy fails with
    /// a CryptographicException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NativeAotPlayer.Core.Licensing");
    private readonly string _directory;

    public DpapiSecretStore(string? directory)
    {
        // A null directory falls back to a folder under the user's application-data directory.
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "belvoDex", "secrets");
    }

    public string? Read(string name)
    {
        string path = PathFor(name);
        try
        {
            // A missing file reads as null; a file that cannot be decrypted for this user throws.
            if (!File.Exists(path)) return null;
            return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new SecretStorageException($"无法读取本地凭据 {name}。", exception);
        }
    }

    public void Write(string name, string value)
    {
        string path = PathFor(name);
        // The GUID gives each Write its own temporary file, so concurrent writes never share one.
        string temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            CreatePrivateDirectory(_directory);
            byte[] data = Protect(Encoding.UTF8.GetBytes(value));
            // FileMode.CreateNew fails instead of reusing an existing file.
            CreatePrivateFile(temp, data);
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new SecretStorageException($"无法保存本地凭据 {name}。", exception);
        }
        finally
        {
            // A temporary file is left over only when a step before the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public void Delete(string name)
    {
        try
        {
            // An absent file in an existing directory is not an error.
            File.Delete(PathFor(name));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new SecretStorageException($"无法删除本地凭据 {name}。", exception);
        }
    }

    private string PathFor(string name) => Path.Combine(_directory, name + ".bin");

    // Outside Windows there is no DPAPI: the value is kept as it is, in a file that only the
    // current user can read or write (see CreatePrivateFile).
    private static byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows() ? ProtectWindows(data) : data;

    private static byte[] Unprotect(byte[] data) =>
        OperatingSystem.IsWindows() ? UnprotectWindows(data) : data;

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);

    private static void CreatePrivateDirectory(string directory)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            return;
        }
        // Owner-only read, write and search on Unix.
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void CreatePrivateFile(string path, byte[] data)
    {
        FileStreamOptions options = new() { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        // Owner-only read and write, set when the file is created, before any data is written.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using FileStream stream = new(path, options);
        stream.Write(data);
    }
}
