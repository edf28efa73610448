/*
 * Builds the error payloads sent back to clients. Each static factory returns a new ErrorMessage
 * that pairs a fixed snake_case Code with readable Message text. Most factories use fixed text. A
 * few place an argument in the text, such as an op id and revision, a message type, a feature
 * name, an operation, a path, a schema number or a packed client version. Because every call
 * creates a new instance, changing one returned object never affects another.
 */
namespace Melrera.Passwords.Protocol.Messages;

public sealed class ErrorMessage
{
    /// <summary>
    /// An object built without setting Code holds an empty string rather than null, and Message
    /// below does the same.
    /// </summary>
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";

    public static ErrorMessage Unauthorized() => new() { Code = "unauthorized", Message = "Not allowed." };

    /// <summary>
    /// The 1 MiB figure exists only in the text. This class checks no size; it only reports a limit
    /// that was enforced elsewhere.
    /// </summary>
    public static ErrorMessage PayloadTooLarge() => new()
    {
        Code = "payload_too_large",
        Message = "Sync batch exceeds the 1 MiB gross write cap. Split mutations or reduce item sizes."
    };

    /// <summary>
    /// The op id and the server's vault revision are formatted into the text, while Code stays
    /// "conflict". For example, revision 42 ends the message with "conflicts with server vault
    /// revision 42."
    /// </summary>
    public static ErrorMessage Conflict(Guid clientOpId, long serverVaultRev) => new()
    {
        Code = "conflict",
        Message = $"Item {clientOpId} conflicts with server vault revision {serverVaultRev}."
    };

    public static ErrorMessage VaultNotFound() => new() { Code = "vault_not_found", Message = "Vault not found." };
    public static ErrorMessage MembershipMutated() => new() { Code = "membership_mutated", Message = "Vault membership changed; reconnect." };
    public static ErrorMessage EnrollmentTokenInvalid() => new() { Code = "enrollment_token_invalid", Message = "Use login (backup codes disabled)." };
    public static ErrorMessage ServerMfaMisconfigured() => new() { Code = "server_mfa_misconfigured", Message = "MFA master is not configured on the server." };
    public static ErrorMessage AlreadyHasTotp() => new() { Code = "already_has_totp", Message = "Authenticator is already bound." };
    public static ErrorMessage WrongTotp() => new() { Code = "wrong_totp", Message = "That code did not match." };

    /// <summary>
    /// Both the required minimum and the received value are packed uint versions.
    /// ProtocolCompatibility.Uint32ToVersion turns each one back into a display string before
    /// formatting, so the text shows versions rather than raw integers.
    /// </summary>
    public static ErrorMessage UnsupportedVersion(uint version) => new()
    {
        Code = "unsupported_version",
        Message = $"AUTH/2026-05 requires client_version >= {Shared.ProtocolCompatibility.Uint32ToVersion(Shared.ProtocolCompatibility.MinClientVersion)}. Got {Shared.ProtocolCompatibility.Uint32ToVersion(version)}."
    };

    public static ErrorMessage NotFirstAuthMessage() => new() { Code = "not_first_auth_message", Message = "First message must be auth_hello." };
    public static ErrorMessage AlreadyAuthenticated() => new() { Code = "already_authenticated", Message = "Already authenticated on this channel." };
    /// <summary>
    /// The received type string is placed in the message unchanged, so whatever the peer sent is
    /// echoed back to it.
    /// </summary>
    public static ErrorMessage UnknownMessageType(string type) => new() { Code = "unknown_message_type", Message = $"Unknown message type: {type}." };
    public static ErrorMessage NotImplemented(string feature) => new() { Code = "not_implemented", Message = $"{feature} is not implemented on this build." };
    public static ErrorMessage NotAuthenticated() => new() { Code = "not_authenticated", Message = "Channel is not authenticated." };
    public static ErrorMessage UnregisteredDevice() => new() { Code = "unregistered_device", Message = "Register is required before authentication." };
    public static ErrorMessage DeviceRevoked() => new() { Code = "device_revoked", Message = "Device revoked." };
    public static ErrorMessage DeviceNotFound() => new() { Code = "device_not_found", Message = "Device not found." };
    public static ErrorMessage CannotRevokeCurrentDevice() => new() { Code = "cannot_revoke_current_device", Message = "Cannot revoke the active governing device." };
    /// <summary>
    /// The caller's detail becomes the whole Message with nothing added, so that text reaches the
    /// client exactly as passed. VaultCreateRejected below works the same way.
    /// </summary>
    public static ErrorMessage PolicyInvalid(string detail) => new() { Code = "policy_invalid", Message = detail };
    public static ErrorMessage PolicyStale() => new() { Code = "policy_stale", Message = "Policy expectation is stale; fetch current policy and republish." };
    public static ErrorMessage RotationInProgress() => new() { Code = "rotation_in_progress", Message = "Vault rotation already in progress." };
    public static ErrorMessage RotationStageMismatch() => new() { Code = "rotation_stage_mismatch", Message = "RotateStage must match an open RotateBegin." };
    public static ErrorMessage RotationNotStaged() => new() { Code = "rotation_not_staged", Message = "Stage missing member wrap rows before commit." };
    public static ErrorMessage FipsPolicyViolation(string path) => new() { Code = "fips_policy_violation", Message = $"State path allowed under FIPS AEAD: {path}." };
    public static ErrorMessage DevicePolicyViolation(string op) => new() { Code = "device_policy_violation", Message = $"Device policy denies {op}." };
    public static ErrorMessage ExportPolicyViolation(string op) => new() { Code = "export_policy_violation", Message = $"Export policy denies {op}." };
    public static ErrorMessage DataPlaneMisrouted() => new() { Code = "data_plane_misrouted", Message = "Messages belong on the device-authenticated data plane." };
    public static ErrorMessage ControlPlaneMisrouted() => new() { Code = "control_plane_misrouted", Message = "Messages belong on the non-device control plane." };
    public static ErrorMessage VaultCreateRejected(string detail) => new() { Code = "vault_create_rejected", Message = detail };
    public static ErrorMessage SchemaUnsupported(int version) => new() { Code = "schema_unsupported", Message = $"Schema {version} not supported." };
    public static ErrorMessage ReconnectRequired() => new() { Code = "reconnect_required", Message = "Tunnel must be rebuilt for AUTH/2026-04 vault scopes." };
    public static ErrorMessage RefreshTokenInvalid() => new() { Code = "refresh_token_invalid", Message = "Refresh token invalid or expired; re-login with password + TOTP." };
    /// <summary>
    /// Unlike the other factories, this text tells the user how to recover: complete one pending
    /// MFA, or wait for pending challenges to expire, and then retry.
    /// </summary>
    public static ErrorMessage MfaChallengeCapacity() => new() { Code = "mfa_challenge_capacity", Message = "Too many pending MFA challenges (per-user cap); complete one MFA — approve on the bound device or use TOTP — or wait for pending challenges to expire, then retry." };
}
