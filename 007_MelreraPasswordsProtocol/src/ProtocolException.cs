namespace Melrera.Passwords.Protocol;

/// <summary>
/// A frame or message broke the wire contract. Code is the wire error code (see
/// <see cref="ErrorCodes"/>), e.g. PROTO or TOO_LARGE.
/// </summary>
public sealed class ProtocolException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
