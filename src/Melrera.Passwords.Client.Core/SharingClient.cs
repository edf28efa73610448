using System.Net.Http.Headers;
using System.Net.Http.Json;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Vault membership calls over an authenticated <see cref="SyncClient"/>: each request is one frame
/// answered by VAULT_META for the vault, or by ERROR. The member and directory lists are read over
/// REST from the org at <c>origin</c>, with the session token the server gave in AUTH_OK.
/// </summary>
public sealed class SharingClient
{
    private readonly SyncClient _client;
    private readonly string? _origin;

    public SharingClient(SyncClient client, string? origin = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
        _origin = origin;
    }

    /// <summary>Registers a vault made on this device (VAULT_CREATE) with its owner wrap and sealed name.</summary>
    public Task<VaultMetaMessage> CreateVaultAsync(
        VaultCreateMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        return new RotationClient(_client).SendMetaAsync(
            Opcode.VaultCreate,
            ProtocolJson.Serialize(message, ProtocolJsonContext.Default.VaultCreateMessage),
            cancellationToken);
    }

    /// <summary>The vault's members with their roles (<c>GET /v1/vaults/{id}/members</c>).</summary>
    public async Task<IReadOnlyList<VaultMemberDto>> ListMembersAsync(Guid vaultId, CancellationToken cancellationToken = default)
        => (await GetAsync($"v1/vaults/{vaultId}/members", ProtocolJsonContext.Default.VaultMembersResponse, cancellationToken)
            .ConfigureAwait(false)).Members;

    /// <summary>The organization's accounts with their public keys (<c>GET /v1/directory/users</c>).</summary>
    public async Task<IReadOnlyList<DirectoryUserDto>> ListDirectoryUsersAsync(CancellationToken cancellationToken = default)
        => (await GetAsync("v1/directory/users", ProtocolJsonContext.Default.DirectoryUsersResponse, cancellationToken)
            .ConfigureAwait(false)).Users;

    /// <summary>
    /// Shares a team vault with the directory account named <paramref name="username"/> (matched
    /// without regard to case): the vault's DEK, copied from <paramref name="unlock"/>, is wrapped to
    /// that account's X25519 public key and sent as VAULT_SHARE with the role. Returns a status line
    /// for the member dialog.
    /// </summary>
    public async Task<string> ShareMemberAsync(
        IUnlockService unlock,
        Guid vaultId,
        string username,
        string role,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(unlock);
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        if (!Permissions.TryParse(role, out _))
        {
            throw new ArgumentException($"Unknown vault role '{role}'.", nameof(role));
        }

        IReadOnlyList<DirectoryUserDto> users = await ListDirectoryUsersAsync(cancellationToken).ConfigureAwait(false);
        DirectoryUserDto member = users.FirstOrDefault(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new SyncException("NOT_FOUND", $"No account {username.Trim()} in the organization's directory.");
        if (!unlock.TryCopyTeamDek(vaultId, out SecureBuffer dek, out int epoch))
        {
            throw new SyncException("FORBIDDEN", "The team vault's key is not available on this device.");
        }

        byte[] wrap;
        using (dek)
        {
            wrap = VaultDek.WrapForMember(dek, member.PublicKey, (uint)epoch, vaultId, member.Id);
        }

        await new RotationClient(_client).SendMetaAsync(
            Opcode.VaultShare,
            ProtocolJson.Serialize(
                new VaultShareMessage { OpId = Ids.NewUuidV7(), VaultId = vaultId, UserId = member.Id, Role = role, Wrap = wrap },
                ProtocolJsonContext.Default.VaultShareMessage),
            cancellationToken).ConfigureAwait(false);
        return $"Shared with {member.Username} ({role}).";
    }

    /// <summary>Removes <paramref name="userId"/> from the vault (VAULT_REVOKE).</summary>
    public Task<VaultMetaMessage> RevokeMemberAsync(Guid vaultId, Guid userId, CancellationToken cancellationToken = default)
        => new RotationClient(_client).SendMetaAsync(
            Opcode.VaultRevoke,
            ProtocolJson.Serialize(
                new VaultRevokeMessage { OpId = Ids.NewUuidV7(), VaultId = vaultId, UserId = userId },
                ProtocolJsonContext.Default.VaultRevokeMessage),
            cancellationToken);

    private async Task<T> GetAsync<T>(string path, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
    {
        if (!OrgServerUrl.TryNormalize(_origin, out string origin, out string error))
        {
            throw new SyncException("PROTO", error);
        }

        using HttpClient http = new() { BaseAddress = new Uri(origin + "/"), Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _client.AuthOk.SessionToken);
        using HttpResponseMessage response = await http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new SyncException(
                response.StatusCode == System.Net.HttpStatusCode.NotFound ? "NOT_FOUND" : "FORBIDDEN",
                $"The org server refused {path} ({(int)response.StatusCode}).");
        }

        return await response.Content.ReadFromJsonAsync(typeInfo, cancellationToken).ConfigureAwait(false)
            ?? throw new SyncException("PROTO", $"Empty answer from {path}.");
    }
}
