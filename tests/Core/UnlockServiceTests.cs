/*
 * Tests UnlockService on the shared collection account: each unlock method, locking and logging
 * out, vault creation, sync and team key copies, and the idle lock. Most tests get an
 * already-unlocked service from the fixture and dispose it at the end. The Hello and Entra tests
 * enrol a method through one service and then try it from a second service on the same layout.
 * Because the layout is shared, enrolments persist on disk between tests in the collection.
 */
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Core;

[Collection("CoreAccount")]
public sealed class UnlockServiceTests(CoreAccount account)
{
    [Fact]
    public async Task CreatedAccountUnlocksWithPasswordOnly()
    {
        // A fresh service starts locked. A wrong password must throw and must leave it locked.
        using var service = new UnlockService(account.Layout);
        using (var wrong = CoreAccount.Utf8("not the password at all"))
        {
            await Assert.ThrowsAsync<UnlockException>(() => service.UnlockWithPasswordAsync(wrong));
        }

        Assert.Equal(UnlockState.Locked, service.State);
        using var password = CoreAccount.Utf8(CoreAccount.Password);
        await service.UnlockWithPasswordAsync(password);
        Assert.Equal(UnlockState.Unlocked, service.State);
        using var io = service.CreateImportExport();
        // Registration creates a personal vault named "Personal", owned by the user.
        Assert.Contains(io.ListVaultsForUi(), v => v is { Name: "Personal", Kind: "personal", Role: "owner" });
    }

    [Fact]
    public async Task RecoveryKeyUnlocks_AndAnotherKeyIsRefused()
    {
        using var service = account.Unlock();
        Assert.Equal(UnlockState.Unlocked, service.State);
        service.Lock(LockReason.Explicit);
        // A random 32-byte key has the right length but is not the account's key, so it must be
        // refused and leave the service locked.
        using var wrong = SecureBuffer.Random(32);
        await Assert.ThrowsAsync<UnlockException>(() => service.UnlockWithRecoveryAsync(wrong));
        Assert.Equal(UnlockState.Locked, service.State);
    }

    [Fact]
    public async Task LockAndLogoutCloseTheVault()
    {
        using var service = account.Unlock();
        service.Lock(LockReason.Idle);
        Assert.Equal(UnlockState.Locked, service.State);
        // Once locked, reading Vault throws and CreateImportExport returns null instead of
        // throwing.
        Assert.Throws<InvalidOperationException>(() => service.Vault);
        Assert.Null(service.CreateImportExport());

        using var recoveryKey = SecureBuffer.CopyFrom(account.RecoveryKey);
        await service.UnlockWithRecoveryAsync(recoveryKey);
        service.Logout();
        Assert.Equal(UnlockState.LoggedOut, service.State);
        // After logout no sync keys can be copied.
        Assert.False(service.TryCopySyncKeys(out _, out _, out _));
    }

    [Fact]
    public void PersonalAndTeamVaultsAreCreatedAndOpen()
    {
        using var service = account.Unlock();
        // The padded name is stored trimmed, as "Home".
        var personal = service.CreatePersonalVault("  Home  ");
        var team = service.CreateTeamVault("Ops");
        using var io = service.CreateImportExport();
        var vaults = io.ListVaultsForUi();
        Assert.Contains((personal, "Home", "personal", "owner"), vaults);
        Assert.Contains((team, "Ops", "team", "owner"), vaults);
        // Personal vaults are listed before team vaults.
        Assert.Equal("personal", vaults[0].Kind);

        var itemId = io.Add(new() { Title = "Router", Password = "pw" }, team);
        Assert.Equal("Router", io.ReadCredential(itemId).Title);
        // A newly created team vault starts at key epoch 1. The copied key is owned by the caller,
        // hence the Dispose.
        Assert.True(service.TryCopyTeamDek(team, out var dek, out var epoch));
        dek.Dispose();
        Assert.Equal(1, epoch);
        // A name that is blank after trimming is refused.
        Assert.Throws<UnlockException>(() => service.CreateTeamVault("   "));
    }

    [Fact]
    public void SyncKeysAreEd25519SecretKeys()
    {
        using var service = account.Unlock();
        Assert.True(service.TryCopySyncKeys(out var deviceId, out var identitySk, out var deviceSk));
        using (identitySk)
        using (deviceSk)
        {
            Assert.Equal(new DeviceSidecar(account.Layout).ReadJson().DeviceId, deviceId);
            foreach (var sk in new[] { identitySk, deviceSk })
            {
                // A libsodium secret key ends with its public key.
                var signature = IdentityKeys.Sign(sk, "hello"u8);
                // The upper 32 bytes of the 64-byte secret key verify a signature made with that
                // same key.
                Assert.True(IdentityKeys.Verify(sk.ReadOnlySpan[32..], "hello"u8, signature));
            }
        }
    }

    [Fact]
    public async Task HelloEnrolsAndUnlocks_AndALostDeviceKeyClearsIt()
    {
        using var ngc = new FakeNgc();
        using var service = account.Unlock(ngc);
        await service.EnrollHelloUnlockAsync();
        service.Lock(LockReason.Explicit);
        // With Hello enrolled and the service locked, Hello unlock is offered and the wrap needs
        // no refresh.
        Assert.True(service.CanUnlockWithHello);
        Assert.False(service.HelloWrapNeedsRefresh);
        await service.UnlockWithHelloAsync();
        Assert.Equal(UnlockState.Unlocked, service.State);

        using var otherPc = new UnlockService(account.Layout, new FakeNgc());
        // The second FakeNgc has no device key, so decryption fails. The failed unlock also clears
        // the enrolment, as the next assertion checks.
        await Assert.ThrowsAsync<UnlockException>(() => otherPc.UnlockWithHelloAsync());
        Assert.False(otherPc.CanUnlockWithHello);
    }

    [Fact]
    public async Task RotatedAusKeepsHelloCurrent()
    {
        using var ngc = new FakeNgc();
        using var service = account.Unlock(ngc);
        await service.EnrollHelloUnlockAsync();
        using (var password = CoreAccount.Utf8(CoreAccount.Password))
        using (var recoveryKey = SecureBuffer.CopyFrom(account.RecoveryKey))
        {
            // After the account key rotates, the Hello wrap is reported current and still unlocks.
            service.RotateAus(password, recoveryKey);
        }

        Assert.False(service.HelloWrapNeedsRefresh);
        service.Lock(LockReason.Explicit);
        await service.UnlockWithHelloAsync();
        Assert.Equal(UnlockState.Unlocked, service.State);
        service.DisableHelloUnlock();
    }

    [Fact]
    public async Task EntraEnrolsAndUnlocks_ForTheEnrolledIdentityOnly()
    {
        // AllowUnlock set to true lets Entra be used for unlocking.
        var options = new EntraClientOptions { ClientId = "client", TenantId = Guid.NewGuid(), AllowUnlock = true };
        var identity = new EntraAuthResult { Oid = Guid.NewGuid(), Tid = options.TenantId, ClientId = "client" };
        var ngc = new FakeNgc();
        using var service = account.Unlock(ngc, new FakeEntra(identity), options);
        await service.EnrollEntraUnlockAsync(identity);
        service.Lock(LockReason.Explicit);
        Assert.True(service.CanUnlockWithEntra);
        await service.UnlockWithEntraSilentAsync();
        Assert.Equal(UnlockState.Unlocked, service.State);
        service.Lock(LockReason.Explicit);

        // Same tenant and client id but a different object id, so the enrolled identity does not
        // match and unlock is refused.
        var stranger = new EntraAuthResult { Oid = Guid.NewGuid(), Tid = options.TenantId, ClientId = "client" };
        using var other = new UnlockService(account.Layout, ngc, new FakeEntra(stranger), options);
        await Assert.ThrowsAsync<UnlockException>(() => other.UnlockWithEntraAsync());
        other.DisableEntraUnlock();
        Assert.False(other.CanUnlockWithEntra);
    }

    [Fact]
    public void IdleLockLocksAfterTheTimeoutWithoutActivity()
    {
        var clock = new Clock();
        using var service = account.Unlock();
        using var idle = new IdleLock(service, TimeSpan.FromMinutes(5), new NoSession(), clock);
        // Trace with a 5-minute timeout. Activity at 4 min resets the count, and 4 min later (8
        // total) it is still unlocked. One more minute makes exactly 5 min since activity, which
        // locks it.
        clock.Now += TimeSpan.FromMinutes(4);
        idle.RecordActivity();
        clock.Now += TimeSpan.FromMinutes(4);
        idle.Check();
        Assert.Equal(UnlockState.Unlocked, service.State);
        clock.Now += TimeSpan.FromMinutes(1);
        idle.Check();
        Assert.Equal(UnlockState.Locked, service.State);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so time moves only when the test sets Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class NoSession : IWorkstationSession
    {
        /// <summary>
        /// The accessors drop every handler, so a session lock is never signalled and only the idle
        /// timeout can lock.
        /// </summary>
        public event EventHandler SessionLocked { add { } remove { } }

        public void Dispose()
        {
        }
    }
}
