/*
 * Re-encrypts every version of a vault's items from an old data key to a new one, then takes the
 * server through a begin, stage and commit exchange over one shared SyncClient. RotateAsync calls
 * BeginAsync to open a rotation and reseals all versions locally through Reseal. It then sends the
 * resealed rows in batches through StageAsync and finishes with CommitAsync, passing a hash of the
 * staged rows. Each request method sends one frame and reads the next application frame as its
 * reply, turning error frames into SyncException through ThrowError. Reseal also rebuilds the
 * fingerprint and account key when the decrypted plaintext carries login metadata.
 */
using System.Text.Json;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// The client half of the remote vault-key rotation protocol opcodes. Resealing is
/// done client-side with caller-supplied keys: this class only (a) re-seals each
/// version's ciphertext from <c>oldDek</c> to <c>newDek</c> via
/// <see cref="CipherEnvelope.Open"/> / <see cref="CipherEnvelope.Seal"/>, optionally
/// recomputing its encrypted fingerprints under the new dek, (b) computes the
/// staged-set hash, and (c) drives the <c>BEGIN</c>/<c>STAGE</c>/<c>COMMIT</c>/<c>ABORT</c>
/// exchange. The server never sees <c>oldDek</c>/<c>newDek</c>.
/// </summary>
public sealed class RotationClient
{
    /// <summary>
    /// Every request method sends on this client and then reads the next application frame from it,
    /// so each call treats that frame as its own reply.
    /// </summary>
    private readonly SyncClient _client;

    public RotationClient(SyncClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    /// <summary>
    /// Convenience orchestrator: BEGIN, then STAGE <paramref name="versions"/> (in
    /// batches of up to 500 rows) — recomputing each one's fingerprints under
    /// <paramref name="newDek"/> when its own plaintext happens to be a parseable
    /// login item (see <see cref="Reseal"/>) — then COMMIT with
    /// <paramref name="wraps"/> and a correctly-computed
    /// <see cref="VaultRotateCommitMessage.StagedHash"/>. Returns the committed
    /// vault's metadata.
    /// </summary>
    public async Task<VaultMetaMessage> RotateAsync(
        Guid vaultId,
        int fromEpoch,
        int toEpoch,
        SecureBuffer oldDek,
        SecureBuffer newDek,
        IReadOnlyList<RotationSourceVersion> versions,
        IReadOnlyList<MemberWrap> wraps,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(oldDek);
        ArgumentNullException.ThrowIfNull(newDek);
        ArgumentNullException.ThrowIfNull(versions);
        ArgumentNullException.ThrowIfNull(wraps);

        // BEGIN declares ExpectedCount as the full number of versions passed in; the ack supplies
        // the RotationId used by every later message and the starting resume cursor.
        VaultRotateBeginAck begin = await BeginAsync(new VaultRotateBeginMessage
        {
            VaultId = vaultId,
            FromEpoch = fromEpoch,
            ToEpoch = toEpoch,
            ExpectedCount = versions.Count,
        }, cancellationToken).ConfigureAwait(false);

        // Sorts a copy with the same version-id comparer that RotationStagedHash exposes, so
        // staging order does not depend on the order the caller listed the versions.
        List<RotationSourceVersion> ordered = versions.ToList();
        ordered.Sort((a, b) => RotationStagedHash.CompareVersionId(a.VersionId, b.VersionId));

        // Every version is resealed before any STAGE frame goes out, so an exception from Reseal
        // for any version ends the method before the server receives rows.
        List<VaultRotateStageRow> staged = new(ordered.Count);
        foreach (RotationSourceVersion v in ordered)
        {
            staged.Add(Reseal(v, oldDek, newDek, vaultId, fromEpoch, toEpoch));
        }

        // The cursor starts from the BEGIN ack and is replaced by each STAGE ack's value before
        // the next batch; the loop only passes it along and still sends every batch from offset
        // zero.
        Guid? resume = begin.ResumeAfterVersionId;
        const int batchSize = 500;
        // Example: 1,201 rows give offsets 0, 500 and 1000, with batches of 500, 500 and 201; with
        // zero versions the loop never runs and COMMIT follows BEGIN directly.
        for (int offset = 0; offset < staged.Count; offset += batchSize)
        {
            List<VaultRotateStageRow> batch = staged.Skip(offset).Take(batchSize).ToList();
            VaultRotateStageAck ack = await StageAsync(new VaultRotateStageMessage
            {
                RotationId = begin.RotationId,
                ResumeAfterVersionId = resume,
                Rows = batch,
            }, cancellationToken).ConfigureAwait(false);
            resume = ack.ResumeAfterVersionId;
        }

        // StagedHash is taken over the same sorted rows that were sent, and Wraps is copied into a
        // new list, so later changes to the caller's list do not alter this message.
        VaultRotateCommitMessage commit = new()
        {
            RotationId = begin.RotationId,
            StagedHash = ComputeStagedHash(staged),
            Wraps = new List<MemberWrap>(wraps),
        };
        return await CommitAsync(commit, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Expects either an Error frame, thrown as SyncException, or a VaultRotateBegin reply; any
    /// other opcode throws with code PROTO.
    /// </summary>
    public async Task<VaultRotateBeginAck> BeginAsync(
        VaultRotateBeginMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        await _client.SendAsync(
            Opcode.VaultRotateBegin,
            ProtocolJson.Serialize(message, ProtocolJsonContext.Default.VaultRotateBeginMessage),
            cancellationToken).ConfigureAwait(false);

        Frame response = await _client.ReceiveApplicationAsync(cancellationToken).ConfigureAwait(false);
        // ThrowError always throws, so control never reaches the opcode check after an error
        // frame.
        if (response.Opcode == Opcode.Error)
        {
            ThrowError(response);
        }

        if (response.Opcode != Opcode.VaultRotateBegin)
        {
            throw new SyncException("PROTO", $"unexpected opcode {response.Opcode} during VAULT_ROTATE_BEGIN.");
        }

        return ProtocolJson.Deserialize(response.Payload, ProtocolJsonContext.Default.VaultRotateBeginAck);
    }

    /// <summary>
    /// Same send-then-read pattern as BeginAsync, expecting a VaultRotateStage reply whose ack
    /// carries the next resume cursor.
    /// </summary>
    public async Task<VaultRotateStageAck> StageAsync(
        VaultRotateStageMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        await _client.SendAsync(
            Opcode.VaultRotateStage,
            ProtocolJson.Serialize(message, ProtocolJsonContext.Default.VaultRotateStageMessage),
            cancellationToken).ConfigureAwait(false);

        Frame response = await _client.ReceiveApplicationAsync(cancellationToken).ConfigureAwait(false);
        if (response.Opcode == Opcode.Error)
        {
            ThrowError(response);
        }

        if (response.Opcode != Opcode.VaultRotateStage)
        {
            throw new SyncException("PROTO", $"unexpected opcode {response.Opcode} during VAULT_ROTATE_STAGE.");
        }

        return ProtocolJson.Deserialize(response.Payload, ProtocolJsonContext.Default.VaultRotateStageAck);
    }

    /// <summary>
    /// COMMIT and ABORT both answer with vault metadata, so both go through SendMetaAsync and
    /// differ only in opcode and payload type.
    /// </summary>
    public Task<VaultMetaMessage> CommitAsync(
        VaultRotateCommitMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        return SendMetaAsync(
            Opcode.VaultRotateCommit,
            ProtocolJson.Serialize(message, ProtocolJsonContext.Default.VaultRotateCommitMessage),
            cancellationToken);
    }

    public Task<VaultMetaMessage> AbortAsync(
        VaultRotateAbortMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        return SendMetaAsync(
            Opcode.VaultRotateAbort,
            ProtocolJson.Serialize(message, ProtocolJsonContext.Default.VaultRotateAbortMessage),
            cancellationToken);
    }

    /// <summary>
    /// The staged-set hash bound into <see cref="VaultRotateCommitMessage.StagedHash"/>,
    /// computed over every staged <see cref="VaultRotateStageRow"/> (see
    /// <see cref="RotationStagedHash"/>).
    /// </summary>
    public static byte[] ComputeStagedHash(IEnumerable<VaultRotateStageRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Only VersionId and Envelope feed the hash; fingerprints, account keys, parent ids and
        // Deleted flags do not, so changing only those leaves the hash the same.
        return RotationStagedHash.Compute(rows.Select(r => (r.VersionId, r.Envelope)));
    }

    /// <summary>
    /// Re-seals <paramref name="version"/>'s ciphertext from <paramref name="oldDek"/>
    /// (bound to <paramref name="fromEpoch"/>) to <paramref name="newDek"/> (bound to
    /// <paramref name="toEpoch"/>). When the opened plaintext happens to be a
    /// parseable login item payload (<c>{"username": ..., ...}</c>), the returned
    /// row's <c>AppFingerprint</c>/<c>AccountKey</c> are recomputed under
    /// <paramref name="newDek"/>'s <see cref="KeyHierarchy.DeriveVaultHk"/>;
    /// otherwise they mirror <paramref name="version"/>'s originals unchanged
    /// (silent-mirror fallback for secure notes etc.).
    /// </summary>
    public static VaultRotateStageRow Reseal(
        RotationSourceVersion version,
        SecureBuffer oldDek,
        SecureBuffer newDek,
        Guid vaultId,
        int fromEpoch,
        int toEpoch)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(oldDek);
        ArgumentNullException.ThrowIfNull(newDek);

        // The two AADs differ only in the epoch, so the envelope is opened under the fromEpoch
        // binding and resealed under the toEpoch binding while the label, item and vault stay the
        // same.
        byte[] aadOld = Aad.Build("item", version.ItemId, (uint)fromEpoch, vaultId);
        byte[] aadNew = Aad.Build("item", version.ItemId, (uint)toEpoch, vaultId);

        using SecureBuffer plaintext = CipherEnvelope.Open(oldDek, version.Envelope, aadOld);

        // Both values start as the version's originals; the helper replaces each one only when its
        // own metadata field is non-empty, so with a username but no canonical value only
        // accountKey changes.
        byte[] fingerprint = version.AppFingerprint;
        byte[] accountKey = version.AccountKey;
        TryRecomputeFingerprints(plaintext.ReadOnlySpan, newDek, vaultId, ref fingerprint, ref accountKey);

        // Seal runs inside the initializer while plaintext is still undisposed; ParentVersionId
        // and Deleted pass through unchanged.
        return new VaultRotateStageRow
        {
            VersionId = version.VersionId,
            ItemId = version.ItemId,
            ParentVersionId = version.ParentVersionId,
            AppFingerprint = fingerprint,
            AccountKey = accountKey,
            Envelope = CipherEnvelope.Seal(newDek, plaintext.ReadOnlySpan, aadNew),
            Deleted = version.Deleted,
        };
    }

    /// <summary>
    /// The expected reply is VaultMeta whichever opcode was sent, and that opcode is named in the
    /// PROTO error text.
    /// </summary>
    internal async Task<VaultMetaMessage> SendMetaAsync(Opcode opcode, byte[] payload, CancellationToken cancellationToken)
    {
        await _client.SendAsync(opcode, payload, cancellationToken).ConfigureAwait(false);
        Frame response = await _client.ReceiveApplicationAsync(cancellationToken).ConfigureAwait(false);
        if (response.Opcode == Opcode.Error)
        {
            ThrowError(response);
        }

        if (response.Opcode != Opcode.VaultMeta)
        {
            throw new SyncException("PROTO", $"unexpected opcode {response.Opcode} during {opcode}.");
        }

        return ProtocolJson.Deserialize(response.Payload, ProtocolJsonContext.Default.VaultMetaMessage);
    }

    private static void ThrowError(Frame frame)
    {
        // An empty code falls back to "PROTO" and an empty message to "ERROR.", so the thrown
        // SyncException always has non-empty values for both.
        ErrorMessage error = ProtocolJson.Deserialize(frame.Payload, ProtocolJsonContext.Default.ErrorMessage);
        throw new SyncException(
            string.IsNullOrEmpty(error.Code) ? "PROTO" : error.Code,
            string.IsNullOrEmpty(error.Message) ? "ERROR." : error.Message);
    }

    // Only "canonical"/"username" are needed to recompute the fingerprints,
    // tolerating (and ignoring) any other fields on the item's plaintext blob.
    private static void TryRecomputeFingerprints(
        ReadOnlySpan<byte> plaintext, SecureBuffer newDek, Guid vaultId, ref byte[] fingerprint, ref byte[] accountKey)
    {
        // Only these three exception types are swallowed, and any ref value already assigned
        // before the throw keeps its new value; any other exception propagates out of Reseal.
        try
        {
            using ItemPlaintext item = ItemPlaintext.Open(plaintext);
            if (!TryReadCanonicalUsername(item.MetadataJson, out string canonical, out string username))
            {
                return;
            }

            using SecureBuffer hk = KeyHierarchy.DeriveVaultHk(newDek, vaultId);
            // When TryReadCanonicalUsername returns true, at least one field is non-empty, so the
            // key derived above is used by one or both of these branches.
            if (!string.IsNullOrEmpty(canonical))
            {
                fingerprint = AppFingerprint.Compute(hk.ReadOnlySpan, canonical);
            }

            if (!string.IsNullOrEmpty(username))
            {
                // The username is lowercased with the invariant culture before hashing, so "Alice"
                // and "ALICE" produce the same account key.
                accountKey = AppFingerprint.ComputeAccountKey(hk.ReadOnlySpan, username.ToLowerInvariant());
            }
        }
        catch (InvalidOperationException)
        {
            // Not a login-item payload — silent mirror.
        }
        catch (ArgumentException)
        {
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Scans tokens at any depth, so a matching property inside a nested object also counts; when a
    /// name repeats, the last string value wins, and non-string values leave the earlier value in
    /// place.
    /// </summary>
    private static bool TryReadCanonicalUsername(ReadOnlySpan<byte> json, out string canonical, out string username)
    {
        canonical = "";
        username = "";
        try
        {
            Utf8JsonReader reader = new(json);
            while (reader.Read())
            {
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    continue;
                }

                if (reader.ValueTextEquals("canonical"u8))
                {
                    if (reader.Read() && reader.TokenType == JsonTokenType.String)
                    {
                        canonical = reader.GetString() ?? "";
                    }
                }
                else if (reader.ValueTextEquals("username"u8))
                {
                    if (reader.Read() && reader.TokenType == JsonTokenType.String)
                    {
                        username = reader.GetString() ?? "";
                    }
                }
            }

            // True when either field was found non-empty; for example, a blob with only a username
            // returns true and the caller recomputes just the account key.
            return canonical.Length > 0 || username.Length > 0;
        }
        catch (JsonException)
        {
            // Malformed JSON returns false, so the caller keeps both original values even if a
            // field had already been read.
            return false;
        }
    }
}
