/*
 * Runs the client side of an authenticated, encrypted WebSocket sync session. Connecting performs
 * a plaintext handshake on seq-0 frames: hello, challenge, a response signed with both keys,
 * optional MFA, then AUTH_OK. From that exchange it derives one AEAD cipher for each direction,
 * and only then starts a background receive loop and a ping loop. The receive loop opens each
 * frame, enforces strictly consecutive incoming sequence numbers, acts on control and notice
 * opcodes, and queues the rest on a channel. ReceiveAsync, PullAsync and PushAsync read from that
 * channel. DisposeAsync cancels the shared lifetime token, ends the channel and loops, then
 * releases ciphers and gates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;

namespace Melrera.Passwords.Client.Core;

public sealed class SyncClient : IAsyncDisposable
{
    private readonly WebSocket _socket;
    /// <summary>
    /// True only when the Uri overload created the socket; DisposeAsync disposes the socket only in
    /// that case, but closes it either way.
    /// </summary>
    private readonly bool _ownsSocket;
    /// <summary>
    /// Passed to every WsFrameIo send, so caller sends, ping-loop pings and the receive loop's Pong
    /// replies share one write gate.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// SendAsync holds this across taking a sequence number and writing, so frames reach the socket
    /// in the order of their numbers. Without it, two senders could take 5 and 6 and write 6 first.
    /// </summary>
    private readonly SemaphoreSlim _orderGate = new(1, 1);
    /// <summary>
    /// The receive loop is the only writer. Several readers are allowed because callers, PullAsync
    /// and PushAsync all read through ReceiveAsync.
    /// </summary>
    private readonly Channel<Frame> _incoming;
    /// <summary>
    /// Cancelled by Abort and DisposeAsync. It is linked into every send and read, so all of them
    /// end when the session dies.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _seqLock = new();

    /// <summary>
    /// Seals outgoing payloads, while _s2c opens incoming ones. Both stay null until the handshake
    /// derives keys, and send paths treat null as "not authenticated".
    /// </summary>
    private SessionAeadCipher? _c2s;
    private SessionAeadCipher? _s2c;
    /// <summary>
    /// Last accepted incoming seq. It is reset to 0 at AUTH_OK, so the first sealed server frame
    /// must carry 1. Only the receive loop touches it.
    /// </summary>
    private uint _inSeq;
    /// <summary>
    /// Last outgoing seq handed out. NextOutSeq pre-increments, so the first sealed frame uses 1,
    /// matching ClientSeqStart in the hello.
    /// </summary>
    private uint _outSeq;
    /// <summary>
    /// RFC 4122 bytes of the session id, passed to every seal and open. It stays empty until
    /// AUTH_OK and is wiped on dispose.
    /// </summary>
    private byte[] _sessionId16 = [];
    /// <summary>
    /// Set from FlowControl frames and exposed through properties; nothing in this class throttles
    /// sends by them.
    /// </summary>
    private bool _peerPause;
    private int _maxInFlight = 32;
    /// <summary>
    /// Reset at AUTH_OK and on each Pong. The ping loop aborts the session once this is more than
    /// 60 seconds old.
    /// </summary>
    private DateTimeOffset _lastPongAt;
    private Task? _receiveTask;
    private Task? _pingTask;
    /// <summary>
    /// 0 while live, 1 once DisposeAsync has started; it is set atomically so disposal runs once.
    /// </summary>
    private int _disposed;

    public AuthOkMessage AuthOk { get; private set; } = new();

    private SyncClient(WebSocket socket, bool ownsSocket)
    {
        _socket = socket;
        _ownsSocket = ownsSocket;
        _incoming = Channel.CreateUnbounded<Frame>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = true,
        });
    }

    public Guid SessionId { get; private set; }

    public PolicyPushMessage? LastPolicy { get; private set; }

    public event EventHandler<ClientUpdateAvailableMessage>? UpdateAvailable;

    public event EventHandler<VaultMetaMessage>? VaultChanged;

    /// <summary>
    /// Reports false after disposal starts, even if the socket itself still reads Open.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref _disposed) == 0 && _socket.State == WebSocketState.Open;

    public bool PeerPause => _peerPause;

    public int MaxInFlight => _maxInFlight;

    public static async Task<SyncClient> ConnectAsync(
        Uri uri,
        byte[] accessToken,
        Guid userId,
        Guid deviceId,
        SecureBuffer identitySk,
        SecureBuffer deviceSk,
        MfaAssertion? mfa = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // A socket created here is owned by the client on success; on any failure, including a
        // failed handshake, it is disposed before the exception propagates.
        ClientWebSocket socket = new();
        socket.Options.AddSubProtocol("melrera.v1");
        try
        {
            await socket.ConnectAsync(uri, cancellationToken);
            return await ConnectAsync(
                socket,
                accessToken,
                userId,
                deviceId,
                identitySk,
                deviceSk,
                mfa,
                ownsSocket: true,
                cancellationToken);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The caller keeps ownership of this socket: the client never disposes it, though DisposeAsync
    /// still closes it if it is open.
    /// </summary>
    public static Task<SyncClient> ConnectAsync(
        WebSocket socket,
        byte[] accessToken,
        Guid userId,
        Guid deviceId,
        SecureBuffer identitySk,
        SecureBuffer deviceSk,
        MfaAssertion? mfa = null,
        CancellationToken cancellationToken = default)
        => ConnectAsync(socket, accessToken, userId, deviceId, identitySk, deviceSk, mfa, ownsSocket: false, cancellationToken);

    internal static async Task<SyncClient> ConnectAsync(
        WebSocket socket,
        byte[] accessToken,
        Guid userId,
        Guid deviceId,
        SecureBuffer identitySk,
        SecureBuffer deviceSk,
        MfaAssertion? mfa,
        bool ownsSocket,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(accessToken);
        ArgumentNullException.ThrowIfNull(identitySk);
        ArgumentNullException.ThrowIfNull(deviceSk);

        // Loops start only after the handshake because ReceiveHandshakeAsync reads the socket
        // directly, and a running receive loop would compete for the same messages. On failure,
        // DisposeAsync cancels, closes and releases whatever was set up.
        SyncClient client = new(socket, ownsSocket);
        try
        {
            await client.HandshakeAsync(accessToken, userId, deviceId, identitySk, deviceSk, mfa, cancellationToken);
            client._receiveTask = client.ReceiveLoopAsync(client._lifetime.Token);
            client._pingTask = client.PingLoopAsync(client._lifetime.Token);
            return client;
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Seals frame.Payload under a fresh sequence number and ignores frame.Seq. If cancellation
    /// fires while waiting on the order gate, WaitAsync throws before the try, so the gate is not
    /// released twice.
    /// </summary>
    public async Task SendAsync(Frame frame, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (_c2s is null)
        {
            throw new InvalidOperationException("Not authenticated.");
        }

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token,
            cancellationToken);
        await _orderGate.WaitAsync(linked.Token);
        try
        {
            // A number taken here is used up even if sealing or the write then fails. NextOutSeq
            // throws rather than wrap past uint.MaxValue.
            uint seq = NextOutSeq();
            byte[] sealed_ = SessionAead.SealPayload(_c2s, 1, frame.Opcode, seq, frame.Payload, _sessionId16);
            Frame wireFrame = Frame.Session(frame.Opcode, seq, sealed_);
            await WsFrameIo.SendAsync(_socket, wireFrame, _sendGate, linked.Token);
        }
        finally
        {
            _orderGate.Release();
        }
    }

    /// <summary>
    /// Seq 0 is only a placeholder; the other overload replaces it with the next outgoing number.
    /// </summary>
    public Task SendAsync(Opcode opcode, byte[] plaintext, CancellationToken cancellationToken = default)
        => SendAsync(Frame.Session(opcode, 0, plaintext), cancellationToken);

    /// <summary>
    /// The receive loop has already acted on Ping, Pong and FlowControl before queuing them. This
    /// skips them, so only application frames come back; ReceiveAsync would return them too.
    /// </summary>
    public async Task<Frame> ReceiveApplicationAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            Frame frame = await ReceiveAsync(cancellationToken);
            switch (frame.Opcode)
            {
                case Opcode.Ping:
                case Opcode.Pong:
                case Opcode.FlowControl:
                    continue;
                default:
                    return frame;
            }
        }
    }

    /// <summary>
    /// Sends one SYNC_PULL, then reads until SyncComplete frames have been counted for as many
    /// distinct vault ids as were requested, collecting SyncCatchup frames on the way. An Error
    /// frame throws through ThrowError, and any other opcode throws PROTO.
    /// </summary>
    public async Task<SyncPullResult> PullAsync(
        IReadOnlyList<VaultCursor> cursors,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cursors);
        SyncPullMessage message = new()
        {
            Cursors = new List<VaultCursor>(cursors),
        };
        byte[] payload = ProtocolJson.Serialize(message, ProtocolJsonContext.Default.SyncPullMessage);
        await SendAsync(Opcode.SyncPull, payload, cancellationToken);

        // Example: cursors for A, A, Empty and B give expected {A, B}, so the loop needs completes
        // for two distinct vaults. If every id is Empty, it returns at once without reading, and
        // any replies stay queued for the next reader.
        List<Guid> expected = cursors.Select(c => c.VaultId).Where(id => id != Guid.Empty).Distinct().ToList();
        if (expected.Count == 0)
        {
            return new SyncPullResult();
        }

        HashSet<Guid> completed = new();
        SyncPullResult result = new();

        while (completed.Count < expected.Count)
        {
            Frame frame = await ReceiveApplicationAsync(cancellationToken);
            switch (frame.Opcode)
            {
                case Opcode.SyncCatchup:
                {
                    SyncCatchupMessage catchup = ProtocolJson.Deserialize(frame.Payload, ProtocolJsonContext.Default.SyncCatchupMessage);
                    result.Catchups.Add(catchup);
                    break;
                }
                case Opcode.SyncComplete:
                {
                    SyncCompleteMessage complete = ProtocolJson.Deserialize(frame.Payload, ProtocolJsonContext.Default.SyncCompleteMessage);
                    result.Completes.Add(complete);
                    completed.Add(complete.VaultId);
                    break;
                }
                case Opcode.Error:
                    ThrowError(frame);
                    break;
                default:
                    throw new SyncException("PROTO", $"unexpected opcode {frame.Opcode} during SYNC_PULL.");
            }
        }

        return result;
    }

    /// <summary>
    /// Both limits are checked before anything is sent, so a rejected batch never reaches the wire.
    /// 786432 bytes is 768 * 1024, the 768 KiB in the message.
    /// </summary>
    public async Task<SyncAckMessage> PushAsync(
        IReadOnlyList<SyncOp> ops,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ops);
        if (ops.Count is < 1 or > 64)
        {
            throw new SyncException("PROTO", "SYNC_PUSH requires 1..64 ops.");
        }

        SyncPushMessage message = new() { Ops = new List<SyncOp>(ops) };
        byte[] payload = ProtocolJson.Serialize(message, ProtocolJsonContext.Default.SyncPushMessage);
        if (payload.Length > 786432)
        {
            throw new SyncException("TOO_LARGE", "SYNC_PUSH JSON exceeds 768 KiB.");
        }

        await SendAsync(Opcode.SyncPush, payload, cancellationToken);

        // Duplicate op ids collapse here. Acks may be spread over several frames and are merged.
        // Example: for ops X, Y and Z, an ack for [X, Y] followed by an ack for [Z] empties the
        // pending set. The result lists X, Y, Z, and its checkpoint is the last non-null one seen.
        HashSet<Guid> pending = ops.Select(o => o.OpId).ToHashSet();
        SyncAckMessage combined = new();

        while (pending.Count > 0)
        {
            Frame frame = await ReceiveApplicationAsync(cancellationToken);
            switch (frame.Opcode)
            {
                case Opcode.Error:
                    ThrowError(frame);
                    break;
                case Opcode.SyncAck:
                {
                    SyncAckMessage ack = ProtocolJson.Deserialize(frame.Payload, ProtocolJsonContext.Default.SyncAckMessage);
                    foreach (Guid opId in ack.OpIds)
                    {
                        pending.Remove(opId);
                        combined.OpIds.Add(opId);
                    }
                    combined.NewCursors.AddRange(ack.NewCursors);
                    combined.Conflicts.AddRange(ack.Conflicts);
                    if (ack.Checkpoint is not null)
                    {
                        combined.Checkpoint = ack.Checkpoint;
                    }
                    break;
                }
                default:
                    throw new SyncException("PROTO", $"unexpected opcode {frame.Opcode} during SYNC_PUSH.");
            }
        }

        return combined;
    }

    public async Task<Frame> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // After the channel is completed and drained, the read fails with ChannelClosedException,
        // which is rethrown as a SyncException carrying it. Cancelling the caller's token or the
        // lifetime token ends the wait with OperationCanceledException instead.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token,
            cancellationToken);
        try
        {
            return await _incoming.Reader.ReadAsync(linked.Token);
        }
        catch (ChannelClosedException ex)
        {
            throw new SyncException("PROTO", "WebSocket closed.", ex);
        }
    }

    /// <summary>
    /// Uses the caller's seq as given: it neither takes the order gate nor advances _outSeq, so the
    /// caller must keep numbering consistent.
    /// </summary>
    internal async Task SendSealedAsync(Opcode opcode, uint seq, byte[] plaintext, CancellationToken cancellationToken)
    {
        if (_c2s is null)
        {
            throw new InvalidOperationException("Not authenticated.");
        }
        byte[] sealed_ = SessionAead.SealPayload(_c2s, 1, opcode, seq, plaintext, _sessionId16);
        await WsFrameIo.SendAsync(_socket, Frame.Session(opcode, seq, sealed_), _sendGate, cancellationToken);
    }

    /// <summary>
    /// Writes pre-encoded bytes unsealed, under the same send gate.
    /// </summary>
    internal Task SendRawAsync(byte[] encoded, CancellationToken cancellationToken)
        => WsFrameIo.SendRawAsync(_socket, encoded, _sendGate, cancellationToken);

    private async Task HandshakeAsync(
        byte[] accessToken,
        Guid userId,
        Guid deviceId,
        SecureBuffer identitySk,
        SecureBuffer deviceSk,
        MfaAssertion? mfa,
        CancellationToken cancellationToken)
    {
        using X25519KeyPair eph = IdentityKeys.GenerateX25519();
        // A fresh client nonce is used in the signed transcript and in session key derivation, and
        // is wiped right after the keys exist.
        byte[] nonceC = new byte[WsCrypto.NonceLength];
        RandomNumberGenerator.Fill(nonceC);

        AuthHelloMessage hello = new()
        {
            UserId = userId,
            DeviceId = deviceId,
            AccessToken = accessToken,
            ClientEphX25519Pk = eph.PublicKey.ToArray(),
            NonceC = nonceC,
            ClientSeqStart = 1,
            Proto = 1,
            ClientVersion = Shared.ProductInfo.Version,
            LiveTeam = true,
        };
        Frame helloFrame = Frame.Handshake(
            Opcode.AuthHello,
            ProtocolJson.Serialize(hello, ProtocolJsonContext.Default.AuthHelloMessage));
        await WsFrameIo.SendAsync(_socket, helloFrame, _sendGate, cancellationToken);

        // ThrowAuthFail always throws, so the opcode check below only sees frames that are not
        // AUTH_FAIL.
        Frame challengeFrame = await ReceiveHandshakeAsync(cancellationToken);
        if (challengeFrame.Opcode == Opcode.AuthFail)
        {
            ThrowAuthFail(challengeFrame);
        }

        if (challengeFrame.Opcode != Opcode.AuthChallenge)
        {
            throw new SyncException("PROTO", $"expected AUTH_CHALLENGE, got {challengeFrame.Opcode}.");
        }

        AuthChallengeMessage challenge = ProtocolJson.Deserialize(
            challengeFrame.Payload,
            ProtocolJsonContext.Default.AuthChallengeMessage);
        // Lengths are checked before the server key and nonce feed the signature payload and the
        // key agreement.
        if (challenge.ServerEphX25519Pk.Length != WsCrypto.EphPkLength ||
            challenge.NonceS.Length != WsCrypto.NonceLength)
        {
            throw new SyncException("PROTO", "AUTH_CHALLENGE is incomplete.");
        }

        // Both signatures cover the same transcript: the two ids, both nonces, both ephemeral
        // public keys and the access token.
        byte[] sigPayload = WsCrypto.BuildSigPayload(
            userId,
            deviceId,
            nonceC,
            challenge.NonceS,
            eph.PublicKey,
            challenge.ServerEphX25519Pk,
            accessToken);

        AuthResponseMessage response = new()
        {
            SigIdentity = IdentityKeys.Sign(identitySk, sigPayload),
            SigDevice = IdentityKeys.Sign(deviceSk, sigPayload),
            Mfa = mfa,
        };
        Frame responseFrame = Frame.Handshake(
            Opcode.AuthResponse,
            ProtocolJson.Serialize(response, ProtocolJsonContext.Default.AuthResponseMessage));
        await WsFrameIo.SendAsync(_socket, responseFrame, _sendGate, cancellationToken);

        using SecureBuffer shared = IdentityKeys.X25519(eph.SecretKey, challenge.ServerEphX25519Pk);
        (SecureBuffer c2s, SecureBuffer s2c) = WsCrypto.DeriveSessionKeys(shared, nonceC, challenge.NonceS);
        // Keys are derived right after the response is sent and before AUTH_OK arrives. The shared
        // secret is released when the method ends.
        _c2s = new SessionAeadCipher(c2s);
        _s2c = new SessionAeadCipher(s2c);
        Wipe.Clear(nonceC);

        Frame next = await ReceiveHandshakeAsync(cancellationToken);
        if (next.Opcode == Opcode.AuthFail)
        {
            ThrowAuthFail(next);
        }

        // The server may ask for MFA a second time; the same assertion is then resent in its own
        // frame. With no assertion to send, the handshake fails with MFA_REQUIRED.
        if (next.Opcode == Opcode.AuthMfaNeeded)
        {
            if (mfa is null)
            {
                throw new SyncException("MFA_REQUIRED", "MFA is required.");
            }

            byte[] mfaPayload = ProtocolJson.Serialize(mfa, ProtocolJsonContext.Default.MfaAssertion);
            Frame mfaFrame = Frame.Handshake(Opcode.MfaAssert, mfaPayload);
            await WsFrameIo.SendAsync(_socket, mfaFrame, _sendGate, cancellationToken);
            next = await ReceiveHandshakeAsync(cancellationToken);
            if (next.Opcode == Opcode.AuthFail)
            {
                ThrowAuthFail(next);
            }
        }

        if (next.Opcode != Opcode.AuthOk)
        {
            throw new SyncException("PROTO", $"expected AUTH_OK, got {next.Opcode}.");
        }

        AuthOk = ProtocolJson.Deserialize(next.Payload, ProtocolJsonContext.Default.AuthOkMessage);
        SessionId = AuthOk.SessionId;
        _sessionId16 = Uuid.ToRfc4122(SessionId);
        // Both counters restart here, so the first sealed frame in each direction carries 1.
        // Resetting _lastPongAt starts the ping loop's 60-second window now.
        _inSeq = 0;
        _outSeq = 0;
        _lastPongAt = DateTimeOffset.UtcNow;
    }

    private async Task<Frame> ReceiveHandshakeAsync(CancellationToken cancellationToken)
    {
        byte[]? message = await WsFrameIo.ReceiveMessageAsync(_socket, cancellationToken);
        if (message is null)
        {
            throw new SyncException("PROTO", "WebSocket closed during handshake.");
        }

        Frame frame = FrameCodec.Decode(message);
        // Frames that are sealed or numbered are rejected here, before they can be read as
        // handshake messages.
        if (frame.HasAppAead || frame.Seq != 0)
        {
            throw new SyncException("PROTO", "handshake frames must be seq=0 without app AEAD.");
        }

        return frame;
    }

    private static void ThrowAuthFail(Frame frame)
    {
        AuthFailMessage fail = ProtocolJson.Deserialize(frame.Payload, ProtocolJsonContext.Default.AuthFailMessage);
        // An empty code becomes PROTO and an empty message gets a default; either way this never
        // returns normally. ThrowError below follows the same rule.
        throw new SyncException(
            string.IsNullOrEmpty(fail.Code) ? "PROTO" : fail.Code,
            string.IsNullOrEmpty(fail.Message) ? "AUTH_FAIL." : fail.Message);
    }

    private static void ThrowError(Frame frame)
    {
        ErrorMessage error = ProtocolJson.Deserialize(frame.Payload, ProtocolJsonContext.Default.ErrorMessage);
        throw new SyncException(
            string.IsNullOrEmpty(error.Code) ? "PROTO" : error.Code,
            string.IsNullOrEmpty(error.Message) ? "ERROR." : error.Message);
    }

    /// <summary>
    /// For each message it decodes, requires an AEAD frame, opens it, and checks its seq, in that
    /// order. A failure at any of these steps completes the channel with the error and aborts the
    /// socket, which also cancels the lifetime token and so stops the ping loop.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                byte[]? message = await WsFrameIo.ReceiveMessageAsync(_socket, cancellationToken);
                if (message is null)
                {
                    break;
                }

                Frame frame;
                try
                {
                    frame = FrameCodec.Decode(message);
                }
                catch (ProtocolException ex)
                {
                    _incoming.Writer.TryComplete(ex);
                    Abort();
                    return;
                }

                if (!frame.HasAppAead || _s2c is null)
                {
                    _incoming.Writer.TryComplete(new SyncException("PROTO", "expected AEAD frame after AUTH_OK."));
                    Abort();
                    return;
                }

                byte[] opened;
                try
                {
                    opened = SessionAead.OpenPayload(_s2c, frame, _sessionId16);
                }
                catch (CryptographicException)
                {
                    _incoming.Writer.TryComplete(new SyncException("PROTO", "session AEAD authentication failed."));
                    Abort();
                    return;
                }

                try
                {
                    // The seq is checked only after the AEAD opens, so a frame that fails
                    // authentication never moves _inSeq.
                    CheckIncomingSeq(frame.Seq);
                }
                catch (ProtocolException ex)
                {
                    _incoming.Writer.TryComplete(ex);
                    Abort();
                    return;
                }

                Frame decoded = Frame.Session(frame.Opcode, frame.Seq, opened);
                // Ping, Pong and FlowControl are acted on here and still queued. PolicyPush and
                // UpdateAvailable are consumed and never queued. VaultMeta is queued only
                // when it is not a "changed" notice.
                switch (frame.Opcode)
                {
                    case Opcode.Ping:
                    {
                        try
                        {
                            // Echoes the ping payload back as a Pong, sealed with the next
                            // outgoing seq. If that send fails, the channel ends without an error
                            // and the loop stops, without aborting the socket.
                            await SendAsync(Opcode.Pong, opened, cancellationToken);
                        }
                        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
                        {
                            _incoming.Writer.TryComplete(null);
                            return;
                        }
                        break;
                    }
                    case Opcode.Pong:
                        _lastPongAt = DateTimeOffset.UtcNow;
                        break;
                    case Opcode.FlowControl:
                    {
                        FlowControlMessage flow = ProtocolJson.Deserialize(
                            opened,
                            ProtocolJsonContext.Default.FlowControlMessage);
                        _peerPause = flow.Pause;
                        // Pause is always overwritten. A MaxInFlight of zero or less keeps the
                        // previous limit.
                        if (flow.MaxInFlight > 0)
                        {
                            _maxInFlight = flow.MaxInFlight;
                        }
                        break;
                    }
                    case Opcode.PolicyPush:
                    {
                        LastPolicy = ProtocolJson.Deserialize(opened, ProtocolJsonContext.Default.PolicyPushMessage);
                        // continue skips the WriteAsync below, so these frames never reach
                        // readers.
                        continue;
                    }
                    case Opcode.UpdateAvailable:
                    {
                        try
                        {
                            ClientUpdateAvailableMessage update = ProtocolJson.Deserialize(
                                opened,
                                ProtocolJsonContext.Default.ClientUpdateAvailableMessage);
                            EventHandler<ClientUpdateAvailableMessage>? handler = UpdateAvailable;
                            // Handlers run on the receive loop, so a slow handler delays every
                            // incoming frame. Exceptions are swallowed so a bad subscriber cannot
                            // end the loop.
                            handler?.Invoke(this, update);
                        }
                        catch (Exception)
                        {
                            // Ignore malformed update notices and handler errors.
                        }

                        continue;
                    }
                    case Opcode.VaultMeta:
                    {
                        // Only well-formed "changed" notices go to VaultChanged and are dropped
                        // from the queue; any other VaultMeta is queued as-is.
                        if (TryTakeLiveVaultChange(opened, out VaultMetaMessage? meta) && meta is not null)
                        {
                            try
                            {
                                EventHandler<VaultMetaMessage>? handler = VaultChanged;
                                handler?.Invoke(this, meta);
                            }
                            catch (Exception)
                            {
                                // Ignore handler errors.
                            }

                            continue;
                        }

                        break;
                    }
                }

                await _incoming.Writer.WriteAsync(decoded, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException ex)
        {
            _incoming.Writer.TryComplete(ex);
            return;
        }
        catch (Exception ex)
        {
            _incoming.Writer.TryComplete(ex);
            return;
        }

        _incoming.Writer.TryComplete(null);
    }

    /// <summary>
    /// Every 20 seconds it checks the last Pong, then sends 8 random bytes as a Ping. Example: with
    /// a Pong at t=0, the checks at 20, 40 and 60 pass, since 60 is not over 60. The check at 80
    /// aborts the session and ends the channel with an error.
    /// </summary>
    private async Task PingLoopAsync(CancellationToken cancellationToken)
    {
        TimeSpan interval = TimeSpan.FromSeconds(20);
        TimeSpan dead = TimeSpan.FromSeconds(60);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(interval, cancellationToken);
                if (DateTimeOffset.UtcNow - _lastPongAt > dead)
                {
                    Abort();
                    _incoming.Writer.TryComplete(new SyncException("PROTO", "no PONG within dead timeout."));
                    return;
                }

                byte[] pingPayload = new byte[8];
                RandomNumberGenerator.Fill(pingPayload);
                await SendAsync(Opcode.Ping, pingPayload, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
    }

    private static bool TryTakeLiveVaultChange(byte[] plaintext, out VaultMetaMessage? message)
    {
        try
        {
            VaultMetaMessage meta = ProtocolJson.Deserialize(
                plaintext,
                ProtocolJsonContext.Default.VaultMetaMessage);
            // The comparison is ordinal and therefore case-sensitive; a payload that fails to
            // deserialize also yields false.
            if (string.Equals(meta.Reason, "changed", StringComparison.Ordinal))
            {
                message = meta;
                return true;
            }
        }
        catch (Exception)
        {
            // ignore
        }

        message = null;
        return false;
    }

    /// <summary>
    /// Each incoming seq must be exactly one more than the last. Example: with _inSeq 4, seq 5 is
    /// accepted, a second 5 is a replay and 7 is a gap. At uint.MaxValue it throws first, because
    /// adding 1 would wrap to 0.
    /// </summary>
    private void CheckIncomingSeq(uint seq)
    {
        if (_inSeq == uint.MaxValue)
        {
            throw new ProtocolException("PROTO", "incoming seq would wrap.");
        }
        uint expected = _inSeq + 1;
        if (seq != expected)
        {
            throw new ProtocolException("PROTO", "seq replay or gap.");
        }
        _inSeq = seq;
    }

    private uint NextOutSeq()
    {
        // The first call returns 1. After uint.MaxValue it throws instead of wrapping back to 0.
        lock (_seqLock)
        {
            if (_outSeq == uint.MaxValue)
            {
                throw new ProtocolException("PROTO", "outgoing seq would wrap.");
            }
            return ++_outSeq;
        }
    }

    /// <summary>
    /// Tolerates an already disposed socket. Cancelling the lifetime token then ends the ping loop
    /// and any pending sends and reads.
    /// </summary>
    private void Abort()
    {
        try
        {
            _socket.Abort();
        }
        catch (ObjectDisposedException)
        {
        }
        _lifetime.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first stops both loops. Completing the channel without an error makes waiting
        // readers fail with "WebSocket closed".
        _lifetime.Cancel();
        _incoming.Writer.TryComplete();

        try
        {
            if (_socket.State == WebSocketState.Open)
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "dispose", CancellationToken.None);
            }
        }
        // The receive loop may abort the socket while it closes, after a bad frame has ended the stream.
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }

        // Both loops are awaited before the ciphers, gates and token source they use are disposed,
        // and any faults they ended with are ignored.
        if (_receiveTask is not null)
        {
            try { await _receiveTask; }
            catch { /* ignored */ }
        }

        if (_pingTask is not null)
        {
            try { await _pingTask; }
            catch { /* ignored */ }
        }

        if (_ownsSocket)
        {
            _socket.Dispose();
        }

        _c2s?.Dispose();
        _s2c?.Dispose();
        _sendGate.Dispose();
        _orderGate.Dispose();
        _lifetime.Dispose();
        // The session id bytes are wiped last, after nothing can seal or open with them any more.
        Wipe.Clear(_sessionId16);
    }
}
