namespace Melrera.Passwords.Client.Core;

/// <summary>
/// A sync-channel failure with the server's error code (for example PROTO, FULL_RESYNC, NOT_FOUND,
/// BAD_EPOCH, FORBIDDEN, TOO_LARGE or MFA_REQUIRED).
/// </summary>
public sealed class SyncException : Exception
{
    public SyncException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
