// Part of the org server stand-in (stubs/OrgServer; see OrgServerApp.cs): the real server can't be had.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Stubs.OrgServer;

/// <summary>
/// Everything the stand-in server holds, in memory: its escrow key pair, the accounts by user id,
/// and the tokens it issued (refresh and access tokens, each naming a user and device).
/// </summary>
public sealed class OrgServerState
{
    private readonly ConcurrentDictionary<string, (Guid UserId, Guid DeviceId)> _refreshTokens = new();

    /// <summary>The X25519 pair recovery-escrow blobs are sealed to; its public key is in /v1/help.</summary>
    public X25519KeyPair EscrowKeys { get; } = IdentityKeys.GenerateX25519();

    public ConcurrentDictionary<Guid, ServerAccount> Accounts { get; } = new();

    /// <summary>Access (session) tokens in force, each naming the user and device it was issued to.</summary>
    public ConcurrentDictionary<string, (Guid UserId, Guid DeviceId)> AccessTokens { get; } = new();

    /// <summary>The vaults the sync socket serves, by id; every read and change holds its lock.</summary>
    public Dictionary<Guid, ServerVault> Vaults { get; } = new();

    /// <summary>Signs the release manifests that UPDATE_AVAILABLE carries.</summary>
    public Ed25519KeyPair ReleaseSigningKeys { get; } = IdentityKeys.GenerateEd25519();

    /// <summary>The client release offered to older clients after AUTH_OK; null until one is published.</summary>
    public ClientReleaseManifest? Release { get; private set; }

    /// <summary>The published release's package, served at <c>/v1/updates/client/package</c>.</summary>
    public byte[] ReleasePackage { get; private set; } = [];

    /// <summary>Raised (by the session that wrote it) when a push, share, revoke or rotation commit moved a vault, for the other live sessions.</summary>
    public event EventHandler<VaultMetaMessage>? VaultChanged;

    public void NotifyVaultChanged(object session, VaultMetaMessage change) => VaultChanged?.Invoke(session, change);

    /// <summary>Raised with each published release, for the live sync sessions to offer it.</summary>
    public event Action<ClientReleaseManifest>? ReleasePublished;

    /// <summary>Publishes <paramref name="package"/> as client <paramref name="version"/>, its manifest signed.</summary>
    public void PublishRelease(string version, byte[] package)
    {
        var sha256 = SHA256.HashData(package);
        ReleasePackage = package;
        Release = new ClientReleaseManifest
        {
            Version = version,
            Sha256 = sha256,
            Size = package.Length,
            MinVersion = "",
            ManifestSig = IdentityKeys.Sign(ReleaseSigningKeys.SecretKey, ClientReleaseSigning.ManifestBytes(version, sha256, false, "")),
            PublishedAt = DateTimeOffset.UtcNow,
        };
        ReleasePublished?.Invoke(Release);
    }

    /// <summary>Stores the account under the client's user id; null when that id is empty or taken.</summary>
    public RegisterResponse? Register(RegisterRequest request)
    {
        var account = new ServerAccount
        {
            UserId = request.UserId,
            Username = request.Username,
            Email = request.Email,
            IdentityPublicKey = request.IdentityPublicKey,
            IdentityX25519PublicKey = request.IdentityX25519PublicKey,
            DeviceId = request.DeviceId,
            DevicePublicKey = request.DevicePublicKey,
            InviteToken = request.InviteToken,
            EntraIdToken = request.EntraIdToken,
        };
        if (request.UserId == Guid.Empty || !Accounts.TryAdd(request.UserId, account)) return null;
        var (session, refresh) = Issue(request.UserId, request.DeviceId);
        return new RegisterResponse
        {
            UserId = request.UserId,
            DeviceId = request.DeviceId,
            SessionToken = session,
            RefreshToken = refresh,
            ServerPublicKey = EscrowKeys.PublicKey,
        };
    }

    /// <summary>
    /// Exchanges a refresh token issued to the request's user and device for a new access token
    /// and a new refresh token; the old refresh token is spent. Null when it is unknown.
    /// </summary>
    public TokenRefreshResponse? Refresh(TokenRefreshRequest request)
    {
        var key = Convert.ToBase64String(request.RefreshToken ?? []);
        if (!_refreshTokens.TryGetValue(key, out var owner) || owner != (request.UserId, request.DeviceId)
            || !_refreshTokens.TryRemove(key, out _))
            return null;
        var (session, refresh) = Issue(owner.UserId, owner.DeviceId);
        return new TokenRefreshResponse { SessionToken = session, RefreshToken = refresh };
    }

    /// <summary>Keeps the escrow blob on the user's account; false when the user is unknown.</summary>
    public bool StoreEscrow(RecoveryEscrowRequest request)
    {
        if (!Accounts.TryGetValue(request.UserId, out var account)) return false;
        account.RecoveryEscrow = request.RecoveryEscrow;
        return true;
    }

    private (string Session, byte[] Refresh) Issue(Guid userId, Guid deviceId)
    {
        var session = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var refresh = RandomNumberGenerator.GetBytes(32);
        AccessTokens[session] = (userId, deviceId);
        _refreshTokens[Convert.ToBase64String(refresh)] = (userId, deviceId);
        return (session, refresh);
    }
}
