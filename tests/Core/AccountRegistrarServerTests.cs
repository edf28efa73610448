/*
 * Runs account registration against an org server hosted inside the test process, then opens
 * everything the client and the server stored. The first test fetches the escrow public key over
 * HTTP and registers. It then walks the key hierarchy down from the returned recovery key to read
 * the keybag, the device seed and the encrypted database. Each result is compared with the
 * server's account record. The second test checks that a refused registration writes nothing under
 * the settings root. Servers started by a test are collected and disposed, and the temp root is
 * deleted afterwards.
 */
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Stubs.OrgServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Melrera.Passwords.Tests.Core;

/// <summary>Registration with the org server stand-in, hosted in-process on a free loopback port.</summary>
public sealed class AccountRegistrarServerTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temp settings root, which DisposeAsync removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("melrera-register-").FullName;
    private readonly List<WebApplication> _servers = [];

    [Fact]
    public async Task RegistrationLeavesTheKeysWithTheServerItsRefreshTokenInMetaAndTheEscrow()
    {
        var (origin, state) = await StartServerAsync();
        using var http = new HttpClient { BaseAddress = new Uri(origin + "/") };
        // The key the client fetches must be the one the server's state holds, because the
        // recovery escrow is later opened with that pair.
        var escrowKey = await RecoveryEscrowClient.TryFetchPublicKeyAsync(http);
        Assert.Equal(state.EscrowKeys.PublicKey, escrowKey);

        using var password = CoreAccount.Utf8(CoreAccount.Password);
        var result = await AccountRegistrar.Instance.RegisterAsync(new AccountRegistrationRequest
        {
            Origin = origin,
            Password = password,
            Email = "a@example.org",
            InviteToken = "invite",
            IdToken = "id-token",
            SettingsRoot = _root,
            EscrowPublicKey = escrowKey
        });
        using var recoveryKey = result.RecoveryKey;
        var userId = result.Layout.UserId;
        // The server indexes accounts by the user id the client chose, so this lookup proves the
        // registration reached the server.
        var account = state.Accounts[userId];
        Assert.Equal(("a@example.org", "invite", "id-token"), (account.Email, account.InviteToken, account.EntraIdToken));

        // The store as the client wrote it, opened from the recovery key: keybag, device seed, database.
        var wrap = new AusWrapSidecar(result.Layout).Read();
        // The sidecar's device id is needed both for the device-seed AAD and for the database key
        // derivation below.
        var deviceId = new DeviceSidecar(result.Layout).ReadJson().DeviceId;
        // The unwrap chain runs recovery key plus salt to the recovery wrapping key, then to the
        // account key wrapped for recovery, then to the wrapping key, and finally to the keybag.
        // Each step takes the user id, so a mismatched id fails to open.
        using var wkRk = KeyHierarchy.DeriveWkRecovery(recoveryKey, wrap.Salt);
        using var aus = KeyHierarchy.OpenAusWrapRecovery(wkRk, wrap.AusWrapRk, userId);
        using var wk = KeyHierarchy.DeriveWk(aus, userId);
        using var keybag = KeyHierarchy.OpenKeybag(wk, wrap.Keybag, userId, KeybagCodec.BodyLength);
        KeybagCodec.Decode(keybag.ReadOnlySpan, out var identitySeed, out var exchangeSecret);
        using var identity = IdentityKeys.FromEd25519Seed(identitySeed);
        // The device seed is sealed under the wrapping key, with AAD built from the device id, so
        // it opens only for this device.
        using var deviceSeed = CipherEnvelope.Open(
            wk, new DeviceSidecar(result.Layout).ReadWrap(), Aad.Build(Aad.DeviceSk, deviceId, 1, Guid.Empty));
        using var device = IdentityKeys.FromEd25519Seed(deviceSeed);
        Assert.Equal(deviceId, account.DeviceId);
        Assert.Equal(identity.PublicKey, account.IdentityPublicKey);
        Assert.Equal(IdentityKeys.X25519PublicFromSecret(exchangeSecret.ReadOnlySpan), account.IdentityX25519PublicKey);
        Assert.Equal(device.PublicKey, account.DevicePublicKey);

        // The database key comes from the account key and the device id. The refresh token can
        // only be read through this key.
        using var skSql = KeyHierarchy.DeriveSkSql(aus, deviceId);
        string? storedToken;
        // The database is closed before the assertions, so only the token string outlives it.
        using (var db = VaultDb.Open(result.Layout, skSql))
        {
            storedToken = db.GetMeta(MetaKeys.RefreshToken);
        }

        // The stored refresh token must be non-empty base64. Convert.FromBase64String throws on
        // anything else.
        Assert.NotEmpty(Convert.FromBase64String(storedToken!));

        // Opening the escrow with the server's secret key must give back exactly the recovery key
        // the registrar returned to the client.
        using var escrowed = RecoveryEscrow.Open(account.RecoveryEscrow, state.EscrowKeys.PublicKey, state.EscrowKeys.SecretKey, userId);
        Assert.Equal(recoveryKey.ReadOnlySpan.ToArray(), escrowed.ReadOnlySpan.ToArray());
    }

    [Fact]
    public async Task ARegistrationTheServerRefusesLeavesNoStore()
    {
        // Extra arguments reach the server app's configuration; here they close registration.
        var (origin, _) = await StartServerAsync("--RegistrationMode", "closed");
        using var password = CoreAccount.Utf8(CoreAccount.Password);

        await Assert.ThrowsAsync<HttpRequestException>(() => AccountRegistrar.Instance.RegisterAsync(
            new AccountRegistrationRequest { Origin = origin, Password = password, SettingsRoot = _root }));
        // Nothing may remain under the root after the HTTP failure.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var server in _servers)
        {
            await server.DisposeAsync();
        }

        // The servers are disposed first, then the root is deleted recursively.
        Directory.Delete(_root, recursive: true);
    }

    private async Task<(string Origin, OrgServerState State)> StartServerAsync(params string[] args)
    {
        // Port 0 lets the OS choose a free loopback port. After StartAsync, Urls holds the address
        // actually bound, which is why it is read only then.
        var server = OrgServerApp.Build(["--urls", "http://127.0.0.1:0", .. args]);
        _servers.Add(server);
        await server.StartAsync();
        return (server.Urls.Single(), server.Services.GetRequiredService<OrgServerState>());
    }
}
