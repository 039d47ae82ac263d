namespace NativeAotPlayer.Core;

/// <summary>The local secret store (tokens, installation id) could not be read or written.</summary>
public sealed class SecretStorageException : Exception
{
    public SecretStorageException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
