// Part of the org server stand-in (stubs/OrgServer; see OrgServerApp.cs): the real server can't be had.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization.Metadata;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Stubs.OrgServer;

/// <summary>
/// The server end of one <c>/v1/ws</c> connection (subprotocol <c>melrera.v1</c>). The AUTH
/// handshake checks the access token (the UTF-8 of a session token issued to that user and device)
/// and both Ed25519 signatures against the keys the account registered, then derives the X25519 +
/// HKDF session keys the client derives. After AUTH_OK every frame is sealed with
/// <see cref="SessionAead"/> and numbered from 1 in each direction; a frame out of sequence or that
/// fails to open ends the connection. Requests are answered one at a time from
/// <see cref="OrgServerState.Vaults"/>.
/// </summary>
internal sealed class SyncSocket
{
    private static readonly ProtocolJsonContext Json = ProtocolJsonContext.Default;
    private readonly OrgServerState _state;
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _order = new(1, 1);
    private SessionAeadCipher? _c2s;
    private SessionAeadCipher? _s2c;
    private byte[] _sessionId16 = [];
    private uint _inSeq;
    private uint _outSeq;
    private Guid _userId;
    private Guid _deviceId;
    private string _clientVersion = "";

    public SyncSocket(OrgServerState state, WebSocket socket)
    {
        _state = state;
        _socket = socket;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            if (!await HandshakeAsync(ct))
            {
                return;
            }

            _state.ReleasePublished += OnReleasePublished;
            _state.VaultChanged += OnVaultChanged;

            var offered = false;
            while (await WsFrameIo.ReceiveMessageAsync(_socket, ct) is { } message)
            {
                var frame = FrameCodec.Decode(message);
                if (!frame.HasAppAead || frame.Seq != _inSeq + 1)
                {
                    return;
                }

                var payload = SessionAead.OpenPayload(_c2s!, frame, _sessionId16);
                _inSeq = frame.Seq;
                try
                {
                    await DispatchAsync(frame.Opcode, payload, ct);
                }
                catch (SyncException ex)
                {
                    await SendAsync(Opcode.Error, new ErrorMessage { Code = ex.Code, Message = ex.Message }, Json.ErrorMessage, ct);
                }

                // Offered once the client has made its first request, when it is listening.
                if (!offered)
                {
                    offered = true;
                    if (_state.Release is { } release)
                        await OfferAsync(release, ct);
                }
            }
        }
        catch (Exception ex) when (ex is ProtocolException or CryptographicException or WebSocketException
            or System.Text.Json.JsonException or OperationCanceledException)
        {
            // A bad frame, a forged one or a dropped link ends the session.
        }
        finally
        {
            _state.ReleasePublished -= OnReleasePublished;
            _state.VaultChanged -= OnVaultChanged;
            // No send is sealing while the keys go; a later one finds them disposed.
            await _order.WaitAsync(CancellationToken.None);
            _c2s?.Dispose();
            _s2c?.Dispose();
            _order.Release();
            if (_socket.State == WebSocketState.Open)
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
        }
    }

    private async Task<bool> HandshakeAsync(CancellationToken ct)
    {
        if (await ReceiveHandshakeAsync(Opcode.AuthHello, ct) is not { } helloFrame)
        {
            return false;
        }

        var hello = ProtocolJson.Deserialize(helloFrame.Payload, Json.AuthHelloMessage);
        var token = Encoding.UTF8.GetString(hello.AccessToken);
        if (!_state.Accounts.TryGetValue(hello.UserId, out var account) || account.DeviceId != hello.DeviceId
            || !_state.AccessTokens.TryGetValue(token, out var owner) || owner != (hello.UserId, hello.DeviceId))
        {
            return await FailAsync(ErrorCodes.BadToken, "Unknown account, device or access token.", ct);
        }

        if (hello.ClientEphX25519Pk.Length != WsCrypto.EphPkLength || hello.NonceC.Length != WsCrypto.NonceLength)
        {
            return await FailAsync(ErrorCodes.Proto, "AUTH_HELLO is incomplete.", ct);
        }

        using var eph = IdentityKeys.GenerateX25519();
        var nonceS = RandomNumberGenerator.GetBytes(WsCrypto.NonceLength);
        var challenge = new AuthChallengeMessage { ServerEphX25519Pk = eph.PublicKey, NonceS = nonceS };
        await WsFrameIo.SendAsync(_socket, Frame.Handshake(Opcode.AuthChallenge,
            ProtocolJson.Serialize(challenge, Json.AuthChallengeMessage)), _gate, ct);

        if (await ReceiveHandshakeAsync(Opcode.AuthResponse, ct) is not { } responseFrame)
        {
            return false;
        }

        var response = ProtocolJson.Deserialize(responseFrame.Payload, Json.AuthResponseMessage);
        var signed = WsCrypto.BuildSigPayload(hello.UserId, hello.DeviceId, hello.NonceC, nonceS,
            hello.ClientEphX25519Pk, eph.PublicKey, hello.AccessToken);
        if (!IdentityKeys.Verify(account.IdentityPublicKey, signed, response.SigIdentity ?? [])
            || !IdentityKeys.Verify(account.DevicePublicKey, signed, response.SigDevice ?? []))
        {
            return await FailAsync(ErrorCodes.BadSig, "Handshake signature does not verify.", ct);
        }

        using (var shared = IdentityKeys.X25519(eph.SecretKey, hello.ClientEphX25519Pk))
        {
            var (c2s, s2c) = WsCrypto.DeriveSessionKeys(shared, hello.NonceC, nonceS);
            _c2s = new SessionAeadCipher(c2s);
            _s2c = new SessionAeadCipher(s2c);
        }

        _userId = hello.UserId;
        _deviceId = hello.DeviceId;
        _inSeq = hello.ClientSeqStart - 1;
        var ok = new AuthOkMessage { SessionId = Ids.NewUuidV7(), SessionToken = token };
        lock (_state.Vaults)
        {
            foreach (var vault in _state.Vaults.Values.Where(v => v.Members.ContainsKey(_userId)))
            {
                var (role, wrap) = vault.Members[_userId];
                ok.VaultCursors.Add(new VaultCursor { VaultId = vault.VaultId, Revision = vault.Revision });
                ok.DekWraps.Add(new DekWrap { VaultId = vault.VaultId, Wrap = wrap, NameEnc = vault.NameEnc, Epoch = vault.Epoch, Role = role });
            }
        }

        await WsFrameIo.SendAsync(_socket, Frame.Handshake(Opcode.AuthOk, ProtocolJson.Serialize(ok, Json.AuthOkMessage)), _gate, ct);
        _sessionId16 = Uuid.ToRfc4122(ok.SessionId);
        _clientVersion = hello.ClientVersion ?? "";
        return true;
    }

    /// <summary>UPDATE_AVAILABLE for a release newer than the client, after its first request and when one is published.</summary>
    private async Task OfferAsync(ClientReleaseManifest release, CancellationToken ct)
    {
        if (ProductInfo.IsNewer(release.Version, _clientVersion))
        {
            await SendAsync(Opcode.UpdateAvailable, new ClientUpdateAvailableMessage
            {
                Version = release.Version, Sha256 = release.Sha256, PackageUrl = release.PackageUrl,
                ManifestSig = release.ManifestSig, MinVersion = release.MinVersion, Mandatory = release.Mandatory,
                ReleaseNotes = release.ReleaseNotes,
            }, Json.ClientUpdateAvailableMessage, ct);
        }
    }

    private void OnReleasePublished(ClientReleaseManifest release) => Notify(() => OfferAsync(release, CancellationToken.None));

    /// <summary>VAULT_META "changed" to another session of a member, or of the member the change removed, so it pulls.</summary>
    private void OnVaultChanged(object? session, VaultMetaMessage change)
    {
        lock (_state.Vaults)
        {
            var vault = _state.Vaults[change.VaultId];
            if (session == this || (!vault.Members.ContainsKey(_userId) && vault.Revocation(_userId)?.Revision != change.Revision))
                return;
        }

        Notify(() => SendAsync(Opcode.VaultMeta, change, Json.VaultMetaMessage, CancellationToken.None));
    }

    private static async void Notify(Func<Task> send)
    {
        try
        {
            await send();
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            // The session is ending.
        }
    }

    /// <summary>Null (after an AUTH_FAIL) when the next frame is not the unsealed, seq-0 <paramref name="expected"/>.</summary>
    private async Task<Frame?> ReceiveHandshakeAsync(Opcode expected, CancellationToken ct)
    {
        var message = await WsFrameIo.ReceiveMessageAsync(_socket, ct);
        var frame = message is null ? null : FrameCodec.Decode(message);
        if (frame is not null && (frame.Opcode != expected || frame.HasAppAead || frame.Seq != 0))
        {
            await FailAsync(ErrorCodes.Proto, $"Expected {expected}.", ct);
            return null;
        }

        return frame;
    }

    private async Task<bool> FailAsync(string code, string message, CancellationToken ct)
    {
        var fail = new AuthFailMessage { Code = code, Message = message };
        await WsFrameIo.SendAsync(_socket, Frame.Handshake(Opcode.AuthFail, ProtocolJson.Serialize(fail, Json.AuthFailMessage)), _gate, ct);
        return false;
    }

    private Task SendAsync<T>(Opcode opcode, T message, JsonTypeInfo<T> typeInfo, CancellationToken ct)
        => SendSealedAsync(opcode, ProtocolJson.Serialize(message, typeInfo), ct);

    /// <summary>Numbers, seals and sends one frame; the order lock keeps seqs going out in order.</summary>
    private async Task SendSealedAsync(Opcode opcode, byte[] payload, CancellationToken ct)
    {
        await _order.WaitAsync(ct);
        try
        {
            var seq = ++_outSeq;
            var sealedPayload = SessionAead.SealPayload(_s2c!, ProtocolConstants.Version, opcode, seq, payload, _sessionId16);
            await WsFrameIo.SendAsync(_socket, Frame.Session(opcode, seq, sealedPayload), _gate, ct);
        }
        finally
        {
            _order.Release();
        }
    }

    private void NotifyChanged(Guid vaultId, ulong revision) =>
        _state.NotifyVaultChanged(this, new VaultMetaMessage { VaultId = vaultId, Revision = revision, Reason = VaultMetaReasons.Changed });

    private static T Read<T>(byte[] payload, JsonTypeInfo<T> typeInfo) => ProtocolJson.Deserialize(payload, typeInfo);

    private async Task DispatchAsync(Opcode opcode, byte[] payload, CancellationToken ct)
    {
        switch (opcode)
        {
            case Opcode.Ping:
                await SendSealedAsync(Opcode.Pong, payload, ct);
                break;
            case Opcode.Pong:
                break;
            case Opcode.SyncPull:
                foreach (var frame in Pull(Read(payload, Json.SyncPullMessage)))
                {
                    if (frame is SyncCatchupMessage catchup)
                        await SendAsync(Opcode.SyncCatchup, catchup, Json.SyncCatchupMessage, ct);
                    else
                        await SendAsync(Opcode.SyncComplete, (SyncCompleteMessage)frame, Json.SyncCompleteMessage, ct);
                }
                break;
            case Opcode.SyncPush:
                var ack = Push(Read(payload, Json.SyncPushMessage));
                await SendAsync(Opcode.SyncAck, ack, Json.SyncAckMessage, ct);
                foreach (var cursor in ack.NewCursors)
                {
                    NotifyChanged(cursor.VaultId, cursor.Revision);
                }
                break;
            case Opcode.ItemHistoryQuery:
                await SendAsync(Opcode.ItemHistoryPage, History(Read(payload, Json.ItemHistoryQueryMessage)), Json.ItemHistoryPageMessage, ct);
                break;
            case Opcode.VaultRotateBegin:
                await SendAsync(Opcode.VaultRotateBegin, RotateBegin(Read(payload, Json.VaultRotateBeginMessage)), Json.VaultRotateBeginAck, ct);
                break;
            case Opcode.VaultRotateStage:
                await SendAsync(Opcode.VaultRotateStage, RotateStage(Read(payload, Json.VaultRotateStageMessage)), Json.VaultRotateStageAck, ct);
                break;
            case Opcode.VaultRotateCommit:
            case Opcode.VaultRotateAbort:
            case Opcode.VaultCreate:
            case Opcode.VaultShare:
            case Opcode.VaultRevoke:
                var meta = VaultChange(opcode, payload);
                await SendAsync(Opcode.VaultMeta, meta, Json.VaultMetaMessage, ct);
                if (opcode is Opcode.VaultRotateCommit or Opcode.VaultShare or Opcode.VaultRevoke)
                {
                    NotifyChanged(meta.VaultId, meta.Revision);
                }
                break;
            default:
                throw new SyncException(ErrorCodes.Proto, $"{opcode} is not a client request.");
        }
    }

    /// <summary>A vault the user belongs to, checked against what they may do there.</summary>
    private ServerVault Member(Guid vaultId, Func<VaultRole, bool>? may = null)
    {
        if (!_state.Vaults.TryGetValue(vaultId, out var vault))
            throw new SyncException(ErrorCodes.NotFound, $"Vault {vaultId} not found.");
        if (!vault.Members.TryGetValue(_userId, out var member) || !Permissions.TryParse(member.Role, out var role)
            || (may is not null && !may(role)))
            throw new SyncException(ErrorCodes.Forbidden, $"Not allowed on vault {vaultId}.");
        return vault;
    }

    /// <summary>Per cursor: the log after it in CATCHUP frames of up to 200 events, then COMPLETE.</summary>
    private List<object> Pull(SyncPullMessage pull)
    {
        var frames = new List<object>();
        lock (_state.Vaults)
        {
            foreach (var cursor in pull.Cursors.Where(c => c.VaultId != Guid.Empty).DistinctBy(c => c.VaultId))
            {
                // A vault the server has not been told of yet has nothing to catch up; a former member
                // is told again that it was removed, and sees nothing else.
                var vault = _state.Vaults.GetValueOrDefault(cursor.VaultId);
                var events = vault is null ? []
                    : vault.Members.ContainsKey(_userId) ? vault.EventsAfter(cursor.Revision, _userId)
                    : [vault.Revocation(_userId) ?? throw new SyncException(ErrorCodes.Forbidden, $"Not allowed on vault {vault.VaultId}.")];
                var from = cursor.Revision;
                foreach (var chunk in events.Chunk(ProtocolConstants.MaxCatchupEvents))
                {
                    frames.Add(new SyncCatchupMessage { VaultId = cursor.VaultId, FromRevision = from, ThroughRevision = chunk[^1].Revision, Events = [.. chunk] });
                    from = chunk[^1].Revision;
                }

                frames.Add(new SyncCompleteMessage { VaultId = cursor.VaultId, Revision = vault?.Revision ?? 0, HeadsOmitted = true });
            }
        }

        return frames;
    }

    /// <summary>
    /// The whole batch is checked before any op is applied. An op whose parent is not the item's
    /// head loses to that head: it is answered (listed in OpIds) and reported as a conflict.
    /// </summary>
    private SyncAckMessage Push(SyncPushMessage push)
    {
        if (push.Ops.Count is < 1 or > ProtocolConstants.MaxSyncPushOps)
            throw new SyncException(ErrorCodes.Proto, "SYNC_PUSH requires 1..64 ops.");
        var ack = new SyncAckMessage();
        lock (_state.Vaults)
        {
            foreach (var op in push.Ops)
            {
                var vault = Member(op.VaultId, Permissions.CanWrite);
                if (op.Kind is not (SyncOpKinds.ItemPut or SyncOpKinds.ItemDelete) || op.ItemId is null || op.VersionId is null)
                    throw new SyncException(ErrorCodes.Proto, $"Op {op.OpId} is not an item write.");
                if (vault.OpenRotation is not null)
                    throw new SyncException(ErrorCodes.RotationInProgress, "The vault's key is being rotated.");
                if (op.Epoch != vault.Epoch)
                    throw new SyncException(ErrorCodes.BadEpoch, $"Op {op.OpId} is sealed under epoch {op.Epoch}, not {vault.Epoch}.");
                if (op.Envelope is not { Length: > 0 and <= ProtocolConstants.MaxEnvelopeBytes })
                    throw new SyncException(ErrorCodes.TooLarge, $"Op {op.OpId} has no envelope or one over 64 KiB.");
            }

            foreach (var op in push.Ops)
            {
                var vault = _state.Vaults[op.VaultId];
                ack.OpIds.Add(op.OpId);
                if (vault.Heads.TryGetValue(op.ItemId!.Value, out var head) && head != op.ParentVersionId)
                {
                    ack.Conflicts.Add(new SyncConflict
                    {
                        OpId = op.OpId, ItemId = op.ItemId.Value, WinningVersionId = head,
                        LosingVersionId = op.VersionId!.Value, WinningEnvelope = vault.Versions[head].Envelope,
                    });
                    continue;
                }

                var deleted = op.Deleted || op.Kind == SyncOpKinds.ItemDelete;
                vault.Put(new ItemHistoryVersion
                {
                    OpId = op.OpId, VaultId = vault.VaultId, ItemId = op.ItemId.Value, VersionId = op.VersionId!.Value,
                    Revision = vault.Append(deleted ? CatchupEventKinds.ItemDelete : CatchupEventKinds.ItemPut, op.VersionId),
                    ParentVersionId = op.ParentVersionId, AppFingerprint = op.AppFingerprint, AccountKey = op.AccountKey,
                    Epoch = op.Epoch, Envelope = op.Envelope, Deleted = deleted, ServerTs = DateTimeOffset.UtcNow, DeviceId = _deviceId,
                });
            }

            foreach (var vaultId in push.Ops.Select(o => o.VaultId).Distinct())
            {
                ack.NewCursors.Add(new VaultCursor { VaultId = vaultId, Revision = _state.Vaults[vaultId].Revision });
            }
        }

        return ack;
    }

    /// <summary>Versions with the query's fingerprint (and account key, when given), newest first.</summary>
    private ItemHistoryPageMessage History(ItemHistoryQueryMessage query)
    {
        lock (_state.Vaults)
        {
            var vault = Member(query.VaultId);
            var before = query.BeforeVersionId is { } id && vault.Versions.TryGetValue(id, out var b) ? b.Revision : ulong.MaxValue;
            var limit = query.Limit <= 0 ? ProtocolConstants.DefaultHistoryLimit : Math.Min(query.Limit, ProtocolConstants.MaxHistoryLimit);
            var matches = vault.Versions.Values
                .Where(v => v.Revision < before && v.AppFingerprint.AsSpan().SequenceEqual(query.AppFingerprint)
                    && (query.AccountKey is null || (v.AccountKey ?? []).AsSpan().SequenceEqual(query.AccountKey)))
                .OrderByDescending(v => v.Revision)
                .ToList();
            return new ItemHistoryPageMessage { QueryId = query.QueryId, Versions = matches.Take(limit).ToList(), HasMore = matches.Count > limit };
        }
    }

    private VaultRotateBeginAck RotateBegin(VaultRotateBeginMessage begin)
    {
        lock (_state.Vaults)
        {
            var vault = Member(begin.VaultId, Permissions.CanRotateDek);
            if (vault.OpenRotation is not null)
                throw new SyncException(ErrorCodes.RotationInProgress, "A rotation of this vault is already open.");
            if (begin.FromEpoch != vault.Epoch || begin.ToEpoch <= begin.FromEpoch)
                throw new SyncException(ErrorCodes.BadEpoch, $"The vault is at epoch {vault.Epoch}.");
            vault.OpenRotation = new ServerVault.Rotation { RotationId = Ids.NewUuidV7(), StartedBy = _userId, ToEpoch = begin.ToEpoch };
            return new VaultRotateBeginAck
            {
                RotationId = vault.OpenRotation.RotationId, FromEpoch = begin.FromEpoch, ToEpoch = begin.ToEpoch,
                CommitDeadline = DateTimeOffset.UtcNow.AddMinutes(10),
            };
        }
    }

    private VaultRotateStageAck RotateStage(VaultRotateStageMessage stage)
    {
        lock (_state.Vaults)
        {
            var (vault, rotation) = OpenRotation(stage.RotationId);
            if (stage.Rows.Count > ProtocolConstants.MaxRotationStageRows || stage.Rows.Any(r => !vault.Versions.ContainsKey(r.VersionId)))
                throw new SyncException(ErrorCodes.Proto, "Stage rows must be at most 500 versions of this vault.");
            rotation.Rows.AddRange(stage.Rows);
            return new VaultRotateStageAck { StagedCount = rotation.Rows.Count, ResumeAfterVersionId = rotation.Rows.LastOrDefault()?.VersionId };
        }
    }

    private (ServerVault Vault, ServerVault.Rotation Rotation) OpenRotation(Guid rotationId)
    {
        var vault = _state.Vaults.Values.FirstOrDefault(v => v.OpenRotation?.RotationId == rotationId && v.OpenRotation.StartedBy == _userId)
            ?? throw new SyncException(ErrorCodes.NotFound, $"No open rotation {rotationId}.");
        return (vault, vault.OpenRotation!);
    }

    /// <summary>COMMIT, ABORT, CREATE, SHARE and REVOKE, each answered with the vault's VAULT_META.</summary>
    private VaultMetaMessage VaultChange(Opcode opcode, byte[] payload)
    {
        lock (_state.Vaults)
        {
            var (vault, reason) = opcode switch
            {
                Opcode.VaultRotateCommit => (Commit(Read(payload, Json.VaultRotateCommitMessage)), VaultMetaReasons.Rotated),
                Opcode.VaultRotateAbort => (Abort(Read(payload, Json.VaultRotateAbortMessage)), VaultMetaReasons.NeedsRotation),
                Opcode.VaultCreate => (Create(Read(payload, Json.VaultCreateMessage)), CatchupEventKinds.Created),
                Opcode.VaultShare => (Share(Read(payload, Json.VaultShareMessage)), VaultMetaReasons.Shared),
                _ => (Revoke(Read(payload, Json.VaultRevokeMessage)), VaultMetaReasons.Revoked),
            };
            return new VaultMetaMessage
            {
                VaultId = vault.VaultId, Revision = vault.Revision, Reason = reason, Epoch = vault.Epoch,
                Role = vault.Members.TryGetValue(_userId, out var member) ? member.Role : null,
            };
        }
    }

    /// <summary>
    /// The staged rows replace their versions, sealed under the new epoch; each member gets its new
    /// wrap as a dek_wrap event and the rows are logged again, heads last, so pulls bring them.
    /// </summary>
    private ServerVault Commit(VaultRotateCommitMessage commit)
    {
        var (vault, rotation) = OpenRotation(commit.RotationId);
        if (!RotationStagedHash.Compute(rotation.Rows.Select(r => (r.VersionId, r.Envelope))).AsSpan().SequenceEqual(commit.StagedHash))
            throw new SyncException(ErrorCodes.StagedHashMismatch, "The staged hash does not match the staged rows.");
        if (vault.Members.Keys.Any(id => !commit.Wraps.Exists(w => w.UserId == id)))
            throw new SyncException(ErrorCodes.Proto, "The commit needs a new wrap for every member.");
        vault.OpenRotation = null;
        vault.Epoch = rotation.ToEpoch;
        foreach (var wrap in commit.Wraps.Where(w => vault.Members.ContainsKey(w.UserId)))
        {
            vault.Members[wrap.UserId] = (vault.Members[wrap.UserId].Role, wrap.Wrap);
            vault.Append(CatchupEventKinds.DekWrap, memberId: wrap.UserId);
        }

        foreach (var row in rotation.Rows.OrderBy(r => vault.Heads.ContainsValue(r.VersionId)))
        {
            var old = vault.Versions[row.VersionId];
            var resealed = new ItemHistoryVersion
            {
                OpId = old.OpId, VaultId = vault.VaultId, ItemId = old.ItemId, VersionId = old.VersionId,
                Revision = vault.Append(old.Deleted ? CatchupEventKinds.ItemDelete : CatchupEventKinds.ItemPut, old.VersionId),
                ParentVersionId = old.ParentVersionId, AppFingerprint = row.AppFingerprint, AccountKey = row.AccountKey,
                Epoch = vault.Epoch, Envelope = row.Envelope, Deleted = old.Deleted, ServerTs = old.ServerTs, DeviceId = old.DeviceId,
            };
            vault.Versions[row.VersionId] = resealed;
        }

        return vault;
    }

    private ServerVault Abort(VaultRotateAbortMessage abort)
    {
        var (vault, _) = OpenRotation(abort.RotationId);
        if (vault.VaultId != abort.VaultId)
            throw new SyncException(ErrorCodes.NotFound, $"No open rotation {abort.RotationId} of vault {abort.VaultId}.");
        vault.OpenRotation = null;
        return vault;
    }

    /// <summary>A new vault with the caller as owner; creating one the caller already owns again is a no-op.</summary>
    private ServerVault Create(VaultCreateMessage create)
    {
        if (_state.Vaults.ContainsKey(create.VaultId))
            return Member(create.VaultId, role => role == VaultRole.Owner);
        if (create.Kind is not (VaultKinds.Team or VaultKinds.Personal) || create.DekWrapOwner.Length == 0)
            throw new SyncException(ErrorCodes.Proto, "VAULT_CREATE needs a kind and the owner's wrap.");
        var vault = new ServerVault { VaultId = create.VaultId, Kind = create.Kind, NameEnc = create.NameEnc, Epoch = create.Epoch };
        vault.Members[_userId] = (Permissions.Owner, create.DekWrapOwner);
        vault.Append(CatchupEventKinds.Created, memberId: _userId);
        _state.Vaults[vault.VaultId] = vault;
        return vault;
    }

    private ServerVault Share(VaultShareMessage share)
    {
        var vault = Member(share.VaultId, Permissions.CanManageMembers);
        if (vault.Kind != VaultKinds.Team || !_state.Accounts.ContainsKey(share.UserId))
            throw new SyncException(ErrorCodes.NotFound, "Only a team vault is shared, with a registered account.");
        if (!Permissions.TryParse(share.Role, out _) || share.Wrap.Length == 0)
            throw new SyncException(ErrorCodes.Proto, "VAULT_SHARE needs a role and the member's wrap.");
        if (SealedWrap.Parse(share.Wrap, out _) is var header && (header.Epoch != vault.Epoch || header.VaultId != vault.VaultId))
            throw new SyncException(ErrorCodes.BadEpoch, $"The wrap is not for this vault at epoch {vault.Epoch}.");
        vault.Members[share.UserId] = (share.Role, share.Wrap);
        vault.Append(CatchupEventKinds.Shared, memberId: share.UserId);
        return vault;
    }

    private ServerVault Revoke(VaultRevokeMessage revoke)
    {
        var vault = Member(revoke.VaultId, Permissions.CanManageMembers);
        if (!vault.Members.Remove(revoke.UserId))
            throw new SyncException(ErrorCodes.NotFound, $"{revoke.UserId} is not a member.");
        vault.Append(CatchupEventKinds.Revoked, memberId: revoke.UserId);
        return vault;
    }
}
