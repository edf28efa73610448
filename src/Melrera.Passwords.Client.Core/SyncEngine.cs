/*
 * Keeps the local vault database in step with the org server. It first creates or refreshes vault
 * rows from the auth bundle, then pulls catch-up events for each vault and stores them as item
 * versions, item heads and cursors, and finally pushes queued pending ops and applies the server's
 * acks. Pending ops are stored as serialized SyncOp payloads. Pulls read them so that an item with
 * a local op in flight keeps its local head, and pushes delete them only once the server
 * acknowledges them. Stored cursor revisions only move forward, both in the sync-state rows and on
 * the vault rows.
 */
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Orchestrates pull (catchup) and push (pending ops) against the org server over
/// <see cref="SyncClient"/>, persisting results into <see cref="VaultDb"/>.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>
    /// Several methods read this client's AuthOk bundle, which supplies the server-known vault
    /// cursors and DEK wraps.
    /// </summary>
    private readonly SyncClient _client;
    private readonly VaultDb _db;

    public SyncEngine(SyncClient client, VaultDb db)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(db);
        _client = client;
        _db = db;
    }

    /// <summary>Reconcile local state with the server: catch up every vault, then drain pending ops.</summary>
    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        // Vault rows must exist before pulling, because LocalCursors only builds cursors for team
        // or personal vault rows and server-listed vaults. Orphan pruning runs before the pull so
        // that emptied placeholder vaults are not pulled at all.
        EnsureVaultsFromAuth();
        DropEmptyOrphanPersonals();
        await PullAllAsync(cancellationToken);
        // Draining runs after the pull so the queue also contains heads that RequeueMissingHeads
        // re-queued during the pull.
        await DrainPendingAsync(cancellationToken);
    }

    /// <summary>Catch up + drain for a single vault only (dashboard refresh while unlocked).</summary>
    public async Task SyncVaultAsync(Guid vaultId, CancellationToken cancellationToken = default)
    {
        // Unlike SyncAsync, this path does not prune orphan personal vaults. It only refreshes
        // vault rows from the auth bundle.
        EnsureVaultsFromAuth();
        SyncStateRow? state = _db.GetSyncState(vaultId);
        // A stored revision is signed, so Math.Max clamps a negative value to 0 before the ulong
        // cast. For example, -5 becomes 0 and the vault is fetched from the start.
        VaultCursor cursor = new VaultCursor
        {
            VaultId = vaultId,
            Revision = (ulong)Math.Max(state?.Revision ?? 0, 0)
        };
        await PullVaultAsync(cursor, cancellationToken);
        await DrainPendingAsync(cancellationToken, vaultId);
    }

    /// <summary>Pull catchup for every known cursor and persist results.</summary>
    public async Task PullAllAsync(CancellationToken cancellationToken = default)
    {
        // Cursors are pulled one vault at a time, so the first vault whose pull throws stops the
        // vaults after it from being pulled in this call.
        foreach (VaultCursor cursor in LocalCursors())
        {
            await PullVaultAsync(cursor, cancellationToken);
        }
    }

    /// <summary>Drain pending ops grouped per vault (team vaults first). Removes acknowledged; leaves failed.</summary>
    public Task DrainPendingAsync(CancellationToken cancellationToken = default) =>
        DrainPendingAsync(cancellationToken, onlyVault: null);

    private async Task DrainPendingAsync(
        CancellationToken cancellationToken,
        Guid? onlyVault)
    {
        // Every queued row is deserialized here with no try/catch, so one malformed payload makes
        // the whole drain throw.
        IReadOnlyList<PendingOpRow> pending = _db.ListPendingOps();
        if (pending.Count == 0)
        {
            return;
        }

        // Ops are grouped per vault in queue order. vaultOrder records each vault once, the first
        // time one of its ops appears.
        Dictionary<Guid, List<SyncOp>> groups = new Dictionary<Guid, List<SyncOp>>();
        List<Guid> vaultOrder = new List<Guid>();
        foreach (PendingOpRow row in pending)
        {
            SyncOp op = ProtocolJson.Deserialize<SyncOp>(row.Payload, ProtocolJsonContext.Default.SyncOp);
            // When a single vault is requested, ops for other vaults stay in the queue untouched.
            if (onlyVault is { } v && op.VaultId != v)
            {
                continue;
            }

            if (!groups.TryGetValue(op.VaultId, out List<SyncOp>? list))
            {
                list = new List<SyncOp>();
                groups[op.VaultId] = list;
                vaultOrder.Add(op.VaultId);
            }

            list.Add(op);
        }

        // The sort puts team vaults ahead of personal ones. List.Sort is not stable, so vaults of
        // the same kind may not keep their queue order.
        vaultOrder.Sort(CompareVaultPushOrder);

        foreach (Guid vaultId in vaultOrder)
        {
            await PushVaultOpsAsync(groups[vaultId], cancellationToken);
        }
    }

    /// <summary>Pull catch-up for one vault cursor; on a bad cursor, refetch the vault from revision 0 once.</summary>
    private async Task PullVaultAsync(VaultCursor cursor, CancellationToken cancellationToken)
    {
        SyncPullResult result;
        try
        {
            // The cursor revision tells the server which events this device has already seen. The
            // result collects the catch-up and completion frames for that vault.
            result = await _client.PullAsync([cursor], cancellationToken);
        }
        catch (SyncException ex) when (ex.Code == "FULL_RESYNC")
        {
            VaultCursor resync = new VaultCursor { VaultId = cursor.VaultId, Revision = 0 };
            result = await _client.PullAsync([resync], cancellationToken);
        }

        // Catch-ups are applied before completes, so RequeueMissingHeads compares the server heads
        // with local items that already include the pulled events.
        foreach (SyncCatchupMessage catchup in result.Catchups)
        {
            ApplyCatchup(catchup);
        }

        foreach (SyncCompleteMessage complete in result.Completes)
        {
            RequeueMissingHeads(complete);
            // The complete frame's revision is stored, but PersistCursor never moves a stored
            // cursor backwards.
            PersistCursor(complete.VaultId, complete.Revision, lastAck: null);
        }
    }

    /// <summary>Push pending ops for ONE vault; isolate rejected items so siblings still land.</summary>
    private async Task PushVaultOpsAsync(List<SyncOp> ops, CancellationToken cancellationToken)
    {
        // Every vault's ops are first sent in batches. An item-level rejection anywhere aborts the
        // batching and falls back to pushing each op alone. Connection and other errors propagate
        // to the caller.
        try
        {
            await PushInBatchesAsync(ops, cancellationToken);
        }
        catch (SyncException ex) when (IsItemRejection(ex))
        {
            // Each op is retried as its own batch, so a rejection affects only that op. The op
            // stays queued because PushBatchAsync deletes only acknowledged ops.
            foreach (SyncOp op in ops)
            {
                try
                {
                    await PushBatchAsync(new List<SyncOp>(1) { op }, cancellationToken);
                }
                catch (SyncException inner) when (IsItemRejection(inner))
                {
                    // Leave only this item in-queue.
                }
            }
        }
    }

    private async Task PushInBatchesAsync(
        List<SyncOp> ops,
        CancellationToken cancellationToken)
    {
        List<SyncOp> batch = new List<SyncOp>();
        const int maxBatchBytes = 12 * 1024;
        // The estimate starts at 12 bytes and grows by each op's serialized length plus one
        // separator byte. It is reset to 12 after every flush.
        int estimated = 12;
        foreach (SyncOp op in ops)
        {
            byte[] one = ProtocolJson.Serialize(op, ProtocolJsonContext.Default.SyncOp);
            int add = one.Length + 1;
            // The current batch is flushed before adding an op when it already holds 64 ops or
            // when the op would push the estimate over the limit. With 70 small ops, the first
            // batch sends ops 1 to 64 and the final flush sends 65 to 70. A batch is never empty,
            // so one oversized op is still sent on its own.
            if (batch.Count > 0 && (batch.Count >= 64 || estimated + add > maxBatchBytes * 64))
            {
                await PushBatchAsync(batch, cancellationToken);
                batch.Clear();
                estimated = 12;
            }

            batch.Add(op);
            estimated += add;
        }

        if (batch.Count > 0)
        {
            await PushBatchAsync(batch, cancellationToken);
        }
    }

    /// <summary>
    /// These codes count as a rejection of individual items, which triggers the one-by-one
    /// fallback. A PROTO error whose message mentions WebSocket is treated as a transport failure
    /// and propagates instead.
    /// </summary>
    private static bool IsItemRejection(SyncException ex) =>
        ex.Code is "NOT_FOUND" or "BAD_EPOCH" or "FORBIDDEN" or "TOO_LARGE"
        || (ex.Code == "PROTO" && !ex.Message.Contains("WebSocket", StringComparison.OrdinalIgnoreCase));

    private int CompareVaultPushOrder(Guid left, Guid right)
    {
        bool leftPersonal = !IsTeam(left);
        bool rightPersonal = !IsTeam(right);
        // false sorts before true, so a team vault (personal = false) compared with a personal one
        // gives -1 and is pushed first. A vault with no local row counts as personal.
        return leftPersonal.CompareTo(rightPersonal);
    }

    private bool IsTeam(Guid vaultId) =>
        string.Equals(_db.GetVault(vaultId)?.Kind, "team", StringComparison.OrdinalIgnoreCase);

    /// <summary>Re-push local heads missing after an interrupted pull.</summary>
    private void RequeueMissingHeads(SyncCompleteMessage complete)
    {
        // Without a heads list in the complete frame there is nothing to compare against, so
        // nothing is re-queued.
        if (complete.Heads is not { } heads)
        {
            return;
        }

        VaultRow? vault = _db.GetVault(complete.VaultId);
        if (vault is null)
        {
            return;
        }

        // The set is built once per complete frame, and each re-queued version is added to it so
        // the same version is not queued twice in this pass.
        HashSet<Guid> pendingVersions = PendingVersionIds(complete.VaultId);

        foreach (ItemRow item in _db.ListItems(complete.VaultId))
        {
            // Only live items whose version is not already queued and that the server's heads list
            // does not mention are candidates for re-upload.
            if (!ShouldUploadLocalHead(item.ItemId, item.Deleted, pendingVersions.Contains(item.VersionId), heads))
            {
                continue;
            }

            if (!CanUpload(vault, item))
            {
                continue;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The local head is re-sent as a fresh item_put with a new op id, copying the item's
            // version, parent, key fields, epoch and envelope as stored.
            SyncOp op = new SyncOp
            {
                OpId = Ids.NewUuidV7(),
                VaultId = item.VaultId,
                Kind = "item_put",
                ItemId = item.ItemId,
                VersionId = item.VersionId,
                ParentVersionId = item.ParentVersionId,
                AppFingerprint = item.AppFingerprint,
                AccountKey = item.AccountKey,
                Epoch = item.Epoch,
                Envelope = item.Envelope,
                Deleted = item.Deleted,
                ClientTs = now
            };
            // The op is only queued here. It is sent by the DrainPendingAsync call that follows
            // the pull.
            _db.UpsertPendingOp(new PendingOpRow
            {
                OpId = op.OpId,
                Payload = ProtocolJson.Serialize(op, ProtocolJsonContext.Default.SyncOp),
                CreatedAt = now
            });
            pendingVersions.Add(item.VersionId);
        }
    }

    private bool HasPendingItem(Guid itemId)
    {
        // This scans and deserializes the whole queue on every call, so each pulled item event
        // costs one pass over the pending ops.
        foreach (PendingOpRow row in _db.ListPendingOps())
        {
            try
            {
                SyncOp op = ProtocolJson.Deserialize<SyncOp>(row.Payload, ProtocolJsonContext.Default.SyncOp);
                if (op.ItemId is { } id && id == itemId)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Ignore malformed queue rows.
            }
        }

        return false;
    }

    private HashSet<Guid> PendingVersionIds(Guid vaultId)
    {
        HashSet<Guid> ids = new HashSet<Guid>();
        foreach (PendingOpRow row in _db.ListPendingOps())
        {
            SyncOp op;
            try
            {
                op = ProtocolJson.Deserialize<SyncOp>(row.Payload, ProtocolJsonContext.Default.SyncOp);
            }
            catch (Exception)
            {
                continue;
            }

            // Only ops for this vault with a real version id are counted. Guid.Empty is excluded
            // so that ops without a version do not match anything.
            if (op.VaultId == vaultId && op.VersionId is { } v && v != Guid.Empty)
            {
                ids.Add(v);
            }
        }

        return ids;
    }

    private static bool CanUpload(VaultRow vault, ItemRow item)
    {
        // An item is sendable only with a non-empty envelope, a fingerprint of exactly
        // AppFingerprint.Size bytes, and, when present, a 32-byte account key.
        if (item.Envelope.Length == 0 || item.AppFingerprint.Length != AppFingerprint.Size)
        {
            return false;
        }

        if (item.AccountKey is { } ak && ak.Length != 32)
        {
            return false;
        }

        // A vault epoch of 0 or less accepts any item epoch. Otherwise the item must carry the
        // vault's current epoch, so an item with epoch 2 in an epoch-3 vault is not re-queued.
        return vault.Epoch <= 0 || item.Epoch == vault.Epoch;
    }

    private async Task PushBatchAsync(
        List<SyncOp> ops,
        CancellationToken cancellationToken)
    {
        SyncAckMessage ack = await _client.PushAsync(ops, cancellationToken);

        // Only op ids in the ack are dequeued. Ops the server did not acknowledge stay queued for
        // the next drain.
        HashSet<Guid> accepted = new HashSet<Guid>(ack.OpIds);
        foreach (SyncOp op in ops)
        {
            if (!accepted.Contains(op.OpId))
            {
                continue;
            }

            _db.DeletePendingOp(op.OpId);
            // An op that lost a conflict is answered but not kept: the winner becomes the head.
            if (ack.Conflicts.Find(c => c.OpId == op.OpId) is { } conflict)
            {
                // A conflicting op is still dequeued, but its own version is not written as the
                // head. The server's winning version replaces it.
                ApplyConflictWinner(op, conflict);
                continue;
            }

            ApplyLocalOp(op);
        }

        // Each returned cursor is stored with the last acknowledged op id. That id is the same for
        // every vault in this ack, and it is null when nothing was acknowledged, which keeps the
        // stored value.
        foreach (VaultCursor cursor in ack.NewCursors)
        {
            Guid? lastAck = ack.OpIds.Count > 0 ? ack.OpIds[^1] : null;
            PersistCursor(cursor.VaultId, cursor.Revision, lastAck);
        }
    }

    private void ApplyCatchup(SyncCatchupMessage catchup)
    {
        foreach (CatchupEvent evt in catchup.Events)
        {
            // Unknown event kinds are skipped, but the cursor still advances past them afterwards.
            switch (evt.Kind)
            {
                case "item_put":
                case "item_delete":
                    ApplyItemEvent(catchup.VaultId, evt);
                    break;
                case "dek_wrap":
                case "shared":
                    // A wrap or share event may name a vault other than the one being caught up.
                    // When it does not, the catch-up vault is used.
                    ApplyDekWrap(evt.VaultId ?? catchup.VaultId, evt);
                    break;
                case "revoked":
                    // Access removed: the vault and its key material leave this device.
                    _db.DeleteVault(evt.VaultId ?? catchup.VaultId);
                    break;
            }
        }

        // The cursor advances to ThroughRevision only after every event has been applied. An
        // exception partway through leaves the old revision so the events are pulled again.
        PersistCursor(catchup.VaultId, catchup.ThroughRevision, lastAck: null);
    }

    private void ApplyLocalOp(SyncOp op)
    {
        // Ops without an item id, version id, envelope or fingerprint, such as non-item ops, leave
        // local items unchanged.
        if (op.ItemId is not { } itemId || op.VersionId is not { } versionId ||
            op.Envelope is null || op.AppFingerprint is null)
        {
            return;
        }

        // The version row and the head row both use the local clock, because an ack carries no
        // server timestamp for the op.
        DateTimeOffset now = DateTimeOffset.UtcNow;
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

    /// <summary>
    /// The server's winning version becomes the local head: as a pull stored it, or else from the
    /// conflict's envelope with the op's other fields.
    /// </summary>
    private void ApplyConflictWinner(SyncOp op, SyncConflict conflict)
    {
        // The winning version is looked up in this item's stored history. It is found only if a
        // pull already delivered it.
        ItemVersionRow? winner = _db.ListItemVersions(conflict.ItemId)
            .FirstOrDefault(v => v.VersionId == conflict.WinningVersionId);
        // ParentVersionId is not set on this head. Deleted defaults to false when the winner has
        // not been pulled, since the conflict does not say whether it was a delete.
        _db.UpsertItem(new ItemRow
        {
            ItemId = conflict.ItemId,
            VaultId = op.VaultId,
            VersionId = conflict.WinningVersionId,
            AppFingerprint = winner?.AppFingerprint ?? op.AppFingerprint,
            AccountKey = winner is null ? op.AccountKey : winner.AccountKey,
            Epoch = winner?.Epoch ?? op.Epoch,
            Envelope = winner?.Envelope ?? conflict.WinningEnvelope,
            Deleted = winner?.Deleted ?? false,
            UpdatedAt = winner?.ServerTs ?? DateTimeOffset.UtcNow
        });
    }

    private void ApplyItemEvent(Guid vaultId, CatchupEvent evt)
    {
        // Events missing any field needed for a version row are skipped, but ApplyCatchup still
        // advances the cursor past them.
        if (evt.ItemId is not { } itemId || evt.VersionId is not { } versionId ||
            evt.Envelope is null || evt.AppFingerprint is null)
        {
            return;
        }

        // When the server gives no timestamp, the local clock stamps both the version and the
        // head.
        DateTimeOffset serverTs = evt.ServerTs ?? DateTimeOffset.UtcNow;

        // Version history is canonical and always idempotent.
        _db.UpsertItemVersion(new ItemVersionRow
        {
            VersionId = versionId,
            ItemId = itemId,
            VaultId = vaultId,
            AppFingerprint = evt.AppFingerprint,
            AccountKey = evt.AccountKey,
            Epoch = evt.Epoch ?? 1,
            Envelope = evt.Envelope,
            Deleted = evt.Deleted ?? evt.Kind == "item_delete",
            ServerTs = serverTs
        });

        // Head projection: never overwrite an item that has a local pending op in flight.
        if (HasPendingItem(itemId))
        {
            return;
        }

        _db.UpsertItem(new ItemRow
        {
            ItemId = itemId,
            VaultId = vaultId,
            VersionId = versionId,
            ParentVersionId = evt.ParentVersionId,
            AppFingerprint = evt.AppFingerprint,
            AccountKey = evt.AccountKey,
            Epoch = evt.Epoch ?? 1,
            Envelope = evt.Envelope,
            Deleted = evt.Deleted ?? evt.Kind == "item_delete",
            UpdatedAt = serverTs
        });
    }

    /// <summary>True when local head should be re-queued for upload after a push gap.</summary>
    internal static bool ShouldUploadLocalHead(Guid itemId, bool deleted, bool versionPending, IReadOnlyList<SyncHead> heads)
    {
        // Deleted items, items whose current version is already queued, and items with an empty id
        // are never re-queued.
        if (deleted || versionPending || itemId == Guid.Empty)
        {
            return false;
        }

        // A head for the same item id means the server has some version of it, whatever that
        // version is, so nothing is re-uploaded.
        foreach (SyncHead h in heads)
        {
            if (h.ItemId == itemId)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Deterministic head conflict pick on CatchUp: newer server_ts wins, then larger VersionId.</summary>
    internal static bool PreferIncomingHead(
        DateTimeOffset existingTs,
        Guid existingVersion,
        DateTimeOffset incomingTs,
        Guid incomingVersion)
    {
        // Timestamps decide first. For example, an incoming head 1 second newer wins whatever its
        // version id is.
        int cmp = incomingTs.CompareTo(existingTs);
        if (cmp != 0)
        {
            return cmp > 0;
        }

        // With equal timestamps, the incoming head wins when its Guid compares greater or equal,
        // so an identical version also counts as incoming.
        return incomingVersion.CompareTo(existingVersion) >= 0;
    }

    /// <summary>
    /// Registers local vaults the server does not know yet via <c>VaultCreate</c>.
    /// </summary>
    public async Task PublishLocalVaultsAsync(SharingClient sharing, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sharing);
        // Only vaults listed among the AuthOk cursors count as known to the server. Vaults created
        // since that handshake are sent again, and a SyncException from that is ignored.
        HashSet<Guid> known = _client.AuthOk.VaultCursors.Select(c => c.VaultId).ToHashSet();
        foreach (VaultRow vault in _db.ListVaults())
        {
            bool isTeam = string.Equals(vault.Kind, "team", StringComparison.OrdinalIgnoreCase);
            bool isPersonal = string.Equals(vault.Kind, "personal", StringComparison.OrdinalIgnoreCase);
            if ((!isTeam && !isPersonal) || known.Contains(vault.VaultId))
            {
                continue;
            }

            // A wrap-less vault, or one whose name is still the one-byte placeholder, is not
            // published.
            if (vault.DekWrap.Length == 0 || vault.NameEnc.Length <= 1)
            {
                continue; // not sealed for this device yet
            }

            try
            {
                await sharing.CreateVaultAsync(new VaultCreateMessage
                {
                    OpId = Ids.NewUuidV7(),
                    VaultId = vault.VaultId,
                    Kind = isTeam ? "team" : "personal",
                    NameEnc = vault.NameEnc,
                    Epoch = vault.Epoch <= 0 ? 1 : vault.Epoch,
                    DekWrapOwner = vault.DekWrap
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (SyncException)
            {
                // Best-effort.
            }
        }
    }

    /// <summary>Back-compat name.</summary>
    public Task PublishLocalTeamVaultsAsync(SharingClient sharing, CancellationToken cancellationToken = default) =>
        PublishLocalVaultsAsync(sharing, cancellationToken);

    private void ApplyDekWrap(Guid vaultId, CatchupEvent evt)
    {
        // Events without wrap bytes leave the vault row untouched.
        if (evt.Wrap is null || evt.Wrap.Length == 0)
        {
            return;
        }

        VaultRow? existing = _db.GetVault(vaultId);
        if (existing is null)
        {
            _db.UpsertVault(new VaultRow
            {
                VaultId = vaultId,
                Kind = KindFromWrap(evt.Wrap),
                NameEnc = new byte[1], // name arrives separately; non-empty placeholder
                Epoch = evt.Epoch ?? 1,
                DekWrap = evt.Wrap,
                Revision = (long)evt.Revision,
                Role = string.IsNullOrEmpty(evt.Role) ? "read" : evt.Role,
                UpdatedAt = evt.ServerTs ?? DateTimeOffset.UtcNow
            });
            return;
        }

        existing.DekWrap = evt.Wrap;
        existing.Kind = KindFromWrap(evt.Wrap);
        if (evt.Epoch is { } epoch)
        {
            existing.Epoch = epoch;
        }
        if (!string.IsNullOrEmpty(evt.Role))
        {
            existing.Role = evt.Role!;
        }

        // Revision only moves up here. The vault's epoch changes only when the event carries one.
        existing.Revision = Math.Max(existing.Revision, (long)evt.Revision);
        existing.UpdatedAt = evt.ServerTs ?? DateTimeOffset.UtcNow;
        _db.UpsertVault(existing);
    }

    private void PersistCursor(Guid vaultId, ulong revision, Guid? lastAck)
    {
        SyncStateRow? existing = _db.GetSyncState(vaultId);
        long newRevision = (long)revision;
        // The stored revision is never lowered. If 40 is stored and a pull reports 35, 40 is kept
        // and written back.
        if (existing is not null && existing.Revision > newRevision)
        {
            newRevision = existing.Revision;
        }

        _db.UpsertSyncState(new SyncStateRow
        {
            VaultId = vaultId,
            Revision = newRevision,
            LastAckOpId = lastAck ?? existing?.LastAckOpId,
            Dirty = false
        });

        // Also update the vault row's revision so ListVaults reflects it.
        VaultRow? vault = _db.GetVault(vaultId);
        // The vault row is only raised, never lowered, and is written only when its revision
        // actually changes.
        if (vault is not null && vault.Revision < newRevision)
        {
            vault.Revision = newRevision;
            vault.UpdatedAt = DateTimeOffset.UtcNow;
            _db.UpsertVault(vault);
        }
    }

    private void EnsureVaultsFromAuth()
    {
        // Materialize every vault listed in the Auth bundle's DEK wraps so its items can be pulled.
        // Kind comes from the wrap header since the server can't see payloads.
        foreach (DekWrap wrap in _client.AuthOk.DekWraps)
        {
            VaultRow? existing = _db.GetVault(wrap.VaultId);
            if (existing is null)
            {
                // A vault new to this device starts at revision 0 so its first pull fetches
                // everything. It defaults to the owner role, and the one-byte name placeholder is
                // used when the bundle carries no real name.
                _db.UpsertVault(new VaultRow
                {
                    VaultId = wrap.VaultId,
                    Kind = KindFromWrap(wrap.Wrap),
                    NameEnc = wrap.NameEnc is { Length: > 1 } ? wrap.NameEnc : new byte[1],
                    Epoch = wrap.Epoch,
                    DekWrap = wrap.Wrap,
                    Revision = 0,
                    Role = string.IsNullOrEmpty(wrap.Role) ? "owner" : wrap.Role,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
                continue;
            }

            byte[]? name = wrap.NameEnc;
            // A stored real name is never overwritten from the bundle. Only a placeholder (length
            // 1 or less) is replaced.
            if (name is { Length: > 1 } && IsPlaceholderName(existing.NameEnc))
            {
                existing.NameEnc = name;
            }

            // An empty wrap in the bundle keeps the stored wrap and kind, while the epoch below is
            // always taken from the bundle.
            if (wrap.Wrap.Length != 0)
            {
                existing.DekWrap = wrap.Wrap;
                existing.Kind = KindFromWrap(wrap.Wrap);
            }

            existing.Epoch = wrap.Epoch;
            if (!string.IsNullOrEmpty(wrap.Role))
            {
                existing.Role = wrap.Role;
            }

            _db.UpsertVault(existing);
        }
    }

    /// <summary>
    /// Purge <c>personal</c> vaults that have no AuthOk cursor, no real name and hold no items.
    /// </summary>
    private void DropEmptyOrphanPersonals()
    {
        HashSet<Guid> inAuth = _client.AuthOk.VaultCursors.Select(c => c.VaultId).ToHashSet();

        foreach (VaultRow vault in _db.ListVaults())
        {
            // Vaults the server lists are never pruned here, whatever their kind or contents.
            if (inAuth.Contains(vault.VaultId))
            {
                continue;
            }

            if (!string.Equals(vault.Kind, "personal", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only a vault with no real name and no item rows is deleted, so any local item keeps
            // an unpublished personal vault alive.
            if (vault.NameEnc.Length <= 1 && _db.ListItems(vault.VaultId).Count == 0)
            {
                _db.DeleteVault(vault.VaultId);
            }
        }
    }

    private List<VaultCursor> LocalCursors()
    {
        List<VaultCursor> list = new List<VaultCursor>();
        HashSet<Guid> seen = new HashSet<Guid>();

        void Add(Guid vaultId)
        {
            // Guid.Empty and repeated ids are ignored, so a vault that is both server-listed and
            // stored locally is pulled only once, at its server-list position.
            if (vaultId == Guid.Empty || !seen.Add(vaultId))
            {
                return;
            }

            SyncStateRow? state = _db.GetSyncState(vaultId);
            // The local revision is sent, not the revision in the auth bundle, and negative values
            // are clamped to 0 as in SyncVaultAsync.
            list.Add(new VaultCursor { VaultId = vaultId, Revision = (ulong)Math.Max(state?.Revision ?? 0, 0) });
        }

        // Server-auth cursors first.
        foreach (VaultCursor cursor in _client.AuthOk.VaultCursors)
        {
            Add(cursor.VaultId);
        }

        // Local-only vaults the server has not acked yet.
        foreach (VaultRow vault in _db.ListVaults())
        {
            // Vault rows of any other kind get no cursor and are never pulled.
            if (string.Equals(vault.Kind, "team", StringComparison.OrdinalIgnoreCase)
                || string.Equals(vault.Kind, "personal", StringComparison.OrdinalIgnoreCase))
            {
                Add(vault.VaultId);
            }
        }

        return list;
    }

    private static bool IsPlaceholderName(byte[] name) => name is null || name.Length <= 1;

    private static string KindFromWrap(byte[] wrap)
    {
        // Team wraps map to team vaults; anything else, or an unreadable wrap, is personal.
        try
        {
            // Only the header's kind is read here. A BoxSeal wrap means team.
            SealedWrapHeader header = SealedWrap.Parse(wrap, out _);
            return header.Kind == SealedWrapKind.BoxSeal ? "team" : "personal";
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return "personal";
        }
    }
}
