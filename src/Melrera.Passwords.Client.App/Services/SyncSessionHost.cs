using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Org sync while the vault is unlocked: each round connects to the configured server's sync socket
/// (so its handshake brings the current vaults, wraps and epochs), publishes vaults made here,
/// catches up and sends pending changes, then waits on that connection until the server reports a
/// vault change (or a minute passes, for local edits); after a failure it retries. Status is
/// reported on the UI dispatcher. Member admin runs over the live connection, and a client update
/// the server announces is downloaded and handed to the update service.
/// </summary>
internal sealed class SyncSessionHost : IDisposable
{
    private static readonly TimeSpan ResyncAfter = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    private readonly Dispatcher _dispatcher;
    /// <summary>One exchange at a time on the session: a sync and a member call read the same frames.</summary>
    private readonly SemaphoreSlim _session = new(1, 1);
    private CancellationTokenSource? _run;
    private SyncClient? _client;
    private SyncEngine? _engine;
    private string _origin = "";
    private DateTimeOffset? _lastSynced;
    /// <summary>The version being (or already) installed: each round's connection offers it again.</summary>
    private string? _updateVersion;

    public SyncSessionHost(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
    }

    /// <summary>Raised on the UI dispatcher after <see cref="Status"/> changed.</summary>
    public event EventHandler? StatusChanged;

    public SyncStatusSnapshot Status { get; private set; } = new();

    /// <summary>
    /// (Re)starts sync for the unlocked account. The socket's access token is
    /// <paramref name="idToken"/> (an Entra id token) when given, else one the server gives for the
    /// refresh token stored in the vault. Without a server URL sync stays offline.
    /// </summary>
    public void Start(IUnlockService unlock, string? idToken)
    {
        ArgumentNullException.ThrowIfNull(unlock);
        Stop();
        if (!OrgServerUrl.TryNormalize(ClientSettings.Load().ServerUrl, out var origin, out _))
            return;
        _origin = origin;
        _run = new CancellationTokenSource();
        _ = RunAsync(unlock, origin, idToken, _run.Token);
    }

    /// <summary>Ends the session; the status goes back to offline.</summary>
    public void Stop()
    {
        if (_run is null)
            return;
        _run.Cancel();
        _run.Dispose();
        _run = null;
        Report(CancellationToken.None, new SyncStatusSnapshot { LastSyncedAt = _lastSynced });
    }

    public void Dispose() => Stop();

    public async Task<IReadOnlyList<TeamMemberEntry>> ListMembersAsync(IUnlockService unlock, Guid vaultId, CancellationToken cancellationToken = default)
    {
        var members = await WithSharingAsync(sharing => sharing.ListMembersAsync(vaultId, cancellationToken), cancellationToken).ConfigureAwait(false);
        return members.Select(m => new TeamMemberEntry { UserId = m.UserId, Email = m.Username, Role = m.Role }).ToList();
    }

    public async Task<IReadOnlyList<string>> ListDirectoryAccountsAsync(IUnlockService unlock, CancellationToken cancellationToken = default)
    {
        var users = await WithSharingAsync(sharing => sharing.ListDirectoryUsersAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        return users.Select(u => u.Username).ToList();
    }

    public Task<string> ShareMemberAsync(IUnlockService unlock, Guid vaultId, string email, string role, CancellationToken cancellationToken = default)
        => WithSharingAsync(sharing => sharing.ShareMemberAsync(unlock, vaultId, email, role, cancellationToken), cancellationToken);

    public Task RevokeMemberAsync(IUnlockService unlock, Guid vaultId, Guid userId, CancellationToken cancellationToken = default)
        => WithSharingAsync(sharing => sharing.RevokeMemberAsync(vaultId, userId, cancellationToken), cancellationToken);

    /// <summary>
    /// Fills <paramref name="history"/> with the server's page over the live connection, taking
    /// turns with sync as sharing does; stays on the caller's thread. Does nothing while offline.
    /// </summary>
    public async Task LoadHistoryAsync(HistoryViewModel history)
    {
        await _session.WaitAsync();
        try
        {
            if (_client is { IsConnected: true } client)
                await history.LoadAsync(new HistoryClient(client));
        }
        finally
        {
            _session.Release();
        }
    }

    private async Task<T> WithSharingAsync<T>(Func<SharingClient, Task<T>> call, CancellationToken cancellationToken)
    {
        await _session.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var client = _client is { IsConnected: true } connected
                ? connected
                : throw new InvalidOperationException("Not connected to the org server. Check the sync status and try again.");
            var sharing = new SharingClient(client, _origin);
            // A vault made since this round's handshake reaches the server before its members are.
            await _engine!.PublishLocalVaultsAsync(sharing, cancellationToken).ConfigureAwait(false);
            return await call(sharing).ConfigureAwait(false);
        }
        finally
        {
            _session.Release();
        }
    }

    private async Task RunAsync(IUnlockService unlock, string origin, string? idToken, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Report(ct, new SyncStatusSnapshot { State = SyncConnectionState.Connecting, LastSyncedAt = _lastSynced });
                while (true)
                    await RoundAsync(unlock, origin, idToken, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Report(ct, new SyncStatusSnapshot { State = SyncConnectionState.Error, LastSyncedAt = _lastSynced, Detail = "Cannot sync: " + ex.Message });
                // Without a session token only a new sign-in helps.
                if (ex is UnauthorizedAccessException)
                    return;
            }

            try
            {
                await Task.Delay(RetryAfter, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task RoundAsync(IUnlockService unlock, string origin, string? idToken, CancellationToken ct)
    {
        var vault = unlock.Vault;
        if (vault is null || !unlock.TryCopySyncKeys(out var deviceId, out var identitySk, out var deviceSk))
            throw new OperationCanceledException("The vault is locked.", ct);
        await using var client = await ConnectAsync(unlock, vault, deviceId, identitySk, deviceSk, origin, idToken, ct).ConfigureAwait(false);
        using var changed = new SemaphoreSlim(0);
        client.VaultChanged += (_, _) => changed.Release();
        client.UpdateAvailable += (_, update) => _ = Task.Run(() => InstallUpdateAsync(origin, update));
        var engine = new SyncEngine(client, vault);
        _engine = engine;
        _client = client;
        try
        {
            await SyncOnceAsync(ct, async () =>
            {
                await engine.PublishLocalVaultsAsync(new SharingClient(client, origin), ct).ConfigureAwait(false);
                await engine.SyncAsync(ct).ConfigureAwait(false);
            }).ConfigureAwait(false);
            await changed.WaitAsync(ResyncAfter, ct).ConfigureAwait(false);
        }
        finally
        {
            await _session.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            _client = null;
            _engine = null;
            _session.Release();
        }
    }

    private async Task SyncOnceAsync(CancellationToken ct, Func<Task> work)
    {
        Report(ct, new SyncStatusSnapshot { State = SyncConnectionState.Syncing, LastSyncedAt = _lastSynced });
        await _session.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await work().ConfigureAwait(false);
        }
        finally
        {
            _session.Release();
        }
        _lastSynced = DateTimeOffset.Now;
        Report(ct, new SyncStatusSnapshot { State = SyncConnectionState.Online, LastSyncedAt = _lastSynced });
    }

    private static async Task<SyncClient> ConnectAsync(
        IUnlockService unlock, VaultDb vault, Guid deviceId, SecureBuffer identitySk, SecureBuffer deviceSk,
        string origin, string? idToken, CancellationToken ct)
    {
        using (identitySk)
        using (deviceSk)
        {
            var accessToken = string.IsNullOrWhiteSpace(idToken)
                ? await RefreshAccessTokenAsync(unlock.UserId, deviceId, vault, origin, ct).ConfigureAwait(false)
                : Encoding.UTF8.GetBytes(idToken);
            return await SyncClient.ConnectAsync(
                new Uri(OrgServerUrl.ToWebSocketUrl(origin)), accessToken, unlock.UserId, deviceId, identitySk, deviceSk,
                cancellationToken: ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Spends the stored refresh token at <c>POST /v1/auth/refresh</c> and keeps the new one; the
    /// session token it returns is the access token.
    /// </summary>
    private static async Task<byte[]> RefreshAccessTokenAsync(Guid userId, Guid deviceId, VaultDb vault, string origin, CancellationToken ct)
    {
        var stored = vault.GetMeta(MetaKeys.RefreshToken);
        if (string.IsNullOrEmpty(stored))
            throw new UnauthorizedAccessException("no session on this device. Sign in to sync.");
        using var http = new HttpClient { BaseAddress = new Uri(origin + "/"), Timeout = TimeSpan.FromSeconds(15) };
        using var response = await http.PostAsJsonAsync(
            "v1/auth/refresh",
            new TokenRefreshRequest { UserId = userId, DeviceId = deviceId, RefreshToken = Convert.FromBase64String(stored) },
            ProtocolJsonContext.Default.TokenRefreshRequest,
            ct).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("no session: the org server refused this device's sign-in. Sign in to sync.");
        response.EnsureSuccessStatusCode();
        var tokens = await response.Content.ReadFromJsonAsync(ProtocolJsonContext.Default.TokenRefreshResponse, ct).ConfigureAwait(false)
            ?? throw new IOException("The org server sent no session.");
        vault.SetMeta(MetaKeys.RefreshToken, Convert.ToBase64String(tokens.RefreshToken));
        return Encoding.UTF8.GetBytes(tokens.SessionToken);
    }

    /// <summary>
    /// Downloads a newer client package, checks it against the announced SHA-256 and hands it to the
    /// update service, which installs it once this app has exited.
    /// </summary>
    private async Task InstallUpdateAsync(string origin, ClientUpdateAvailableMessage update)
    {
        if (!ProductInfo.IsNewer(update.Version, ProductInfo.Version) || update.Version == _updateVersion)
            return;
        _updateVersion = update.Version;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(origin + "/"), Timeout = TimeSpan.FromMinutes(5) };
            var package = await http.GetByteArrayAsync(update.PackageUrl.TrimStart('/')).ConfigureAwait(false);
            if (!SHA256.HashData(package).AsSpan().SequenceEqual(update.Sha256))
                return;
            var msiPath = Path.Combine(Path.GetTempPath(), $"Melrera.Passwords.Client.{update.Version}.msi");
            await File.WriteAllBytesAsync(msiPath, package).ConfigureAwait(false);
            if (UpdateServiceClient.Submit(msiPath, out _) == UpdateServiceClient.SubmitResult.Accepted)
                await _dispatcher.InvokeAsync(() => Application.Current?.Shutdown());
        }
        catch (Exception)
        {
            // The update is offered again on the next round's connection.
            _updateVersion = null;
        }
    }

    /// <summary>Applies the snapshot on the UI thread unless the run that reported it was stopped since.</summary>
    private void Report(CancellationToken run, SyncStatusSnapshot status)
    {
        void Apply()
        {
            if (run.IsCancellationRequested)
                return;
            Status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        if (_dispatcher.CheckAccess())
            Apply();
        else
            _dispatcher.InvokeAsync(Apply);
    }
}
