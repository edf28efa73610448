using System;
using System.Collections.Generic;
using System.Net;

namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// First-run operator creation. Every string defaults to empty rather than null, so a missing JSON
/// member reads back as "" and never as null.
/// </summary>
public sealed class AdminSetupRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string SetupSecret { get; set; } = "";
}

public sealed class AdminLoginRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class AdminMfaRequest
{
    /// <summary>
    /// Carries the MfaToken issued by AdminLoginResponse when Authenticated is false, paired with
    /// the current TOTP code.
    /// </summary>
    public string MfaToken { get; set; } = "";
    public string TotpCode { get; set; } = "";
}

public sealed class AdminPasswordRequest
{
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
    /// <summary>
    /// Nullable: skipped on write when null. A request without it deserializes to null rather than
    /// an empty string.
    /// </summary>
    public string? NewTotpCode { get; set; }
}

public sealed class AdminTotpConfirmRequest
{
    public string Code { get; set; } = "";
}

/// <summary>
/// Every field is nullable. Null members are skipped on write, and an absent member reads back as
/// null, so a sender can distinguish "not sent" from a real 0 or false.
/// </summary>
public sealed class AdminSettingsRequest
{
    public int? InviteTtlMinutes { get; set; }
    public int? AutoSignoutMinutes { get; set; }
    public int? LockAfterFailedAttempts { get; set; }
    public int? PasswordMinLength { get; set; }
    /// <summary>
    /// Free-form string on the wire. The values listed on AdminMeResponse.UpdateMode are not
    /// checked by this type.
    /// </summary>
    public string? UpdateMode { get; set; }
    public bool? RequireMfaForAllOperators { get; set; }
}

public sealed class AdminInviteCreateRequest
{
    /// <summary>Optional; when set, invite is treated as bound to this email on register.</summary>
    public string? Email { get; set; }
}

public sealed class AdminOperatorCreateRequest
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// Null is omitted from the JSON. Compare AdminOperatorDto.Role, which falls back to "owner"
    /// when the member is absent.
    /// </summary>
    public string? Role { get; set; }
}

public sealed class AdminOperatorListResponse
{
    public List<AdminOperatorDto> Operators { get; set; } = new();
}

public sealed class AdminOperatorDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    /// <summary>
    /// The property initializer runs before deserialization, so a payload with no role reads as
    /// "owner", not as empty.
    /// </summary>
    public string Role { get; set; } = "owner";
    public DateTimeOffset? CreatedAt { get; set; }
    public bool IsSelf { get; set; }
}

public sealed class AdminMeResponse
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public bool MfaEnabled { get; set; }
    public string? MfaMethod { get; set; }
    public bool MfaRequired { get; set; }
    public bool UpdateSetupComplete { get; set; }
    /// <summary>Max age in minutes for owner invite links (clamped server-side).</summary>
    public int InviteTtlMinutes { get; set; }
    /// <summary>Idle timeout in minutes for owner sessions (clamped server-side).</summary>
    public int AutoSignoutMinutes { get; set; }
    /// <summary>0 = no lockout; otherwise lock after this many failed email+password attempts.</summary>
    public int LockAfterFailedAttempts { get; set; }
    /// <summary>Minimum new-password length when changing password.</summary>
    public int PasswordMinLength { get; set; }
    /// <summary><c>hub_managed</c>, <c>hub_with_approval</c> (default), or <c>manual_only</c>.</summary>
    public string UpdateMode { get; set; } = AdminSettingsResponse.DefaultUpdateMode;
    /// <summary>When true, all operators must complete MFA setup before using other admin APIs.</summary>
    public bool RequireMfaForAllOperators { get; set; }
}

public sealed class AdminSettingsResponse
{
    /// <summary>
    /// Compile-time defaults exposed for callers. The int properties below still start at 0 unless
    /// a sender sets them, and for LockAfterFailedAttempts 0 means no lockout.
    /// </summary>
    public const int DefaultLockAfterFailedAttempts = 5;
    public const int DefaultPasswordMinLength = 8;
    public const string DefaultUpdateMode = "hub_with_approval";

    public int InviteTtlMinutes { get; set; }
    public int AutoSignoutMinutes { get; set; }
    /// <summary>0 = no lockout.</summary>
    public int LockAfterFailedAttempts { get; set; }
    public int PasswordMinLength { get; set; }
    public string UpdateMode { get; set; } = DefaultUpdateMode;
    public bool RequireMfaForAllOperators { get; set; }
}

public sealed class AdminLoginResponse
{
    /// <summary>
    /// When false, MfaToken and MfaMethods describe the next step. The list starts empty, not null,
    /// so a missing member never yields null.
    /// </summary>
    public bool Authenticated { get; set; }
    public string? MfaToken { get; set; }
    public List<string> MfaMethods { get; set; } = new();
    public string? Role { get; set; }
    /// <summary>
    /// Reported independently of Authenticated; callers should check it before treating the login
    /// as usable.
    /// </summary>
    public bool NeedsSetup { get; set; }
}

public sealed class AdminStatsResponse
{
    public int TotalUsers { get; set; }
    public int ActiveUsers { get; set; }
    public int DisabledUsers { get; set; }
    public int Devices { get; set; }
    public int Vaults { get; set; }
    public int LoginsLast24h { get; set; }
    public int FailedLogins24h { get; set; }
    public bool ClientUpdateAvailable { get; set; }
}

public sealed class AdminUserListResponse
{
    public List<AdminUserDto> Users { get; set; } = new();
}

public sealed class AdminUserDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string? DisplayName { get; set; }
    public bool IsActive { get; set; }
    public bool EmailVerified { get; set; }
    public int VaultCount { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// <c>true</c> when no <c>pk-core</c> / <c>pk-sync</c> device is currently
    /// connected for this user. Surfaced on the admin Users page so operators
    /// can delete the many stubborn accounts left unverified by failed /
    /// abandoned signup flows. Computed from the live <see cref="Melrera.Passwords.Server.Transport.SessionRegistry"/>
    /// rather than <c>last_login_at</c> because a never-logged-in user has no
    /// <c>devices</c> row (and therefore a <c>NULL</c> <c>last_login_at</c>) —
    /// the session registry is the only signal that distinguishes a row that
    /// has never reached <see cref="Melrera.Passwords.Server.Repos.IUserRepo.TouchLoginAsync"/>
    /// from one whose operator is genuinely signed in right now.
    /// </summary>
    public bool IsOnline { get; set; }
}

public sealed class AdminInviteListResponse
{
    public List<AdminInviteDto> Invites { get; set; } = new();
}

public sealed class AdminInviteDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Raw invite token as stored; it is separate from the share text in ShareBody.
    /// </summary>
    public string Token { get; set; } = "";
    public Guid CreatedBy { get; set; }
    public string? CreatedByEmail { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? RedeemedAt { get; set; }
    public Guid? RedeemedBy { get; set; }
    public string? RedeemedByEmail { get; set; }
    /// <summary>
    /// Lifecycle label as a plain string, defaulting to "open" when the member is absent.
    /// </summary>
    public string State { get; set; } = "open";

    /// <summary>
    /// Optional mandatory recipient email. <c>null</c> when the invite is the
    /// legacy identity-free invite or the columns have not yet been
    /// migrated; the claim path treats null as "no email binding".
    /// </summary>
    public string? BoundEmail { get; set; }

    /// <summary>
    /// <c>true</c> when the invite was bound to a specific recipient
    /// email at creation time. The operator UI uses this to distinguish
    /// targeted invites from links the operator needs to share out-of-band.
    /// </summary>
    public bool Bound { get; set; }

    /// <summary>
    /// Pre-built share message body
    /// <c>{Email, Subject?, Body}</c> for the operator UI's
    /// <c>Copy</c> and <c>Email link</c> actions on the Invites page.
    /// The body always contains the recipient URL plus a hint that they
    /// need a non-passkey sign-in method.
    /// </summary>
    public string? ShareSubject { get; set; }
    /// <summary>
    /// ShareBody and ShareEmail follow the same null-omission rule as ShareSubject: absent members
    /// read back as null.
    /// </summary>
    public string? ShareBody { get; set; }
    public string? ShareEmail { get; set; }
}

public sealed class AdminInviteCreatedResponse
{
    public Guid Id { get; set; }
    public string Token { get; set; } = "";
    /// <summary>
    /// Unlike AdminInviteDto, this carries an expiry and no redemption fields, because a new invite
    /// has not been redeemed.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Recipient email the new invite was bound to, or <c>null</c> for a
    /// legacy unbound invite (the operator UI distinguishes "send this
    /// link to X" from "share this link however you like").
    /// </summary>
    public string? BoundEmail { get; set; }

    /// <summary>
    /// True when the invite was successfully emailed to <see cref="BoundEmail"/>
    /// at creation time. False when mail isn't configured or when the bound
    /// address is the same as a known operator (we never email operators
    /// to avoid spoofing the admin identity).
    /// </summary>
    public bool EmailSent { get; set; }

    /// <summary>
    /// Populated when <see cref="BoundEmail"/> is non-null so the operator
    /// can hit <c>Copy</c> or <c>Email link</c> from the response toast
    /// without an extra round-trip.
    /// </summary>
    public string? ShareSubject { get; set; }
    /// <summary>
    /// Absent from the JSON when null. Per the summary above, that is the case for unbound invites.
    /// </summary>
    public string? ShareBody { get; set; }
}

public sealed class AdminDeviceListResponse
{
    public List<AdminDeviceDto> Devices { get; set; } = new();
}

public sealed class AdminDeviceDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// IPAddress has no built-in System.Text.Json shape. How it appears on the wire depends on
    /// converters registered outside this type.
    /// </summary>
    public IPAddress? LastIp { get; set; }
    public string? Hostname { get; set; }
    public string? Fingerprint { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    /// <summary>
    /// Email of the user the device is bound to. Always populated for
    /// direct <c>/v1/admin/devices</c> results; <see langword="null"/>
    /// when the device is nested inside a user record (to avoid
    /// redundant payload).
    /// </summary>
    public string? UserEmail { get; set; }
    /// <summary>
    /// Owning user's identifier — populated only for nested usages where
    /// <see cref="UserEmail"/> is suppressed.
    /// </summary>
    public Guid? UserId { get; set; }
}

public sealed class AdminVaultListResponse
{
    public List<AdminVaultDto> Vaults { get; set; } = new();
}

public sealed class AdminVaultDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Monotonic counter as a long, so it does not wrap at the int range.
    /// </summary>
    public long RevisionSeq { get; set; }
    public int MemberCount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Raw archive sentinel from the server (DateTime.MinValue when not
    /// archived). Exposed alongside the boolean <see cref="IsArchived"/>
    /// so callers that want the timestamp can compute it without
    /// recomputing the sentinel comparison.
    /// </summary>
    public DateTimeOffset ArchivedAt { get; set; }
    /// <summary>
    /// True when the vault has been soft-deleted (`archived_at` is set).
    /// Surfaced by <c>VaultService.GetVaultSummariesAsync</c> for the
    /// owner-only "Show archived" listing and used by the client to
    /// disable share/edit/reveal controls.
    /// </summary>
    public bool IsArchived { get; set; }
}

public sealed class AdminAuditListResponse
{
    public List<AdminAuditDto> Entries { get; set; } = new();
    /// <summary>
    /// Opaque paging token. Null is omitted on write, and a missing member here is how a reader
    /// sees the last page.
    /// </summary>
    public string? NextCursor { get; set; }
}

public sealed class AdminAuditDto
{
    public Guid Id { get; set; }
    public string EventType { get; set; } = "";
    /// <summary>
    /// Defaults to the text of an empty JSON object, so readers can parse it without a null check.
    /// </summary>
    public string Details { get; set; } = "{}";
    public Guid? UserId { get; set; }
    public Guid? DeviceId { get; set; }
    public Guid? TargetUserId { get; set; }
    public IPAddress? SourceIp { get; set; }
    public DateTimeOffset OccurredAt { get; set; }
}

public sealed class AdminUpdateInfoResponse
{
    public bool Available { get; set; }
    public string? Version { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    /// <summary>
    /// Empty string by default, unlike the "none" default on UpdateKind below.
    /// </summary>
    public string UpdateMode { get; set; } = "";
    /// <summary>
    /// <c>server</c> — server self-update (hub pull or full binary package).
    /// <c>client</c> — Windows/macOS client update offered by the hub.
    /// <c>none</c> — nothing to apply.
    /// </summary>
    public string UpdateKind { get; set; } = "none";
    /// <summary>
    /// Application track for Windows clients — <c>full</c> or (future) <c>minimal</c>.
    /// </summary>
    public string? ClientKind { get; set; }
    /// <summary>Hub-local download path for client packages, e.g. <c>/v1/admin/client/release</c>.</summary>
    public string? DownloadPath { get; set; }
    /// <summary>
    /// Byte count as a nullable long so large packages fit. Null is omitted when no package is
    /// offered.
    /// </summary>
    public long? PackageSize { get; set; }
}

public sealed class AdminHubPullRequest
{
    public string HubUrl { get; set; } = "";
    public string? HubKey { get; set; }
}

public sealed class AdminHubOfferDto
{
    public string Version { get; set; } = "";
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public string? Kind { get; set; }
    public long? PackageSize { get; set; }
}

public sealed class AdminHubUpdateResponse
{
    public bool Available { get; set; }
    public string? Version { get; set; }
    public string? HubUrl { get; set; }
}

public sealed class AdminServerApplyResponse
{
    public string Version { get; set; } = "";
    /// <summary>
    /// Defaults to 3 seconds when the member is absent from the payload.
    /// </summary>
    public int RestartDelaySeconds { get; set; } = 3;
}

public sealed class AdminTotpBeginResponse
{
    public string Secret { get; set; } = "";
    public string OtpAuthUrl { get; set; } = "";
}

public sealed class AdminRecoverUserResponse
{
    /// <summary>
    /// Number of vaults the operator owns that contain a
    /// <c>user_wraps</c> row for the user — i.e. the number of joint
    /// vaults the user can now sign into. Vaults with no escrow stay
    /// unreadable (the user will need to be re-added by an owner).
    /// </summary>
    public int EscrowRows { get; set; }
}
