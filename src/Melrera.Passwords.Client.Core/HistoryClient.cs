/*
 * Queries a vault's item history over a SyncClient and builds ops that make a past version current
 * again. QueryAsync sends one query and reads replies until the page carrying its own query id
 * arrives, skipping pages for other queries. CreateRestoreOp only builds the op; RestoreAsync
 * pushes it.
 */
#pragma warning disable IDE0130
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core;

public sealed class HistoryClient
{
    private readonly SyncClient _client;

    public HistoryClient(SyncClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    public async Task<ItemHistoryPageMessage> QueryAsync(
        Guid vaultId,
        byte[] appFingerprint,
        byte[]? accountKey = null,
        Guid? beforeVersionId = null,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(appFingerprint);
        var query = new ItemHistoryQueryMessage
        {
            QueryId = Ids.NewUuidV7(),
            VaultId = vaultId,
            AppFingerprint = appFingerprint,
            AccountKey = accountKey?.Length == 32 ? accountKey : null,
            BeforeVersionId = beforeVersionId is { } before && before != Guid.Empty ? before : null,
            Limit = limit
        };

        var json = ProtocolJson.Serialize(query, ProtocolJsonContext.Default.ItemHistoryQueryMessage);
        await _client.SendAsync(Opcode.ItemHistoryQuery, json, cancellationToken);
        while (true)
        {
            var reply = await _client.ReceiveApplicationAsync(cancellationToken);
            // An error reply ends the wait with a SyncException, using PROTO and ERROR. when the
            // server leaves the code or message empty.
            if (reply.Opcode == Opcode.Error)
            {
                var err = ProtocolJson.Deserialize(reply.Payload, ProtocolJsonContext.Default.ErrorMessage);
                throw new SyncException(
                    string.IsNullOrEmpty(err.Code) ? "PROTO" : err.Code,
                    string.IsNullOrEmpty(err.Message) ? "ERROR." : err.Message);
            }

            if (reply.Opcode != Opcode.ItemHistoryPage)
            {
                throw new SyncException("PROTO", $"unexpected opcode {reply.Opcode} during ITEM_HISTORY_QUERY.");
            }

            var page = ProtocolJson.Deserialize(reply.Payload, ProtocolJsonContext.Default.ItemHistoryPageMessage);
            // A page for another query id is discarded and the loop reads again. The method
            // returns only on its own page, and otherwise exits only by an exception or
            // cancellation.
            if (page.QueryId == query.QueryId)
            {
                return page;
            }
        }
    }

    public Task<SyncAckMessage> RestoreAsync(SyncOp op, CancellationToken cancellationToken = default)
        => _client.PushAsync([op], cancellationToken);

    /// <summary>
    /// Build an item-put op that restores a fetched historical version. When <paramref name="dek"/>
    /// is supplied, the envelope is opened and re-sealed with it under the item-bound AAD.
    /// <paramref name="parentVersionId"/> should be the item's current version id (or null to
    /// create a new item).
    /// </summary>
    public static SyncOp CreateRestoreOp(
        Guid vaultId,
        ItemHistoryVersion version,
        Guid? parentVersionId,
        SecureBuffer? dek = null)
    {
        ArgumentNullException.ThrowIfNull(version);
        var envelope = version.Envelope;
        // With a key, the old envelope is opened and a new one sealed under the same AAD; without
        // a key, the stored envelope is reused unchanged.
        if (dek is not null)
        {
            // The AAD binds the item id, the epoch cast to uint and the vault id.
            var aad = Aad.Build("item", version.ItemId, (uint)version.Epoch, vaultId);
            using var plain = CipherEnvelope.Open(dek, version.Envelope, aad);
            envelope = CipherEnvelope.Seal(dek, plain.ReadOnlySpan, aad);
        }

        // Each call mints a new op id and version id, so building twice gives two distinct ops; a
        // restore is never marked deleted.
        return new SyncOp
        {
            OpId = Ids.NewUuidV7(),
            VaultId = vaultId,
            Kind = "item_put",
            ItemId = version.ItemId,
            VersionId = Ids.NewUuidV7(),
            ParentVersionId = parentVersionId,
            AppFingerprint = version.AppFingerprint,
            AccountKey = version.AccountKey,
            Epoch = version.Epoch,
            Envelope = envelope,
            Deleted = false,
            ClientTs = DateTimeOffset.UtcNow
        };
    }
}
