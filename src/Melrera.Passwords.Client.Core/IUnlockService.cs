using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Client.Store;

namespace Melrera.Passwords.Client.Core;

public interface IUnlockService : IDisposable
{
    UnlockState State { get; }
    Guid UserId { get; }
    /// <summary>
    /// Vault is nullable; check it for null before use.
    /// </summary>
    VaultDb? Vault { get; }
    /// <summary>
    /// Whether the Entra unlock button should be offered for this account at all.
    /// </summary>
    bool IsEntraUnlockVisible { get; }
    /// <summary>
    /// Whether the Windows Hello button should be offered for this account at all.
    /// </summary>
    bool CanUnlockWithHello { get; }
    /// <summary>
    /// Whether this account can be unlocked through Entra.
    /// </summary>
    bool CanUnlockWithEntra { get; }
    /// <summary>
    /// Advisory only — true when the stored Windows Hello unlock wrap should be refreshed.
    /// </summary>
    bool HelloWrapNeedsRefresh { get; }
    /// <summary>
    /// Advisory only, same shape as <see cref="HelloWrapNeedsRefresh"/> — true when the
    /// stored Entra unlock wrap should be refreshed.
    /// </summary>
    bool EntraWrapNeedsRefresh { get; }
    /// <summary>
    /// There is one unlock method per credential: password, Windows Hello, Entra interactive, Entra
    /// silent and recovery key.
    /// </summary>
    Task UnlockWithPasswordAsync(SecureBuffer password, CancellationToken ct = default);
    Task UnlockWithHelloAsync(CancellationToken ct = default);
    Task UnlockWithEntraAsync(CancellationToken ct = default);
    Task UnlockWithEntraSilentAsync(CancellationToken ct = default);
    Task UnlockWithRecoveryAsync(SecureBuffer recoveryKey, CancellationToken ct = default);
    /// <summary>
    /// Enroll a Windows Hello unlock wrap for the currently unlocked account.
    /// </summary>
    Task EnrollHelloUnlockAsync(CancellationToken ct = default);
    /// <summary>
    /// Enroll an Entra unlock wrap for the currently unlocked account, optionally for a given
    /// <paramref name="identity"/> and optionally <paramref name="interactive"/>.
    /// </summary>
    Task EnrollEntraUnlockAsync(EntraAuthResult? identity = null, bool interactive = false, CancellationToken ct = default);
    /// <summary>
    /// Disable Entra unlock for the currently unlocked account.
    /// </summary>
    void DisableEntraUnlock();
    /// <summary>
    /// Disable Windows Hello unlock for the currently unlocked account.
    /// </summary>
    void DisableHelloUnlock();
    /// <summary>
    /// Rotation needs both the password and the recovery key together.
    /// </summary>
    void RotateAus(SecureBuffer password, SecureBuffer recoveryKey);
    /// <summary>
    /// Both methods return the Guid of the vault just created.
    /// </summary>
    Guid CreateTeamVault(string name);
    Guid CreatePersonalVault(string name);
    /// <summary>
    /// Lock takes a reason, yet Logout is its own call even though LockReason has a Logout value.
    /// </summary>
    void Lock(LockReason reason);
    void Logout();
    /// <summary>
    /// Copy of the unlocked account's sync key material, for building a sync client: the identity
    /// and device Ed25519 secret keys that <see cref="SyncClient"/> signs with.
    /// Returns false if not unlocked. Caller owns zeroing the returned buffers.
    /// </summary>
    bool TryCopySyncKeys(out Guid deviceId, out SecureBuffer identitySk, out SecureBuffer deviceSk);

    /// <summary>
    /// Copy of the DEK for one team vault and its epoch. Returns false when no key is
    /// available. Caller owns zeroing the returned buffer.
    /// </summary>
    bool TryCopyTeamDek(Guid vaultId, out SecureBuffer dek, out int epoch);
    /// <summary>
    /// Import and export go through the VaultImportExport obtained here.
    /// </summary>
    VaultImportExport CreateImportExport();
}
