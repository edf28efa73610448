namespace Melrera.Passwords.Protocol;

/// <summary>
/// A frame or message broke the wire contract. Code is the wire error code (see
/// <see cref="ErrorCodes"/>), e.g. PROTO or TOO_LARGE.
/// </summary>
public sealed class ProtocolException : Exception
{
    public ProtocolException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
