namespace Melrera.Passwords.Protocol;

/// <summary>
/// Error codes carried in ERROR msgs and in AuthFail / MFA_WEBAUTHN_FAIL. The
/// first group is the authentication set; the rest are the live-sync set. The
/// string values must match the server's wire strings exactly.
/// </summary>
public static class ErrorCodes
{
    // --- Authentication ---
    public const string DeviceRevoked = "DEVICE_REVOKED";
    /// <summary>Unknown account and bad password are deliberately identical.</summary>
    public const string BadToken = "BAD_TOKEN";
    /// <summary>
    /// Signature check failed during authentication.
    /// </summary>
    public const string BadSig = "BAD_SIG";
    /// <summary>Transient: re-run MFA with a fresh proof.</summary>
    public const string MfaFailed = "MFA_FAILED";
    /// <summary>
    /// The account is locked; retrying on the same account does not clear it.
    /// </summary>
    public const string Locked = "LOCKED";
    public const string Proto = "PROTO";
    /// <summary>Terminal: account deleted or device revoked.</summary>
    public const string Disabled = "DISABLED";
    /// <summary>
    /// Fresh-online gate: terminal, like DISABLED -- start a new connection.
    /// </summary>
    public const string MfaRequired = "MFA_REQUIRED";

    // --- Live sync ---
    /// <summary>Revision mismatch; body carries current_revision.</summary>
    public const string Conflict = "CONFLICT";
    /// <summary>Writes to a readonly vault: switch to local-only.</summary>
    public const string VaultReadonly = "VAULT_READONLY";
    /// <summary>
    /// The caller lacks the role needed for this vault operation.
    /// </summary>
    public const string Forbidden = "FORBIDDEN";
    /// <summary>
    /// Op sealed under an epoch other than the vault's current one; refetch the key before
    /// retrying.
    /// </summary>
    public const string BadEpoch = "BAD_EPOCH";
    /// <summary>Disconnect; reconnect with a cold sync_pull.</summary>
    public const string SlowConsumer = "SLOW_CONSUMER";
    public const string TooLarge = "TOO_LARGE";
    public const string NotFound = "NOT_FOUND";
    /// <summary>
    /// A vault write or a new rotation was refused because a rotation is still open.
    /// </summary>
    public const string RotationInProgress = "ROTATION_IN_PROGRESS";
    public const string StagedHashMismatch = "STAGED_HASH_MISMATCH";
    /// <summary>sync_pull predates the server's revision retention window.</summary>
    public const string FullResync = "FULL_RESYNC";
}
