using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Vault membership calls over an authenticated <see cref="SyncClient"/>: each request is one frame
/// answered by VAULT_META for the vault, or by ERROR.
/// </summary>
public sealed class SharingClient
{
    private readonly SyncClient _client;

    public SharingClient(SyncClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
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
}
