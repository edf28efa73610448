/*
 * Runs whole client flows against a server from SyncServer.StartAsync, which each test disposes at
 * its end. A test gets connected devices or a team vault from the server and changes items through
 * a device's Io. It then pushes and pulls with SyncAsync or RoundAsync and checks the other side's
 * decrypted reads and local Db rows. Told turns a client's VaultChanged event into an awaitable
 * task, so it must be armed before the action that triggers the notice. TamperedSocket sits under
 * a client to corrupt one inbound frame.
 */
using System.Net.WebSockets;
using System.Text;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.Sync;

/// <summary>Sync, history, rotation, sharing, escrow and updates against the org server stand-in.</summary>
public sealed class SyncTests
{
    /// <summary>
    /// Every login is the same except for its password, so a test tells versions apart by reading
    /// only Password.
    /// </summary>
    private static ExternalCredential Login(string password) =>
        new() { Title = "Mail", Username = "ann", Password = password, Url = "https://mail.example.org" };

    [Fact]
    public async Task TwoDevicesOfOneUserSyncAnItemAndItsDeletion()
    {
        await using var server = await SyncServer.StartAsync();
        var (one, two) = await server.TwoDevicesAsync();
        // Armed before device one pushes, so the notice that push causes cannot fire before a
        // handler is attached; it is awaited only after the push.
        var changed = Told(two.Client);

        var itemId = one.Io.Add(Login("first"));
        await one.SyncAsync();
        Assert.Equal(one.PersonalVault, (await changed).VaultId);
        await two.SyncAsync();
        Assert.Equal("first", two.Io.ReadCredential(itemId).Password);

        one.Io.Delete(itemId);
        await one.SyncAsync();
        await two.SyncAsync();
        // Once the deletion has synced both ways, reading the id throws InvalidOperationException
        // instead of returning a credential.
        Assert.Throws<InvalidOperationException>(() => two.Io.ReadCredential(itemId));
    }

    [Fact]
    public async Task AnEditThatLosesAConflictLeavesTheWinnerAsTheHead()
    {
        await using var server = await SyncServer.StartAsync();
        var (one, two) = await server.TwoDevicesAsync();
        var itemId = one.Io.Add(Login("first"));
        await one.SyncAsync();
        await two.SyncAsync();

        // Both devices edit the same synced head before either pushes; device one pushes first, so
        // device two's edit is the one that meets a newer head.
        one.Io.Update(itemId, Login("one"));
        two.Io.Update(itemId, Login("two"));
        await one.SyncAsync();
        await two.SyncAsync();

        // Device two ends with device one's value and an empty queue, so its losing edit is
        // neither kept as head nor left pending for a retry.
        Assert.Equal("one", two.Io.ReadCredential(itemId).Password);
        Assert.Empty(two.Db.ListPendingOps());
    }

    [Fact]
    public async Task TwoUsersSyncATeamVaultBothWays()
    {
        await using var server = await SyncServer.StartAsync();
        // TeamAsync yields the first user's connected device, a team vault id, and the second
        // user's layout and key for connecting later.
        var (ann, vaultId, bobLayout, bobKey) = await server.TeamAsync();
        // Write permission lets the second member add its own item to the vault later in this
        // test.
        await ann.Sharing.ShareMemberAsync(ann.Unlock, vaultId, "bob@example.org", Permissions.Write);
        var annItem = ann.Io.Add(Login("from ann"), vaultId);
        await ann.SyncAsync();

        var bob = await server.ConnectAsync(bobLayout, bobKey);
        await bob.SyncAsync();
        Assert.Equal("from ann", bob.Io.ReadCredential(annItem).Password);
        var bobItem = bob.Io.Add(Login("from bob"), vaultId);
        await bob.SyncAsync();
        await ann.SyncAsync();
        Assert.Equal("from bob", ann.Io.ReadCredential(bobItem).Password);
    }

    [Fact]
    public async Task AMemberIsToldOfAShareAndARevokeAndItsNextRoundAppliesThem()
    {
        await using var server = await SyncServer.StartAsync();
        var (ann, vaultId, bobLayout, bobKey) = await server.TeamAsync();
        var annItem = ann.Io.Add(Login("from ann"), vaultId);
        await ann.SyncAsync();
        // Order makes the check independent of the order in which the server lists directory
        // users.
        Assert.Equal(
            ["ann@example.org", "bob@example.org"],
            (await ann.Sharing.ListDirectoryUsersAsync()).Select(u => u.Username).Order());
        // Sharing with a name not in the directory fails with the server's NOT_FOUND code and adds
        // no member.
        var nobody = await Assert.ThrowsAsync<SyncException>(() =>
            ann.Sharing.ShareMemberAsync(ann.Unlock, vaultId, "eve@example.org", Permissions.Read));
        Assert.Equal("NOT_FOUND", nobody.Code);

        var bob = await server.ConnectAsync(bobLayout, bobKey);
        await bob.SyncAsync();
        // Armed after the member's first sync and before the share, so the notice awaited below is
        // the one the share causes.
        var shared = Told(bob.Client);
        // The upper-case name still matches; the member list reports it in lower case with the
        // role as the string "write".
        await ann.Sharing.ShareMemberAsync(ann.Unlock, vaultId, "BOB@example.org", Permissions.Write);
        Assert.Equal(
            [("ann@example.org", "owner"), ("bob@example.org", "write")],
            (await ann.Sharing.ListMembersAsync(vaultId)).Select(m => (m.Username, m.Role)).Order());
        Assert.Equal(vaultId, (await shared).VaultId);
        // The notice alone changes nothing locally; the next round adds the vault with its role
        // and pulls the item written earlier.
        await bob.RoundAsync(server);
        Assert.Contains(bob.Io.ListVaultsForUi(), v => v.VaultId == vaultId && v.Role == Permissions.Write);
        Assert.Equal("from ann", bob.Io.ReadCredential(annItem).Password);
        // A write member asking to revoke the owner gets FORBIDDEN, and membership is unchanged.
        var notAdmin = await Assert.ThrowsAsync<SyncException>(() => bob.Sharing.RevokeMemberAsync(vaultId, ann.Unlock.UserId));
        Assert.Equal("FORBIDDEN", notAdmin.Code);

        // The vault leaves the device with its items, their versions and the edits still queued.
        bob.Io.Update(annItem, Login("from bob"));
        var revoked = Told(bob.Client);
        await ann.Sharing.RevokeMemberAsync(vaultId, bobLayout.UserId);
        Assert.DoesNotContain(await ann.Sharing.ListMembersAsync(vaultId), m => m.UserId == bobLayout.UserId);
        Assert.Equal(vaultId, (await revoked).VaultId);
        await bob.RoundAsync(server);
        Assert.DoesNotContain(bob.Io.ListVaultsForUi(), v => v.VaultId == vaultId);
        // The vault key wrap also leaves the session's AuthOk list, so the device keeps no way to
        // open that vault.
        Assert.DoesNotContain(bob.Client.AuthOk.DekWraps, w => w.VaultId == vaultId);
        Assert.Empty(bob.Db.ListItems(vaultId));
        Assert.Empty(bob.Db.ListItemVersions(annItem));
        Assert.Empty(bob.Db.ListPendingOps());

        // Shared again, the vault comes back with the items put before the revoke.
        await ann.Sharing.ShareMemberAsync(ann.Unlock, vaultId, "bob@example.org", Permissions.Read);
        await bob.RoundAsync(server);
        Assert.Equal("from ann", bob.Io.ReadCredential(annItem).Password);
    }

    /// <summary>The next VAULT_META "changed" the client is sent.</summary>
    private static Task<VaultMetaMessage> Told(SyncClient client)
    {
        // TrySetResult rather than SetResult, because the handler stays attached and later notices
        // would otherwise throw.
        var told = new TaskCompletionSource<VaultMetaMessage>();
        client.VaultChanged += (_, change) => told.TrySetResult(change);
        // The timeout turns a notice that never comes into a failure after ten seconds instead of
        // a hung test.
        return told.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task HistoryReturnsEarlierVersionsAndARestoreApplies()
    {
        await using var server = await SyncServer.StartAsync();
        var (one, two) = await server.TwoDevicesAsync();
        var itemId = one.Io.Add(Login("first"));
        one.Io.Update(itemId, Login("second"));
        await one.SyncAsync();

        // History is queried by the head's AppFingerprint and AccountKey rather than by item id,
        // so both are read from the stored head row.
        var head = one.Db.ListItems(one.PersonalVault).Single(i => i.ItemId == itemId);
        var page = await new HistoryClient(one.Client).QueryAsync(one.PersonalVault, head.AppFingerprint, head.AccountKey);
        // The head comes first and both versions are listed, although they were pushed in a single
        // sync.
        Assert.Equal(head.VersionId, page.Versions[0].VersionId);
        Assert.Equal(2, page.Versions.Count);
        var sink = new HistoryRestoreSink(one.Db, one.Client);
        // The restore op carries the older version together with the current head's id.
        await sink.RestoreAsync(HistoryClient.CreateRestoreOp(one.PersonalVault, page.Versions[1], head.VersionId));
        Assert.Equal("first", one.Io.ReadCredential(itemId).Password);
        // The restore reaches the second device through an ordinary pull.
        await two.SyncAsync();
        Assert.Equal("first", two.Io.ReadCredential(itemId).Password);
    }

    [Fact]
    public async Task AKeyRotationCompletesOldVersionsStillOpenAndAMemberFollowsIt()
    {
        await using var server = await SyncServer.StartAsync();
        var (ann, vaultId, bobLayout, bobKey) = await server.TeamAsync();
        var itemId = ann.Io.Add(Login("first"), vaultId);
        // The first version's id is taken before the update, so it can be found again in history
        // after rotation.
        var firstVersion = ann.Db.ListItems(vaultId).Single().VersionId;
        ann.Io.Update(itemId, Login("second"));
        await ann.SyncAsync();
        await ann.Sharing.ShareMemberAsync(ann.Unlock, vaultId, "bob@example.org", Permissions.Write);
        var bob = await server.ConnectAsync(bobLayout, bobKey);
        await bob.SyncAsync();

        // The current key and its epoch are copied out, because the rotation needs both to
        // re-encrypt under epoch 2.
        Assert.True(ann.Unlock.TryCopyTeamDek(vaultId, out var oldDek, out var epoch));
        using var _ = oldDek;
        using var newDek = VaultDek.Generate();
        // Each directory user gets the new key wrapped for its public key, with epoch 2, the vault
        // id and that user's id passed into the wrap.
        var wraps = (await ann.Sharing.ListDirectoryUsersAsync())
            .Select(u => new MemberWrap { UserId = u.Id, Wrap = VaultDek.WrapForMember(newDek, u.PublicKey, 2, vaultId, u.Id) }).ToArray();
        // All stored versions are passed, not just the head, so older history is re-encrypted as
        // well.
        var versions = ann.Db.ListItemVersions(itemId).Select(v => new RotationSourceVersion
        {
            VersionId = v.VersionId, ItemId = v.ItemId, AppFingerprint = v.AppFingerprint, AccountKey = v.AccountKey, Envelope = v.Envelope
        }).ToList();
        var rotation = new RotationClient(ann.Client);

        // A commit over other rows than those staged is refused; the aborted vault stays at epoch 1.
        var begun = await rotation.BeginAsync(new VaultRotateBeginMessage { VaultId = vaultId, FromEpoch = 1, ToEpoch = 2 });
        var mismatch = await Assert.ThrowsAsync<SyncException>(() =>
            rotation.CommitAsync(new VaultRotateCommitMessage { RotationId = begun.RotationId, StagedHash = new byte[32], Wraps = [.. wraps] }));
        Assert.Equal("STAGED_HASH_MISMATCH", mismatch.Code);
        // Aborting that rotation reports epoch 1, so a later rotation from 1 to 2 can start
        // cleanly.
        Assert.Equal(1, (await rotation.AbortAsync(new VaultRotateAbortMessage { VaultId = vaultId, RotationId = begun.RotationId })).Epoch);

        var rotated = Told(bob.Client);
        // RotateAsync carries out the full begin, stage and commit sequence that the manual
        // attempt above left unfinished.
        var meta = await rotation.RotateAsync(vaultId, epoch, 2, oldDek!, newDek, versions, wraps);
        Assert.Equal((VaultMetaReasons.Rotated, 2), (meta.Reason, meta.Epoch));
        await ann.SyncAsync();
        Assert.Equal("second", ann.Io.ReadCredential(itemId).Password);

        // The member's rounds after the commit open the items and write under the new epoch.
        Assert.Equal(vaultId, (await rotated).VaultId);
        await bob.RoundAsync(server);
        Assert.Equal("second", bob.Io.ReadCredential(itemId).Password);
        bob.Io.Update(itemId, Login("third"));
        await bob.RoundAsync(server);
        Assert.Empty(bob.Db.ListPendingOps());
        await ann.SyncAsync();
        Assert.Equal("third", ann.Io.ReadCredential(itemId).Password);

        var head = ann.Db.ListItems(vaultId).Single();
        var page = await new HistoryClient(ann.Client).QueryAsync(vaultId, head.AppFingerprint, head.AccountKey);
        var first = page.Versions.Single(v => v.VersionId == firstVersion);
        // The first version opens under the new key with epoch 2 in its AAD, which shows the
        // rotation rewrote old history and not only the head.
        using var plain = CipherEnvelope.Open(newDek, first.Envelope, Aad.Build(Aad.Item, itemId, 2, vaultId));
        using var item = ItemPlaintext.Open(plain);
        Assert.Equal("first", Encoding.UTF8.GetString(item.Password.ReadOnlySpan));
    }

    [Fact]
    public async Task AHandshakeWithAWrongKeyOrTokenIsRefused()
    {
        await using var server = await SyncServer.StartAsync();
        // RegisterAsync returns the layout and recovery key that Unlock needs to release the sync
        // keys.
        var (layout, recoveryKey) = await server.RegisterAsync("ann@example.org");
        using var unlock = server.Unlock(layout, recoveryKey);
        Assert.True(unlock.TryCopySyncKeys(out var deviceId, out var identitySk, out var deviceSk));

        // Real device and identity keys are paired with a forged token, so the refusal can only
        // come from the token check.
        var refused = await Assert.ThrowsAsync<SyncException>(() => SyncClient.ConnectAsync(
            server.WsUri, "forged"u8.ToArray(), layout.UserId, deviceId, identitySk!, deviceSk!));
        Assert.Equal("BAD_TOKEN", refused.Code);
        // The out keys are nullable, so they are disposed with ?. once the assertion has passed.
        identitySk?.Dispose();
        deviceSk?.Dispose();
    }

    [Fact]
    public async Task AServerFrameThatDoesNotOpenFailsTheWaitingRequestAsAnAuthenticationFailure()
    {
        await using var server = await SyncServer.StartAsync();
        var (layout, recoveryKey) = await server.RegisterAsync("ann@example.org");
        using var unlock = server.Unlock(layout, recoveryKey);
        // A raw socket is opened with the protocol's subprotocol so it can be wrapped before the
        // client uses it.
        var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol("melrera.v1");
        await socket.ConnectAsync(server.WsUri, default);
        var tampered = new TamperedSocket(socket);
        await using var client = await server.OpenAsync(unlock, tampered);

        // Set only after OpenAsync returns, so the handshake frames pass untouched and the next
        // reply is the one corrupted.
        tampered.FlipNext = true;
        var failed = await Assert.ThrowsAsync<SyncException>(() => client.PullAsync([new VaultCursor { VaultId = Guid.NewGuid() }]));
        // Its cause is handed on through the closed channel, as for the loop's other bad frames.
        Assert.Equal("session AEAD authentication failed.", failed.InnerException?.InnerException?.Message);
    }

    [Fact]
    public async Task ARecoveryEscrowUploadReachesTheServer()
    {
        await using var server = await SyncServer.StartAsync();
        var (layout, recoveryKey) = await server.RegisterAsync("ann@example.org");
        // Clearing the stored escrow means any value found afterwards can only have come from the
        // upload below.
        var account = server.State.Accounts[layout.UserId];
        account.RecoveryEscrow = null;

        // After a recovery-key unlock the app uploads the key, fetching the escrow key from /v1/help.
        using var key = SecureBuffer.CopyFrom(recoveryKey);
        await RecoveryEscrowClient.TryUploadAsync(server.Origin, layout.UserId, key, escrowPublicKey: null);

        var escrow = server.State.EscrowKeys;
        // Opening the escrow with the server's key pair and the user id gives back exactly the
        // recovery key.
        using var opened = RecoveryEscrow.Open(account.RecoveryEscrow, escrow.PublicKey, escrow.SecretKey, layout.UserId);
        Assert.Equal(recoveryKey, opened.ReadOnlySpan.ToArray());
    }

    [Fact]
    public async Task AnUpdateNoticeReachesAClientThatListensAfterConnecting()
    {
        await using var server = await SyncServer.StartAsync();
        var (layout, recoveryKey) = await server.RegisterAsync("ann@example.org");
        using var unlock = server.Unlock(layout, recoveryKey);
        // The release is published before the client connects, so the notice is pending when the
        // session starts.
        server.State.PublishRelease("999.0.0", "msi bytes"u8.ToArray());

        // The app listens only after its connect call returns, so the notice waits for its first request.
        await using var client = await server.OpenAsync(unlock);
        // The pause leaves the server time to send its notice before a handler is attached, so the
        // test checks that it is not lost.
        await Task.Delay(200);
        var offered = new TaskCompletionSource<ClientUpdateAvailableMessage>();
        client.UpdateAvailable += (_, update) => offered.TrySetResult(update);
        // This sync is the client's first request after connecting, and the offered version must
        // arrive by the time it ends.
        await new SyncEngine(client, unlock.Vault).SyncAsync();
        Assert.Equal("999.0.0", (await offered.Task.WaitAsync(TimeSpan.FromSeconds(10))).Version);
    }

    /// <summary>A client socket that flips the last byte of the next message it receives once told to.</summary>
    private sealed class TamperedSocket(WebSocket inner) : WebSocket
    {
        /// <summary>
        /// One-shot: the receive override clears it after the first complete message it corrupts.
        /// </summary>
        public bool FlipNext { get; set; }
        public override WebSocketCloseStatus? CloseStatus => inner.CloseStatus;
        public override string? CloseStatusDescription => inner.CloseStatusDescription;
        public override WebSocketState State => inner.State;
        public override string? SubProtocol => inner.SubProtocol;
        public override void Abort() => inner.Abort();
        public override void Dispose() => inner.Dispose();

        public override Task CloseAsync(WebSocketCloseStatus status, string? description, CancellationToken ct) =>
            inner.CloseAsync(status, description, ct);

        public override Task CloseOutputAsync(WebSocketCloseStatus status, string? description, CancellationToken ct) =>
            inner.CloseOutputAsync(status, description, ct);

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken ct) =>
            inner.SendAsync(buffer, type, end, ct);

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken ct) =>
            inner.ReceiveAsync(buffer, ct);

        /// <summary>
        /// Only this overload tampers; the ArraySegment overload above passes bytes through
        /// unchanged.
        /// </summary>
        public override async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken ct)
        {
            var result = await inner.ReceiveAsync(buffer, ct);
            // The flip happens only on the fragment that ends a message and holds bytes, so it
            // changes the final byte of the whole frame; XOR with 1 inverts its lowest bit.
            if (FlipNext && result.EndOfMessage && result.Count > 0)
            {
                buffer.Span[result.Count - 1] ^= 1;
                FlipNext = false;
            }

            return result;
        }
    }
}
