/*
 * Manages the lock state of one user's local password store. It recovers an AUS secret from a
 * master password, a recovery key, or a bundle wrapped by a device key (Hello or Entra), derives
 * WK and the database key from it, and holds the opened VaultDb, WK, AUS and device seed until
 * Lock, Logout, a failed unlock or Dispose wipes them. Each unlock runs BeginUnlock, then the
 * credential-specific opening, then CompleteUnlock; any exception runs FailUnlock, which returns
 * the state to Locked. Enrollment seals the current AUS and device seed for a named device key and
 * writes a sidecar, and RotateAus replaces the AUS, rewrites every dependent file and personal
 * vault key, and restores the earlier files if rekeying the database fails. All session fields are
 * read and swapped under _gate, and methods ending in _NoLock expect the caller to already hold
 * it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Holds the session secrets for one store. Dispose wipes them and disposes the clipboard guard and
/// device-key wrapper, but only when this instance created them itself.
/// </summary>
public sealed class UnlockService : IUnlockService, IDisposable
{
    private readonly UserStoreLayout _layout;
    private readonly EntraClientOptions? _entraOptions;
    private readonly ClipboardGuard _clipboard;
    /// <summary>
    /// True only when the constructor built the clipboard guard, so Dispose leaves a
    /// caller-supplied guard alone.
    /// </summary>
    private readonly bool _ownsClipboard;
    /// <summary>
    /// True when no wrapper was injected. The NgcWrap property then creates a HelloNgc on first
    /// use, and Dispose disposes it.
    /// </summary>
    private readonly bool _ownsNgc;
    /// <summary>
    /// Guards _state and every session field below. It is held only briefly, so slow work such as
    /// Argon2 derivation runs outside it.
    /// </summary>
    private readonly object _gate = new();
    private INgcWrap? _ngcWrap;
    private IEntraAuth? _entraAuth;
    /// <summary>
    /// Moves from Locked or LoggedOut to one of the Unlocking states, then to Unlocked, or back to
    /// Locked when an unlock fails.
    /// </summary>
    private UnlockState _state = UnlockState.Locked;
    /// <summary>
    /// Session secrets are all null while locked, and WipeSession_NoLock disposes them together.
    /// </summary>
    private VaultDb? _vault;
    private SecureBuffer? _aus;
    private SecureBuffer? _wk;
    /// <summary>
    /// Stays null when device.wrap is absent or fails to open. Enrollment, rotation and sync-key
    /// export then refuse or return false.
    /// </summary>
    private SecureBuffer? _deviceSeed;
    /// <summary>
    /// Guid.Empty whenever no session is open.
    /// </summary>
    private Guid _deviceId;
    private bool _disposed;

    public UnlockService(
        UserStoreLayout layout,
        INgcWrap? ngcWrap = null,
        IEntraAuth? entraAuth = null,
        EntraClientOptions? entraOptions = null,
        ClipboardGuard? clipboard = null)
    {
        // Only the layout is required. A null clipboard guard is created and owned here, while a
        // null device wrapper or Entra client is created lazily on first use.
        ArgumentNullException.ThrowIfNull(layout);
        _layout = layout;
        _ngcWrap = ngcWrap;
        _ownsNgc = ngcWrap is null;
        _entraAuth = entraAuth;
        _entraOptions = entraOptions;
        if (clipboard is null)
        {
            _clipboard = new ClipboardGuard(null, null);
            _ownsClipboard = true;
        }
        else
        {
            _clipboard = clipboard;
        }
    }

    public UnlockState State
    {
        get
        {
            // The read is locked so callers see a settled value while another thread moves through
            // an unlock.
            lock (_gate)
            {
                return _state;
            }
        }
    }

    public Guid UserId => _layout.UserId;

    public Guid DeviceId
    {
        get
        {
            lock (_gate)
            {
                // Throws InvalidOperationException while locked instead of returning Guid.Empty.
                RequireUnlocked_NoLock();
                return _deviceId;
            }
        }
    }

    public VaultDb Vault
    {
        get
        {
            lock (_gate)
            {
                // Returns the live session database, which the next Lock, Logout, failed unlock or
                // Dispose disposes.
                RequireUnlocked_NoLock();
                return _vault!;
            }
        }
    }

    public bool IsEntraUnlockVisible
    {
        get
        {
            // Depends only on device-key availability and the configured policy, not on
            // enrollment. With no options configured, it defaults to allowed.
            if (!NgcWrap.IsAvailable)
            {
                return false;
            }

            return _entraOptions?.AllowUnlock ?? true;
        }
    }

    /// <summary>
    /// Needs both an available device-key provider and an existing Hello sidecar on disk.
    /// </summary>
    public bool CanUnlockWithHello =>
        NgcWrap.IsAvailable && new HelloSidecar(_layout).Exists();

    /// <summary>True when the Hello wrap was enrolled with an older protection version.</summary>
    public bool HelloWrapNeedsRefresh => WrapNeedsRefresh(
        () => new HelloSidecar(_layout).Exists(),
        () => new HelloSidecar(_layout).Read().ProtectionVersion);

    /// <summary>True when the Entra wrap was enrolled with an older protection version.</summary>
    public bool EntraWrapNeedsRefresh => WrapNeedsRefresh(
        () => new EntraSidecar(_layout).Exists(),
        () => new EntraSidecar(_layout).Read().ProtectionVersion);

    /// <summary>
    /// Both delegates run inside the try, so a missing or corrupt sidecar reports "no refresh
    /// needed" instead of throwing from a property getter.
    /// </summary>
    private static bool WrapNeedsRefresh(Func<bool> exists, Func<int> version)
    {
        try
        {
            return exists() && HelloNgc.NeedsProtectionUpgrade(version());
        }
        catch
        {
            return false;
        }
    }

    public bool CanUnlockWithEntra
    {
        get
        {
            // Unlike IsEntraUnlockVisible, this also requires an Entra sidecar, so it reports
            // whether Entra unlock can actually be attempted.
            if (!NgcWrap.IsAvailable || !new EntraSidecar(_layout).Exists())
            {
                return false;
            }

            return _entraOptions?.AllowUnlock ?? true;
        }
    }

    /// <summary>
    /// Argon2 turns the password and the stored salt into MK. MK and the salt give the password WK,
    /// which opens the password wrap of the AUS bound to the user id. All work is synchronous, so
    /// an already completed Task is returned.
    /// </summary>
    public Task UnlockWithPasswordAsync(SecureBuffer password, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(password);
        ct.ThrowIfCancellationRequested();
        BeginUnlock(UnlockState.UnlockingPassword);
        try
        {
            // device.json is checked first, so a store belonging to a different user is rejected
            // before the costly Argon2 step.
            var device = ReadDevice();
            var wrap = ReadAusWrap();
            using var mk = Argon2.DeriveMk(password, wrap.Salt);
            using var wkPw = KeyHierarchy.DeriveWkPassword(mk, wrap.Salt);
            SecureBuffer aus;
            try
            {
                aus = KeyHierarchy.OpenAusWrapPassword(wkPw, wrap.AusWrapPw, _layout.UserId);
            }
            catch (CryptographicException ex)
            {
                throw new UnlockException("Invalid master password.", ex);
            }

            // Ownership of aus passes to CompleteUnlock, which disposes it if the unlock does not
            // commit.
            CompleteUnlock(aus, device.DeviceId);
            return Task.CompletedTask;
        }
        catch
        {
            // Any failure wipes partial state and returns to Locked, so another unlock attempt is
            // allowed.
            FailUnlock();
            throw;
        }
    }

    /// <summary>
    /// Mirrors the password path, but the recovery key derives WK directly with the salt. No Argon2
    /// runs, and the recovery wrap in aus.wrap is opened instead.
    /// </summary>
    public Task UnlockWithRecoveryAsync(SecureBuffer recoveryKey, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);
        ct.ThrowIfCancellationRequested();
        BeginUnlock(UnlockState.UnlockingRecovery);
        try
        {
            var device = ReadDevice();
            var wrap = ReadAusWrap();
            using var wkRk = KeyHierarchy.DeriveWkRecovery(recoveryKey, wrap.Salt);
            SecureBuffer aus;
            try
            {
                aus = KeyHierarchy.OpenAusWrapRecovery(wkRk, wrap.AusWrapRk, _layout.UserId);
            }
            catch (CryptographicException ex)
            {
                throw new UnlockException("Invalid recovery key.", ex);
            }

            CompleteUnlock(aus, device.DeviceId);
            return Task.CompletedTask;
        }
        catch
        {
            FailUnlock();
            throw;
        }
    }

    /// <summary>
    /// Unlocks with an AUS already in hand, as the registrar has for the store it just created;
    /// takes ownership of <paramref name="aus"/>.
    /// </summary>
    internal void UnlockWithAus(SecureBuffer aus, Guid deviceId)
    {
        // Reuses UnlockingPassword as the transient state. The device id comes from the caller
        // rather than from device.json.
        BeginUnlock(UnlockState.UnlockingPassword);
        try
        {
            CompleteUnlock(aus, deviceId);
        }
        catch
        {
            FailUnlock();
            throw;
        }
    }

    /// <summary>
    /// The device key decrypts CK, CK opens the bundle, and the bundle yields both the AUS and the
    /// device seed. The AAD binds the user id and the sidecar's device id, so the bundle opens only
    /// with the values it was sealed with.
    /// </summary>
    public Task UnlockWithHelloAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        BeginUnlock(UnlockState.UnlockingHello);
        try
        {
            if (!NgcWrap.IsAvailable)
            {
                throw new UnlockException("Hello unlock is unavailable on this device.");
            }

            var sidecar = new HelloSidecar(_layout);
            if (!sidecar.Exists())
            {
                throw new UnlockException("Hello unlock is not enrolled.");
            }

            var document = sidecar.Read();
            var aad = Aad.Build("hello-bundle", _layout.UserId, 1, document.DeviceId, default);
            try
            {
                OpenConvenienceWrap(document.NgcKeyName, document.WrappedCk, document.Blob, aad, document.DeviceId);
            }
            catch (CryptographicException ex) when (IsMissingDeviceKey(ex))
            {
                try
                {
                    // Removing the sidecar and key makes CanUnlockWithHello false, so the user is
                    // no longer offered a wrap that cannot open.
                    DisableHelloUnlock();
                }
                catch
                {
                    // Best-effort cleanup of stale wrap/key.
                }

                throw new UnlockException(
                    "Windows Hello unlock on this PC is no longer valid. " +
                    "Unlock with your master password, then enroll Hello again in Settings.",
                    ex);
            }

            return Task.CompletedTask;
        }
        catch
        {
            FailUnlock();
            throw;
        }
    }

    /// <summary>
    /// The public Entra entry points differ only in whether an interactive sign-in may follow a
    /// failed silent token request.
    /// </summary>
    public Task UnlockWithEntraAsync(CancellationToken ct = default)
        => UnlockWithEntraAsync(allowInteractive: true, ct);

    public Task UnlockWithEntraSilentAsync(CancellationToken ct = default)
        => UnlockWithEntraAsync(allowInteractive: false, ct);

    /// <summary>
    /// Acquires a token, requires its oid, tid and client id to match the enrolled ones, then opens
    /// the wrap with an AAD bound to that identity. Any failure, including cancellation, runs
    /// FailUnlock.
    /// </summary>
    private async Task UnlockWithEntraAsync(bool allowInteractive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        BeginUnlock(UnlockState.UnlockingEntra);
        try
        {
            if (!NgcWrap.IsAvailable)
            {
                throw new UnlockException("Entra unlock requires a device key.");
            }

            var sidecar = new EntraSidecar(_layout);
            if (!sidecar.Exists())
            {
                throw new UnlockException("Entra unlock is not enrolled.");
            }

            var document = sidecar.Read();
            // Client and tenant come from the sidecar rather than the configured options; only
            // scopes and the parent window are taken from configuration. AllowUnlock is set to
            // true whatever the configured value is.
            var options = new EntraClientOptions
            {
                ClientId = document.ClientId,
                TenantId = document.Tid,
                Scopes = _entraOptions?.Scopes ?? EntraClientOptions.DefaultScopes,
                ParentWindow = _entraOptions?.ParentWindow,
                AllowUnlock = true
            };

            var auth = await AcquireEntraAsync(options, ct, allowInteractive).ConfigureAwait(false);

            // The identity is checked before any decryption, so a different signed-in account
            // fails with UnlockException.
            if (auth.Oid != document.Oid || auth.Tid != document.Tid)
            {
                throw new UnlockException("Entra identity does not match this device wrap.");
            }

            // This compares ordinally and case-sensitively against the client id stored at
            // enrollment.
            if (!string.Equals(auth.ClientId, document.ClientId, StringComparison.Ordinal))
            {
                throw new UnlockException("Entra client does not match this device wrap.");
            }

            // The AAD includes oid and tid, so the bundle opens only for the identity recorded at
            // enrollment.
            var aad = EntraUnlock.BundleAad(_layout.UserId, document.DeviceId, document.Oid, document.Tid);
            try
            {
                OpenConvenienceWrap(document.NgcKeyName, document.WrappedCk, document.Blob, aad, document.DeviceId);
            }
            catch (CryptographicException ex) when (IsMissingDeviceKey(ex))
            {
                try
                {
                    DisableEntraUnlock();
                }
                catch
                {
                    // Best-effort cleanup of stale wrap/key.
                }

                throw new UnlockException(
                    "Microsoft unlock on this PC is no longer valid. " +
                    "Unlock with your master password, then Settings → Enroll Entra unlock.",
                    ex);
            }
        }
        catch
        {
            FailUnlock();
            throw;
        }
    }

    /// <summary>
    /// Requires an unlocked session, because the copy helpers throw otherwise. The AUS and seed are
    /// copied under the lock so sealing runs outside it, and both copies are disposed when the
    /// method returns.
    /// </summary>
    public Task EnrollHelloUnlockAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        using var aus = CopyAus();
        // Throws UnlockException when the session has no device seed, for example when device.wrap
        // did not open during unlock.
        using var deviceSeed = CopyDeviceSeed(out var deviceId);
        if (!NgcWrap.IsAvailable)
        {
            throw new UnlockException("Hello unlock is unavailable on this device.");
        }

        var ngcKeyName = HelloNgc.WrapKeyName(_layout.UserId, deviceId);
        // HelloWrapNeedsRefresh is read before the new sidecar is written. An enrollment with an
        // older protection version therefore gets its key recreated rather than reused.
        EnsureNgcKey(ngcKeyName, HelloWrapNeedsRefresh);

        var aad = Aad.Build("hello-bundle", _layout.UserId, 1, deviceId, default);
        var (wrappedCk, blob) = SealConvenience(ngcKeyName, aus, deviceSeed, aad);
        // Copies the KDF parameters from aus.wrap when that file exists.
        var kdf = TryReadKdf();
        var document = new HelloSidecarDocument
        {
            Ksp = NgcWrap.Ksp,
            NgcKeyName = ngcKeyName,
            WrappedCk = wrappedCk,
            Blob = blob,
            DeviceId = deviceId,
            Kdf = kdf,
            ProtectionVersion = HelloNgc.ProtectionVersion
        };

        // The sidecar is written last, so an error in any earlier step leaves a previous sidecar
        // untouched.
        new HelloSidecar(_layout).Write(document);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Needs ClientId and TenantId in the configured options. A supplied identity is used only when
    /// both its oid and tid are non-empty; otherwise a token is acquired silently, then
    /// interactively if interactive is true.
    /// </summary>
    public async Task EnrollEntraUnlockAsync(EntraAuthResult? identity = null, bool interactive = false, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        using var aus = CopyAus();
        using var deviceSeed = CopyDeviceSeed(out var deviceId);
        if (!NgcWrap.IsAvailable)
        {
            throw new UnlockException("Entra unlock requires a device key.");
        }

        var options = _entraOptions ?? throw new UnlockException("Entra client is not configured.");
        if (string.IsNullOrWhiteSpace(options.ClientId) || options.TenantId == Guid.Empty)
        {
            throw new UnlockException("Entra client is not configured.");
        }

        var auth = identity is not null && identity.Oid != Guid.Empty && identity.Tid != Guid.Empty
            ? identity
            : await AcquireEntraAsync(options, ct, interactive).ConfigureAwait(false);

        // The tenant must equal the configured one. The client id is compared case-insensitively,
        // and an empty client id from the token result is accepted.
        if (auth.Tid != options.TenantId)
        {
            throw new UnlockException("Entra tenant does not match organization policy.");
        }

        if (!string.Equals(auth.ClientId, options.ClientId, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(auth.ClientId))
        {
            throw new UnlockException("Entra client does not match organization policy.");
        }

        // The key name differs from the Hello key name, so both enrollments can coexist and
        // disabling one leaves the other's key alone.
        var ngcKeyName = HelloNgc.EntraKeyName(_layout.UserId, deviceId);
        try
        {
            // A cryptographic failure creating the key becomes UnlockException with guidance about
            // setting a Windows Hello PIN.
            EnsureNgcKey(ngcKeyName, EntraWrapNeedsRefresh);
        }
        catch (CryptographicException ex)
        {
            throw new UnlockException(
                "Could not create a Windows device unlock key. Set a Windows Hello PIN (Settings → Accounts → Sign-in options), then click Enroll Entra unlock again.",
                ex);
        }

        var aad = EntraUnlock.BundleAad(_layout.UserId, deviceId, auth.Oid, auth.Tid);
        var (wrappedCk, blob) = SealConvenience(ngcKeyName, aus, deviceSeed, aad);
        // ClientId is stored from the options rather than the token result. Unlock later rebuilds
        // its options from this value and compares the token's client id against it ordinally.
        var document = new EntraSidecarDocument
        {
            Ksp = NgcWrap.Ksp,
            NgcKeyName = ngcKeyName,
            WrappedCk = wrappedCk,
            Blob = blob,
            DeviceId = deviceId,
            Oid = auth.Oid,
            Tid = auth.Tid,
            ClientId = options.ClientId,
            ProtectionVersion = HelloNgc.ProtectionVersion
        };

        new EntraSidecar(_layout).Write(document);
    }

    private void EnsureNgcKey(string keyName, bool replace)
    {
        // Replacing a key is only done through the concrete HelloNgc. Any other wrapper just has
        // EnsureKey called, even when replace is true.
        if (replace && NgcWrap is HelloNgc hello)
        {
            hello.EnsureKey(keyName, replace: true);
            return;
        }

        NgcWrap.EnsureKey(keyName);
    }

    /// <summary>
    /// Reads the key name before deleting the sidecar. A corrupt sidecar (InvalidDataException) is
    /// still deleted, but its key is left because the name is unknown. Other read exceptions
    /// propagate before the delete. Key-deletion errors are swallowed so the method finishes.
    /// </summary>
    public void DisableHelloUnlock()
    {
        var sidecar = new HelloSidecar(_layout);
        string? ngcKeyName = null;
        if (sidecar.Exists())
        {
            try
            {
                ngcKeyName = sidecar.Read().NgcKeyName;
            }
            catch (InvalidDataException)
            {
                // Missing or corrupt Hello sidecar; password unlock remains.
            }

            sidecar.Delete();
        }

        if (!string.IsNullOrEmpty(ngcKeyName))
        {
            try
            {
                NgcWrap.DeleteKey(ngcKeyName);
            }
            catch (CryptographicException)
            {
                // Best-effort key cleanup.
            }
            catch (UnlockException)
            {
                // Encrypt/decrypt not supported or provider unavailable; key may be stale.
            }
        }
    }

    /// <summary>
    /// Same sequence as DisableHelloUnlock, applied to the Entra sidecar and its separately named
    /// device key.
    /// </summary>
    public void DisableEntraUnlock()
    {
        var sidecar = new EntraSidecar(_layout);
        string? ngcKeyName = null;
        if (sidecar.Exists())
        {
            try
            {
                ngcKeyName = sidecar.Read().NgcKeyName;
            }
            catch (InvalidDataException)
            {
                // Missing or corrupt Entra sidecar; password unlock remains.
            }

            sidecar.Delete();
        }

        if (!string.IsNullOrEmpty(ngcKeyName))
        {
            try
            {
                NgcWrap.DeleteKey(ngcKeyName);
            }
            catch (CryptographicException)
            {
                // Best-effort key cleanup.
            }
            catch (UnlockException)
            {
                // Encrypt/decrypt not supported or provider unavailable; key may be stale.
            }
        }
    }

    public Guid CreateTeamVault(string name)
    {
        // The name is validated and trimmed before the lock is taken, so bad input never touches
        // the session.
        var label = NormalizeVaultName(name, "Enter a name for the team vault.");

        lock (_gate)
        {
            RequireUnlocked_NoLock();
            // Makes a new id and a random DEK, wraps the DEK to the user's own X25519 public key,
            // and stores the row at epoch 1 with the owner role.
            var vaultId = Ids.NewUuidV7();
            using var dek = VaultDek.Generate();
            var wrap = WrapTeamDek(dek, vaultId);
            StoreNewVault(vaultId, "team", label, wrap);
            return vaultId;
        }
    }

    public Guid CreatePersonalVault(string name)
    {
        var label = NormalizeVaultName(name, "Enter a name for the personal vault.");

        lock (_gate)
        {
            RequireUnlocked_NoLock();
            var vaultId = Ids.NewUuidV7();
            using var dek = VaultDek.Generate();
            // Wraps the DEK symmetrically under WK, bound to epoch 1, the vault id and the user
            // id. RotateAus later rewraps exactly these symmetric wraps.
            var wrap = VaultDek.WrapPersonal(dek, _wk!, epoch: 1, vaultId, _layout.UserId);
            StoreNewVault(vaultId, "personal", label, wrap);
            return vaultId;
        }
    }

    /// <summary>
    /// Trims, then truncates to 80 UTF-16 characters; for example, a 100-character name keeps its
    /// first 80. Null, empty or whitespace-only input throws with the given message.
    /// </summary>
    private static string NormalizeVaultName(string name, string emptyMessage)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new UnlockException(emptyMessage);
        }

        var t = name.Trim();
        return t.Length <= 80 ? t : t[..80];
    }

    private byte[] WrapTeamDek(SecureBuffer dek, Guid vaultId)
    {
        // aus.wrap is re-read from disk for each call. The keybag opens under WK, and of its two
        // identity secrets only X25519 is used, to compute the public key. The Ed25519 secret is
        // disposed unused.
        var wrapDocument = new AusWrapSidecar(_layout).Read();
        using var keybag = KeyHierarchy.OpenKeybag(
            _wk!,
            wrapDocument.Keybag,
            _layout.UserId,
            plaintextLength: KeybagCodec.BodyLength);
        KeybagCodec.Decode(keybag.ReadOnlySpan, out var ed25519, out var x25519);
        using var _ = ed25519;
        using (x25519)
        {
            var memberPublic = IdentityKeys.X25519PublicFromSecret(x25519.ReadOnlySpan);
            return VaultDek.WrapForMember(dek, memberPublic, epoch: 1, vaultId, _layout.UserId);
        }
    }

    private void StoreNewVault(Guid vaultId, string kind, string label, byte[] wrap)
    {
        // The vault name is sealed under WK with a "name" AAD bound to the vault id. The plaintext
        // bytes are zeroed in finally, even when sealing throws.
        var nameBytes = Encoding.UTF8.GetBytes(label);
        byte[] nameEnc;
        try
        {
            nameEnc = CipherEnvelope.Seal(_wk!, nameBytes,
                Aad.Build("name", vaultId, 1, vaultId));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nameBytes);
        }

        // New rows start at revision 0 and epoch 1, with UpdatedAt set to the current UTC time.
        _vault!.UpsertVault(new VaultRow
        {
            VaultId = vaultId,
            Kind = kind,
            NameEnc = nameEnc,
            Epoch = 1,
            DekWrap = wrap,
            Revision = 0,
            Role = "owner",
            UpdatedAt = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Both the password and the recovery key are needed because the new AUS is resealed under both
    /// existing WKs. The salt and KDF are reused, so neither credential changes for the user.
    /// </summary>
    public void RotateAus(SecureBuffer password, SecureBuffer recoveryKey)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(recoveryKey);

        VaultDb vault;
        Guid deviceId;
        SecureBuffer oldWk;
        SecureBuffer deviceSeed;
        lock (_gate)
        {
            RequireUnlocked_NoLock();
            vault = _vault!;
            deviceId = _deviceId;
            // The WK and seed are copied under the lock so rotation can use them outside it, even
            // if a concurrent Lock disposes the session originals.
            oldWk = SecureBuffer.CopyFrom(_wk!.ReadOnlySpan);
            try
            {
                if (_deviceSeed is null)
                {
                    throw new UnlockException("Device key is required. Unlock with password after writing device.wrap.");
                }

                deviceSeed = SecureBuffer.CopyFrom(_deviceSeed.ReadOnlySpan);
            }
            catch
            {
                // The finally below has not been entered yet, so the WK copy must be disposed here
                // before rethrowing.
                oldWk.Dispose();
                throw;
            }
        }

        try
        {
            var previous = ReadAusWrap();
            using var mk = Argon2.DeriveMk(password, previous.Salt);
            using var oldWkPw = KeyHierarchy.DeriveWkPassword(mk, previous.Salt);
            using var oldWkRk = KeyHierarchy.DeriveWkRecovery(recoveryKey, previous.Salt);

            try
            {
                // Both wraps are opened only to prove that both credentials match; the opened
                // values are disposed immediately.
                using var ausPw = KeyHierarchy.OpenAusWrapPassword(oldWkPw, previous.AusWrapPw, _layout.UserId);
                using var ausRk = KeyHierarchy.OpenAusWrapRecovery(oldWkRk, previous.AusWrapRk, _layout.UserId);
            }
            catch (CryptographicException ex)
            {
                throw new UnlockException("Password or recovery key does not match the current wrap.", ex);
            }

            // The keybag is opened under the old WK and resealed under the new WK, so the identity
            // keys survive rotation unchanged.
            using var oldKeybag = KeyHierarchy.OpenKeybag(oldWk, previous.Keybag, _layout.UserId, plaintextLength: KeyHierarchy.KeybagPlaintextLength);

            using var newAus = KeyHierarchy.CreateAus();
            using var newWk = KeyHierarchy.DeriveWk(newAus, _layout.UserId);
            // The new database key comes from the new AUS and this device's id. It is used only by
            // Rekey, after all files are written.
            using var newSkSql = KeyHierarchy.DeriveSkSql(newAus, deviceId);
            var document = new AusWrapDocument
            {
                Kdf = previous.Kdf,
                Salt = previous.Salt,
                AusWrapPw = KeyHierarchy.SealAusWrapPassword(newAus, oldWkPw, _layout.UserId),
                AusWrapRk = KeyHierarchy.SealAusWrapRecovery(newAus, oldWkRk, _layout.UserId),
                Keybag = KeyHierarchy.SealKeybag(oldKeybag.ReadOnlySpan, newWk, _layout.UserId)
            };
            // The seed is truncated to DeviceSeedLength and sealed under the new WK with the same
            // AAD as PersistDeviceWrap, so TryOpenDeviceSeed can open it at the next unlock.
            var newDeviceWrap = CipherEnvelope.Seal(
                newWk,
                deviceSeed.ReadOnlySpan[..UnlockBundle.DeviceSeedLength],
                DeviceSkAad(deviceId));

            var helloSidecar = new HelloSidecar(_layout);
            HelloSidecarDocument? helloDocument = null;
            // A backup is taken even when the file is absent. A null backup makes RestoreFile
            // delete any file written later.
            var helloBackup = BackupFile(helloSidecar.Path);
            if (helloSidecar.Exists())
            {
                var current = helloSidecar.Read();
                var helloAad = Aad.Build("hello-bundle", _layout.UserId, 1, current.DeviceId);
                // Ensures the enrolled key exists before encrypting a fresh CK. All other Hello
                // sidecar fields, including the protection version, are carried over.
                NgcWrap.EnsureKey(current.NgcKeyName);
                var (wrappedCk, blob) = SealConvenience(current.NgcKeyName, newAus, deviceSeed, helloAad);
                helloDocument = new HelloSidecarDocument
                {
                    Ksp = current.Ksp,
                    NgcKeyName = current.NgcKeyName,
                    CanaryPkHash = current.CanaryPkHash,
                    WrappedCk = wrappedCk,
                    Blob = blob,
                    DeviceId = current.DeviceId,
                    Kdf = current.Kdf,
                    ProtectionVersion = current.ProtectionVersion
                };
            }

            var entraSidecar = new EntraSidecar(_layout);
            EntraSidecarDocument? entraDocument = null;
            var entraBackup = BackupFile(entraSidecar.Path);
            if (entraSidecar.Exists())
            {
                var current = entraSidecar.Read();
                var entraAad = EntraUnlock.BundleAad(_layout.UserId, current.DeviceId, current.Oid, current.Tid);
                // Same resealing for Entra: the identity fields and key name are kept, and only
                // WrappedCk and Blob change.
                NgcWrap.EnsureKey(current.NgcKeyName);
                var (wrappedCk, blob) = SealConvenience(current.NgcKeyName, newAus, deviceSeed, entraAad);
                entraDocument = new EntraSidecarDocument
                {
                    Ksp = current.Ksp,
                    NgcKeyName = current.NgcKeyName,
                    WrappedCk = wrappedCk,
                    Blob = blob,
                    DeviceId = current.DeviceId,
                    Oid = current.Oid,
                    Tid = current.Tid,
                    ClientId = current.ClientId,
                    ProtectionVersion = current.ProtectionVersion
                };
            }

            // Personal DEKs are upserted into the vault before the sidecars are written. If Rekey
            // fails below, these rows are wrapped back under the old WK.
            RewrapPersonalDeks(vault, oldWk, newWk);

            // No file is written until every new document has been built, so a failure while
            // building them leaves the files on disk unchanged.
            var sidecar = new AusWrapSidecar(_layout);
            var deviceSidecar = new DeviceSidecar(_layout);
            var auswrapBackup = BackupFile(sidecar.Path);
            var previousDeviceWrap = BackupFile(deviceSidecar.WrapPath);
            sidecar.Write(document);
            deviceSidecar.WriteWrap(newDeviceWrap);
            if (helloDocument is not null)
            {
                helloSidecar.Write(helloDocument);
            }

            if (entraDocument is not null)
            {
                entraSidecar.Write(entraDocument);
            }

            try
            {
                // Rekey runs last. If it fails, all four files are restored from their backups and
                // the personal DEKs are wrapped back under the old WK, so the old AUS still opens
                // everything.
                vault.Rekey(newSkSql);
            }
            catch
            {
                RestoreFile(sidecar.Path, auswrapBackup);
                RestoreFile(deviceSidecar.WrapPath, previousDeviceWrap);
                RestoreFile(helloSidecar.Path, helloBackup);
                RestoreFile(entraSidecar.Path, entraBackup);
                RewrapPersonalDeks(vault, newWk, oldWk);
                throw;
            }

            // The session adopts copies of the new AUS and WK. The vault object and the device
            // seed stay as they are, because the database was rekeyed in place.
            lock (_gate)
            {
                RequireUnlocked_NoLock();
                _aus?.Dispose();
                _wk?.Dispose();
                _aus = SecureBuffer.CopyFrom(newAus.ReadOnlySpan);
                _wk = SecureBuffer.CopyFrom(newWk.ReadOnlySpan);
            }
        }
        finally
        {
            // The copies are disposed whether rotation succeeds or fails.
            oldWk.Dispose();
            deviceSeed.Dispose();
        }
    }

    /// <summary>
    /// Does nothing after Dispose. LockReason.Logout records LoggedOut and any other reason records
    /// Locked. Unlike Logout, it does not remove the stored refresh token.
    /// </summary>
    public void Lock(LockReason reason)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            WipeSession_NoLock();
            _state = reason == LockReason.Logout ? UnlockState.LoggedOut : UnlockState.Locked;
        }
    }

    /// <summary>
    /// Returns null instead of throwing when locked. If the identity X25519 secret cannot be read,
    /// export goes on without it; the secret is disposed after the constructor returns.
    /// </summary>
    public VaultImportExport? CreateImportExport()
    {
        lock (_gate)
        {
            if (_disposed || _state != UnlockState.Unlocked || _vault is null || _wk is null)
            {
                return null;
            }

            SecureBuffer? identityX25519 = null;
            try
            {
                // Any failure reading or decoding the keybag is swallowed, and identityX25519
                // stays null.
                var wrapDocument = new AusWrapSidecar(_layout).Read();
                using var keybag = KeyHierarchy.OpenKeybag(_wk, wrapDocument.Keybag, _layout.UserId, plaintextLength: KeybagCodec.BodyLength);
                KeybagCodec.Decode(keybag.ReadOnlySpan, out var ed25519, out var x25519);
                ed25519.Dispose();
                identityX25519 = x25519;
            }
            catch
            {
                // Export proceeds without the identity X25519 secret.
            }

            try
            {
                return new VaultImportExport(_vault, _wk, _layout.UserId, identityX25519);
            }
            finally
            {
                identityX25519?.Dispose();
            }
        }
    }

    public void Logout()
    {
        lock (_gate)
        {
            // The refresh_token meta row is removed only while unlocked, since the database is
            // open only then. The state still ends as LoggedOut when already locked.
            if (_state == UnlockState.Unlocked && _vault is not null)
            {
                try
                {
                    _vault.DeleteMeta("refresh_token");
                }
                catch
                {
                    // Local token removal is best-effort.
                }
            }

            WipeSession_NoLock();
            _state = UnlockState.LoggedOut;
        }
    }

    public void Dispose()
    {
        // Wiping happens once, under the lock. A second call returns early, and owned helpers are
        // disposed outside the lock.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            WipeSession_NoLock();
            _state = UnlockState.Locked;
            _disposed = true;
        }

        if (_ownsNgc)
        {
            _ngcWrap?.Dispose();
        }

        if (_ownsClipboard)
        {
            _clipboard.Dispose();
        }
    }

    /// <summary>
    /// Created on first use when no wrapper was injected.
    /// </summary>
    private INgcWrap NgcWrap => _ngcWrap ?? (_ngcWrap = new HelloNgc());

    private IEntraAuth EntraAuth => _entraAuth ?? (_entraAuth = new EntraUnlock());

    /// <summary>
    /// Unlocking is allowed only from Locked or LoggedOut. A concurrent attempt sees an Unlocking
    /// state and gets InvalidOperationException, and an Unlocked session must be locked first.
    /// </summary>
    private void BeginUnlock(UnlockState unlocking)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_state is not (UnlockState.Locked or UnlockState.LoggedOut))
            {
                throw new InvalidOperationException($"Cannot unlock from state {_state}.");
            }

            _state = unlocking;
        }
    }

    /// <summary>
    /// Derives the database key from the AUS and device id, and WK from the AUS and user id. It
    /// opens the vault, tries to read the device seed from device.wrap, rewrites device.wrap, then
    /// commits everything under the lock. It owns aus: if a step fails before commit, everything
    /// including aus is disposed.
    /// </summary>
    private void CompleteUnlock(SecureBuffer aus, Guid deviceId)
    {
        SecureBuffer? wk = null;
        VaultDb? vault = null;
        SecureBuffer? deviceSeed = null;
        var committed = false;
        try
        {
            using var skSql = KeyHierarchy.DeriveSkSql(aus, deviceId);
            wk = KeyHierarchy.DeriveWk(aus, _layout.UserId);
            vault = VaultDb.Open(_layout, skSql);
            deviceSeed = TryOpenDeviceSeed(wk, deviceId);
            // device.wrap is resealed under the current WK only when a seed was recovered; with a
            // null seed nothing is written.
            PersistDeviceWrap(wk, deviceSeed, deviceId);

            lock (_gate)
            {
                // Any session that is still present is wiped before the new one is installed.
                WipeSession_NoLock();
                _aus = aus;
                _wk = wk;
                _vault = vault;
                _deviceSeed = deviceSeed;
                _deviceId = deviceId;
                _state = UnlockState.Unlocked;
                committed = true;
            }
        }
        catch
        {
            if (!committed)
            {
                vault?.Dispose();
                wk?.Dispose();
                deviceSeed?.Dispose();
                aus.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// The missing-key case is recognised by case-insensitive message text: "was not found" or
    /// "device unlock key is missing".
    /// </summary>
    private static bool IsMissingDeviceKey(Exception ex) =>
        ex.Message.Contains("was not found", StringComparison.OrdinalIgnoreCase) ||
        ex.Message.Contains("device unlock key is missing", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The bundle's seed replaces any seed CompleteUnlock read from device.wrap, and device.wrap is
    /// resealed with it. A missing or unreadable device.wrap is therefore rebuilt from the Hello or
    /// Entra bundle.
    /// </summary>
    private void OpenConvenienceWrap(
        string keyName,
        byte[] wrappedCk,
        byte[] blob,
        ReadOnlySpan<byte> aad,
        Guid deviceId)
    {
        using var ck = NgcWrap.Decrypt(keyName, wrappedCk);
        using var plain = CipherEnvelope.Open(ck, blob, aad);
        UnlockBundle.Unpack(plain, out var aus, out var deviceSeed);
        try
        {
            CompleteUnlock(aus, deviceId);
        }
        catch
        {
            // CompleteUnlock has already disposed the AUS on failure, so only the unpacked seed is
            // left to dispose here.
            deviceSeed.Dispose();
            throw;
        }

        lock (_gate)
        {
            _deviceSeed?.Dispose();
            _deviceSeed = deviceSeed;
            if (_wk is not null)
            {
                // If this write throws after the commit, the caller's FailUnlock still wipes the
                // just-committed session.
                PersistDeviceWrap(_wk, deviceSeed, deviceId);
            }
        }
    }

    /// <summary>
    /// Each seal uses a fresh random 32-byte CK. The bundle is sealed under CK with the AAD, and CK
    /// is encrypted by the named device key; both outputs go into the sidecar.
    /// </summary>
    private (byte[] WrappedCk, byte[] Blob) SealConvenience(
        string keyName,
        SecureBuffer aus,
        SecureBuffer deviceSeed,
        ReadOnlySpan<byte> aad)
    {
        using var plain = UnlockBundle.Pack(aus, deviceSeed);
        using var ck = SecureBuffer.Random(32);
        var blob = CipherEnvelope.Seal(ck, plain.ReadOnlySpan, aad);
        var wrappedCk = NgcWrap.Encrypt(keyName, ck.ReadOnlySpan);
        return (wrappedCk, blob);
    }

    /// <summary>
    /// Tries silent acquisition first, and cancellation is always rethrown unwrapped. When
    /// interactive sign-in is not allowed, a silent failure becomes UnlockException. Otherwise
    /// sign-in runs interactively, and if that also fails, both errors are wrapped in one
    /// AggregateException.
    /// </summary>
    private async Task<EntraAuthResult> AcquireEntraAsync(
        EntraClientOptions options,
        CancellationToken ct,
        bool allowInteractive)
    {
        try
        {
            return await EntraAuth.AcquireTokenSilentAsync(options, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception silentEx) when (!allowInteractive)
        {
            throw new UnlockException(
                "Microsoft sign-in is not available silently. Use Sign in with Microsoft, or unlock with your master password.",
                silentEx);
        }
        catch (Exception silentEx)
        {
            try
            {
                return await EntraAuth.AcquireTokenInteractiveAsync(options, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UnlockException(
                    "Entra unavailable offline — use master password or Hello.",
                    new AggregateException(silentEx, ex));
            }
        }
    }

    /// <summary>
    /// Wipes any partial or already committed session. The state becomes Locked unless a concurrent
    /// Logout has already set LoggedOut.
    /// </summary>
    private void FailUnlock()
    {
        lock (_gate)
        {
            WipeSession_NoLock();
            if (_state != UnlockState.LoggedOut)
            {
                _state = UnlockState.Locked;
            }
        }
    }

    /// <summary>
    /// Disposes and nulls each secret and the vault, resets the device id, and clears the
    /// clipboard. The caller must hold _gate.
    /// </summary>
    private void WipeSession_NoLock()
    {
        _vault?.Dispose();
        _vault = null;
        _aus?.Dispose();
        _aus = null;
        _wk?.Dispose();
        _wk = null;
        _deviceSeed?.Dispose();
        _deviceSeed = null;
        _deviceId = Guid.Empty;
        _clipboard.Clear();
    }

    private void RequireUnlocked_NoLock()
    {
        // A null vault counts as locked even when the state says Unlocked.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_state != UnlockState.Unlocked || _vault is null)
        {
            throw new InvalidOperationException("Vault is locked.");
        }
    }

    /// <summary>
    /// Identity and device Ed25519 secret keys (64 bytes, expanded from the keybag seed and the
    /// device seed) for sync signing (unlocked only).
    /// </summary>
    public bool TryCopySyncKeys(out Guid deviceId, out SecureBuffer? identitySk, out SecureBuffer? deviceSk)
    {
        // The out values are reset first, so a false return always leaves them null and
        // Guid.Empty.
        identitySk = null;
        deviceSk = null;
        deviceId = Guid.Empty;
        lock (_gate)
        {
            if (_state != UnlockState.Unlocked || _wk is null || _deviceSeed is null)
            {
                return false;
            }

            try
            {
                var wrapDocument = new AusWrapSidecar(_layout).Read();
                using var keybag = KeyHierarchy.OpenKeybag(_wk, wrapDocument.Keybag, _layout.UserId, plaintextLength: KeybagCodec.BodyLength);
                // The X25519 secret is disposed at once. The Ed25519 seeds are expanded into full
                // secret keys, copies are returned to the caller, and the expanded originals are
                // disposed by the using blocks.
                KeybagCodec.Decode(keybag.ReadOnlySpan, out var ed25519, out var x25519);
                x25519.Dispose();
                using (ed25519)
                using (var identity = IdentityKeys.FromEd25519Seed(ed25519))
                using (var device = IdentityKeys.FromEd25519Seed(_deviceSeed))
                {
                    identitySk = SecureBuffer.CopyFrom(identity.SecretKey.ReadOnlySpan);
                    deviceSk = SecureBuffer.CopyFrom(device.SecretKey.ReadOnlySpan);
                }

                deviceId = _deviceId;
                return true;
            }
            catch
            {
                identitySk?.Dispose();
                identitySk = null;
                return false;
            }
        }
    }

    /// <summary>Unwrap a team vault DEK after unlock (caller must dispose it).</summary>
    public bool TryCopyTeamDek(Guid vaultId, out SecureBuffer? dek, out int epoch)
    {
        dek = null;
        epoch = 0;
        lock (_gate)
        {
            if (_state != UnlockState.Unlocked || _wk is null || _vault is null)
            {
                return false;
            }

            var row = _vault.GetVault(vaultId);
            // Rejects a missing row, an empty wrap, or a kind other than "team", comparing the
            // kind case-insensitively.
            if (row is null || row.DekWrap.Length == 0 || !string.Equals(row.Kind, "team", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            SecureBuffer? identityEd = null;
            SecureBuffer? identityX = null;
            try
            {
                var wrapDocument = new AusWrapSidecar(_layout).Read();
                using var keybag = KeyHierarchy.OpenKeybag(_wk, wrapDocument.Keybag, _layout.UserId, plaintextLength: KeybagCodec.BodyLength);
                KeybagCodec.Decode(keybag.ReadOnlySpan, out identityEd, out identityX);
                var memberPublic = IdentityKeys.X25519PublicFromSecret(identityX.ReadOnlySpan);
                // An epoch of zero or below is treated as 1. For example, a stored 0 unwraps with
                // epoch 1 and returns 1 in epoch.
                epoch = row.Epoch <= 0 ? 1 : row.Epoch;
                dek = VaultDek.UnwrapForMember(row.DekWrap, memberPublic, identityX, (uint)epoch, vaultId);
                return true;
            }
            catch
            {
                dek?.Dispose();
                dek = null;
                epoch = 0;
                return false;
            }
            finally
            {
                identityEd?.Dispose();
                identityX?.Dispose();
            }
        }
    }

    private SecureBuffer CopyAus()
    {
        lock (_gate)
        {
            RequireUnlocked_NoLock();
            // The copy is taken under the lock so the caller can use it after a concurrent Lock
            // disposes the original. The caller disposes the copy.
            return SecureBuffer.CopyFrom(_aus!.ReadOnlySpan);
        }
    }

    private SecureBuffer CopyDeviceSeed(out Guid deviceId)
    {
        lock (_gate)
        {
            RequireUnlocked_NoLock();
            // deviceId is assigned before the seed check, so it is already set when the throw
            // happens.
            deviceId = _deviceId;
            if (_deviceSeed is null)
            {
                throw new UnlockException("Device key is required. Unlock with password after writing device.wrap.");
            }

            return SecureBuffer.CopyFrom(_deviceSeed.ReadOnlySpan);
        }
    }

    private DeviceDocument ReadDevice()
    {
        var sidecar = new DeviceSidecar(_layout);
        // device.json must exist and name the same user as the store layout.
        if (!sidecar.JsonExists())
        {
            throw new UnlockException("device.json is missing.");
        }

        var document = sidecar.ReadJson();
        if (document.UserId != _layout.UserId)
        {
            throw new UnlockException("device.json user id does not match this store.");
        }

        return document;
    }

    private AusWrapDocument ReadAusWrap()
    {
        var sidecar = new AusWrapSidecar(_layout);
        // Both password and recovery unlock, and rotation, need aus.wrap; without it they stop
        // with UnlockException.
        if (!sidecar.Exists())
        {
            throw new UnlockException("aus.wrap is missing. Offline unlock is impossible.");
        }

        return sidecar.Read();
    }

    private StoreKdfParams TryReadKdf()
    {
        var sidecar = new AusWrapSidecar(_layout);
        // Returns null through the null-forgiving operator when aus.wrap is absent, and the Hello
        // sidecar then records that null KDF.
        return sidecar.Exists() ? sidecar.Read().Kdf : null!;
    }

    private SecureBuffer? TryOpenDeviceSeed(SecureBuffer wk, Guid deviceId)
    {
        var sidecar = new DeviceSidecar(_layout);
        // Returns null when device.wrap is absent or fails to open under this WK and device id, so
        // the unlock itself still succeeds. Exceptions other than CryptographicException
        // propagate.
        if (!sidecar.WrapExists())
        {
            return null;
        }

        try
        {
            using var seed = CipherEnvelope.Open(wk, sidecar.ReadWrap(), DeviceSkAad(deviceId));
            return UnlockBundle.SeedFromDeviceWrap(seed);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private void PersistDeviceWrap(SecureBuffer wk, SecureBuffer? deviceSeed, Guid deviceId)
    {
        // Does nothing without a seed. Otherwise only the first DeviceSeedLength bytes are sealed
        // under WK, overwriting device.wrap.
        if (deviceSeed is null)
        {
            return;
        }

        var sidecar = new DeviceSidecar(_layout);
        sidecar.WriteWrap(CipherEnvelope.Seal(wk, deviceSeed.ReadOnlySpan[..UnlockBundle.DeviceSeedLength], DeviceSkAad(deviceId)));
    }

    /// <summary>
    /// Only symmetric (personal, under WK) wraps are rewrapped; epoch, vault id and user id are carried
    /// unchanged so the new wrap binds the same values.
    /// </summary>
    private void RewrapPersonalDeks(VaultDb vault, SecureBuffer oldWk, SecureBuffer newWk)
    {
        foreach (var row in vault.ListVaults())
        {
            try
            {
                // Wraps whose header kind is not Symmetric are skipped. A row that throws
                // CryptographicException while parsing or unwrapping is left as it was, and each
                // rewrapped row is upserted on its own.
                var header = SealedWrap.Parse(row.DekWrap, out _);
                if (header.Kind != SealedWrapKind.Symmetric)
                {
                    continue;
                }

                using var dek = VaultDek.UnwrapPersonal(
                    row.DekWrap, oldWk, (uint)row.Epoch, row.VaultId, _layout.UserId);
                row.DekWrap = VaultDek.WrapPersonal(
                    dek, newWk, (uint)row.Epoch, row.VaultId, _layout.UserId);
                vault.UpsertVault(row);
            }
            catch (CryptographicException)
            {
                // Shared vaults wrapped to X25519; skip on password change.
            }
        }
    }

    /// <summary>
    /// Sealing and opening must build the identical AAD: "device-sk", the device id, version 1 and
    /// Guid.Empty.
    /// </summary>
    internal static byte[] DeviceSkAad(Guid deviceId) =>
        Aad.Build("device-sk", deviceId, 1, Guid.Empty);

    /// <summary>
    /// null means the file did not exist when the backup was taken.
    /// </summary>
    private static byte[]? BackupFile(string path) =>
        File.Exists(path) ? File.ReadAllBytes(path) : null;

    /// <summary>
    /// null contents delete any file created since the backup; otherwise the saved bytes overwrite
    /// the file.
    /// </summary>
    private static void RestoreFile(string path, byte[]? contents)
    {
        if (contents is null)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return;
        }

        File.WriteAllBytes(path, contents);
    }
}
