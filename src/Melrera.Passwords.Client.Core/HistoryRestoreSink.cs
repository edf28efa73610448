/*
 * Lets a history restore take effect on this device whether or not a sync client is present. The
 * local store is written only after the push or queue step, so a push that throws leaves it
 * untouched.
 */
#pragma warning disable IDE0130
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Pushes a restore op through the sync client when one is supplied, otherwise queues it as a
/// pending op, then applies it to the local store.
/// </summary>
public sealed class HistoryRestoreSink : IHistoryRestoreSink
{
    private readonly VaultDb _db;
    private readonly SyncClient? _client;

    public HistoryRestoreSink(VaultDb db, SyncClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        _db = db;
        _client = client;
    }

    public async Task RestoreAsync(SyncOp op, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(op);
        if (_client is not null)
        {
            await _client.PushAsync([op], cancellationToken);
        }
        else
        {
            // The pending row holds the op serialized as JSON, keyed by its op id.
            _db.UpsertPendingOp(new PendingOpRow
            {
                OpId = op.OpId,
                Payload = ProtocolJson.Serialize(
                    op,
                    Melrera.Passwords.Protocol.ProtocolJsonContext.Default.SyncOp),
                CreatedAt = DateTimeOffset.UtcNow
            });
        }

        ApplyLocal(op);
    }

    private void ApplyLocal(SyncOp op)
    {
        // An op without an item id, version id, envelope or fingerprint changes nothing locally.
        if (op.ItemId is not { } itemId || op.VersionId is not { } versionId
            || op.Envelope is null || op.AppFingerprint is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // The version row is written even when the vault is unknown locally. ServerTs here is the
        // local clock, not a server time.
        _db.UpsertItemVersion(new ItemVersionRow
        {
            VersionId = versionId,
            ItemId = itemId,
            VaultId = op.VaultId,
            AppFingerprint = op.AppFingerprint,
            AccountKey = op.AccountKey,
            Epoch = op.Epoch,
            Envelope = op.Envelope,
            Deleted = op.Deleted || op.Kind == "item_delete",
            ServerTs = now
        });

        // Without a local vault row the current-item row is left alone, so only the history gains
        // the version.
        if (_db.GetVault(op.VaultId) is null)
        {
            return;
        }

        // The item now points at the new version with the given parent. It counts as deleted when
        // the flag is set or the kind is item_delete.
        _db.UpsertItem(new ItemRow
        {
            ItemId = itemId,
            VaultId = op.VaultId,
            VersionId = versionId,
            ParentVersionId = op.ParentVersionId,
            AppFingerprint = op.AppFingerprint,
            AccountKey = op.AccountKey,
            Epoch = op.Epoch,
            Envelope = op.Envelope,
            Deleted = op.Deleted || op.Kind == "item_delete",
            UpdatedAt = now
        });
    }
}
