using System.Security.Cryptography;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Crypto;

public class CipherEnvelopeTests
{
    [Fact]
    public void SealThenOpenRoundTrips()
    {
        using var key = SecureBuffer.CopyFrom(RandomNumberGenerator.GetBytes(32));
        var env = CipherEnvelope.Seal(key, "hello"u8, "aad"u8);
        using var opened = CipherEnvelope.Open(key, env, "aad"u8);
        Assert.Equal("hello"u8.ToArray(), opened.ReadOnlySpan.ToArray());
    }
}
