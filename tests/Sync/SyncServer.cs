using System.Net.WebSockets;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Shared;
using Melrera.Passwords.Stubs.OrgServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Melrera.Passwords.Tests.Sync;

/// <summary>
/// The org server stand-in hosted in-process on a free loopback port, with accounts registered and
/// devices connected the way the app does it (registrar, recovery-key unlock, sync keys, socket).
/// </summary>
public sealed class SyncServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _root = Directory.CreateTempSubdirectory("melrera-sync-").FullName;
    private readonly List<SyncDevice> _devices = [];

    private SyncServer(WebApplication app) => _app = app;

    public string Origin => _app.Urls.Single();

    public Uri WsUri => new(OrgServerUrl.ToWebSocketUrl(Origin));

    public OrgServerState State => _app.Services.GetRequiredService<OrgServerState>();

    public static async Task<SyncServer> StartAsync()
    {
        var app = OrgServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new SyncServer(app);
    }

    /// <summary>A new account on a machine of its own; returns its store and recovery key.</summary>
    public async Task<(UserStoreLayout Layout, byte[] RecoveryKey)> RegisterAsync(string email)
    {
        using var password = SecureBuffer.CopyFrom("correct horse battery staple"u8);
        var result = await AccountRegistrar.Instance.RegisterAsync(new AccountRegistrationRequest
        {
            Origin = Origin, Password = password, Email = email, SettingsRoot = NewMachine()
        });
        using (result.RecoveryKey)
        {
            return (result.Layout, result.RecoveryKey.ReadOnlySpan.ToArray());
        }
    }

    /// <summary>The client has no device enrolment: a second device is the same store on another machine.</summary>
    public UserStoreLayout CopyToNewMachine(UserStoreLayout layout)
    {
        var copy = new UserStoreLayout(layout.UserId, NewMachine());
        Directory.CreateDirectory(copy.UserDirectory);
        foreach (var file in Directory.GetFiles(layout.UserDirectory))
        {
            File.Copy(file, Path.Combine(copy.UserDirectory, Path.GetFileName(file)));
        }

        return copy;
    }

    /// <summary>The access token the server issued to the device at registration.</summary>
    public byte[] Token(Guid userId, Guid deviceId) =>
        System.Text.Encoding.UTF8.GetBytes(State.AccessTokens.First(t => t.Value == (userId, deviceId)).Key);

    public UnlockService Unlock(UserStoreLayout layout, byte[] recoveryKey)
    {
        var unlock = new UnlockService(layout);
        using var key = SecureBuffer.CopyFrom(recoveryKey);
        unlock.UnlockWithRecoveryAsync(key).GetAwaiter().GetResult();
        return unlock;
    }

    public async Task<SyncDevice> ConnectAsync(UserStoreLayout layout, byte[] recoveryKey)
    {
        var unlock = Unlock(layout, recoveryKey);
        var device = new SyncDevice(unlock, await OpenAsync(unlock), Origin);
        _devices.Add(device);
        return device;
    }

    /// <summary>A new sync connection for the unlocked store, as the app opens one for each round, or over <paramref name="socket"/>.</summary>
    public async Task<SyncClient> OpenAsync(UnlockService unlock, WebSocket? socket = null)
    {
        Assert.True(unlock.TryCopySyncKeys(out var deviceId, out var identitySk, out var deviceSk));
        using (identitySk)
        using (deviceSk)
        {
            var token = Token(unlock.UserId, deviceId);
            return socket is null
                ? await SyncClient.ConnectAsync(WsUri, token, unlock.UserId, deviceId, identitySk!, deviceSk!)
                : await SyncClient.ConnectAsync(socket, token, unlock.UserId, deviceId, identitySk!, deviceSk!);
        }
    }

    /// <summary>A new account's store on two machines, both connected.</summary>
    public async Task<(SyncDevice One, SyncDevice Two)> TwoDevicesAsync()
    {
        var (layout, recoveryKey) = await RegisterAsync("ann@example.org");
        var copy = CopyToNewMachine(layout);
        return (await ConnectAsync(layout, recoveryKey), await ConnectAsync(copy, recoveryKey));
    }

    /// <summary>Ann connected with a published team vault, and Bob registered.</summary>
    public async Task<(SyncDevice Ann, Guid VaultId, UserStoreLayout Bob, byte[] BobKey)> TeamAsync()
    {
        var (annLayout, annKey) = await RegisterAsync("ann@example.org");
        var (bobLayout, bobKey) = await RegisterAsync("bob@example.org");
        var ann = await ConnectAsync(annLayout, annKey);
        var vaultId = ann.Unlock.CreateTeamVault("Team");
        await ann.SyncAsync();
        return (ann, vaultId, bobLayout, bobKey);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var device in _devices)
        {
            await device.DisposeAsync();
        }

        await _app.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    private string NewMachine() => Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>One unlocked, connected store: its items, its sync engine and its sharing calls.</summary>
public sealed class SyncDevice(UnlockService unlock, SyncClient client, string origin) : IAsyncDisposable
{
    public UnlockService Unlock { get; } = unlock;
    public SyncClient Client { get; private set; } = client;
    public SharingClient Sharing => new(Client, origin);
    public VaultImportExport Io { get; } = unlock.CreateImportExport()!;
    public VaultDb Db => Unlock.Vault;

    public Guid PersonalVault => Io.ListVaultsForUi().Single(v => v.Kind == "personal").VaultId;

    /// <summary>As the app syncs: vaults made here are published, then pull and push.</summary>
    public async Task SyncAsync()
    {
        var engine = new SyncEngine(Client, Db);
        await engine.PublishLocalVaultsAsync(Sharing);
        await engine.SyncAsync();
    }

    /// <summary>A round as the app's sync host runs it: a new connection (a fresh handshake), then <see cref="SyncAsync"/>.</summary>
    public async Task RoundAsync(SyncServer server)
    {
        await Client.DisposeAsync();
        Client = await server.OpenAsync(Unlock);
        await SyncAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        Io.Dispose();
        Unlock.Dispose();
    }
}
