/*
 * Checks the Ed25519 and X25519 helpers in IdentityKeys against fixed vectors. The tests cover key
 * pairs built from a given seed or secret, signing and verification, getting the seed back from
 * the secret key, and an X25519 shared secret.
 */
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Crypto;

public class IdentityKeysTests
{
    [Fact]
    public void Ed25519MatchesRfc8032Test1()
    {
        using var seed = SecureBuffer.CopyFrom(Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60"));
        using var pair = IdentityKeys.FromEd25519Seed(seed);
        Assert.Equal("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", Convert.ToHexStringLower(pair.PublicKey));
        // Ed25519 signing is deterministic, so the signature over the empty message can be
        // compared byte for byte.
        var sig = IdentityKeys.Sign(pair.SecretKey, []);
        Assert.Equal("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b",
            Convert.ToHexStringLower(sig));
        Assert.True(IdentityKeys.Verify(pair.PublicKey, [], sig));
        // A changed message makes Verify return false rather than throw.
        Assert.False(IdentityKeys.Verify(pair.PublicKey, "x"u8, sig));
        // The pair's secret key holds the seed, and SeedFromSecretKey gives back exactly the bytes
        // it was built from.
        using var back = IdentityKeys.SeedFromSecretKey(pair.SecretKey);
        Assert.Equal(seed.ReadOnlySpan.ToArray(), back.ReadOnlySpan.ToArray());
    }

    [Fact]
    public void X25519MatchesRfc7748()
    {
        using var alice = SecureBuffer.CopyFrom(Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a"));
        using var pair = IdentityKeys.FromX25519SecretKey(alice);
        Assert.Equal("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a", Convert.ToHexStringLower(pair.PublicKey));
        using var shared = IdentityKeys.X25519(alice, Convert.FromHexString("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"));
        Assert.Equal("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742", Convert.ToHexStringLower(shared.ReadOnlySpan));
    }

}
