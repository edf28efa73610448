using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Wraps and unwraps small secrets with a named key held by a key storage provider.
/// </summary>
public interface INgcWrap : IDisposable
{
    bool IsAvailable { get; }
    string Ksp { get; }
    void EnsureKey(string keyName);
    byte[] Encrypt(string keyName, ReadOnlySpan<byte> plaintext);
    /// <summary>
    /// Decrypt returns a disposable SecureBuffer, while Encrypt returns a plain byte array.
    /// </summary>
    SecureBuffer Decrypt(string keyName, ReadOnlySpan<byte> ciphertext);
    void DeleteKey(string keyName);
}
