/*
 * Registers one account in a temp root, keeps its layout and a copy of the recovery key, and hands
 * out services unlocked with that key. xUnit builds the fixture once for the "CoreAccount"
 * collection and disposes it after the collection's tests have run, deleting the root. FakeNgc
 * seals data with a random 32-byte key per key name. FakeEntra answers every token request with
 * one fixed result.
 */
using System.Security.Cryptography;
using System.Text;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Core;

/// <summary>
/// One account made by the registrar (no org server) in a temp store root, shared by the Core tests:
/// each password derivation costs 128 MiB of Argon2, so the tests unlock with the recovery key.
/// </summary>
public sealed class CoreAccount : IDisposable
{
    public const string Password = "correct horse battery staple";
    private readonly string _root = Directory.CreateTempSubdirectory("melrera-core-").FullName;

    public CoreAccount()
    {
        using var password = Utf8(Password);
        // A constructor cannot await, so the registration is run synchronously here.
        var result = AccountRegistrar.Instance
            .RegisterAsync(new AccountRegistrationRequest { Password = password, SettingsRoot = _root })
            .GetAwaiter().GetResult();
        Layout = result.Layout;
        // The recovery key is copied into a plain array before the buffer is disposed. Each Unlock
        // call then wraps a fresh copy.
        using (result.RecoveryKey)
        {
            RecoveryKey = result.RecoveryKey.ReadOnlySpan.ToArray();
        }
    }

    public UserStoreLayout Layout { get; }

    public byte[] RecoveryKey { get; }

    public static SecureBuffer Utf8(string text) => SecureBuffer.CopyFrom(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Every call returns a new, separately unlocked service, which the caller must dispose. The
    /// temporary key buffer is released as soon as the unlock finishes.
    /// </summary>
    public UnlockService Unlock(INgcWrap? ngc = null, IEntraAuth? entra = null, EntraClientOptions? options = null)
    {
        var service = new UnlockService(Layout, ngc, entra, options);
        using var recoveryKey = SecureBuffer.CopyFrom(RecoveryKey);
        service.UnlockWithRecoveryAsync(recoveryKey).GetAwaiter().GetResult();
        return service;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}

[CollectionDefinition("CoreAccount")]
public sealed class CoreAccountCollection : ICollectionFixture<CoreAccount>;

/// <summary>Device key store stand-in: each named key is a random key sealing with CipherEnvelope.</summary>
internal sealed class FakeNgc : INgcWrap
{
    /// <summary>
    /// Keys live only in this instance. A second FakeNgc has none of them, much as another PC's
    /// device key store would not.
    /// </summary>
    private readonly Dictionary<string, SecureBuffer> _keys = new();

    public bool IsAvailable => true;

    public string Ksp => "pcp";

    /// <summary>
    /// TryAdd keeps the first key for a name, so calling EnsureKey again does not invalidate data
    /// already sealed.
    /// </summary>
    public void EnsureKey(string keyName) => _keys.TryAdd(keyName, SecureBuffer.Random(32));

    public byte[] Encrypt(string keyName, ReadOnlySpan<byte> plaintext) => CipherEnvelope.Seal(_keys[keyName], plaintext, default);

    /// <summary>
    /// For an unknown key name, decryption throws a CryptographicException rather than a dictionary
    /// exception.
    /// </summary>
    public SecureBuffer Decrypt(string keyName, ReadOnlySpan<byte> ciphertext) =>
        _keys.TryGetValue(keyName, out var key)
            ? CipherEnvelope.Open(key, ciphertext, default)
            : throw new CryptographicException("The key was not found.");

    public void DeleteKey(string keyName) => _keys.Remove(keyName);

    public void Dispose()
    {
    }
}

/// <summary>
/// The silent and interactive paths return the same identity, so tests choose who signs in through
/// the constructor argument.
/// </summary>
internal sealed class FakeEntra(EntraAuthResult result) : IEntraAuth
{
    public Task<EntraAuthResult> AcquireTokenSilentAsync(EntraClientOptions options, CancellationToken ct) => Task.FromResult(result);

    public Task<EntraAuthResult> AcquireTokenInteractiveAsync(EntraClientOptions options, CancellationToken ct) => Task.FromResult(result);
}
