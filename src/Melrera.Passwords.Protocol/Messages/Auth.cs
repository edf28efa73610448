using System;
using System.Collections.Generic;

namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// Expiry times are absolute DateTimeOffset values, so the receiver does not need to know when the
/// tokens were issued.
/// </summary>
public sealed class SessionTokens
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset AccessExpiresAt { get; set; }
    public DateTimeOffset RefreshExpiresAt { get; set; }
}

public sealed class RegisterRequest
{
    public string Email { get; set; } = "";
    /// <summary>
    /// byte[] members are carried as base64 strings in System.Text.Json. The empty-array default
    /// means a missing member yields zero bytes, not null.
    /// </summary>
    public byte[] PasswordProof { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Optional BIP-39 24-word recovery phrase. When present, the server
    /// verifies its SHA-256 matches <c>RecoveryHash</c>; otherwise the
    /// account has no offline recovery path. Always paired with
    /// <c>RecoveryHash</c> for end-to-end verification.
    /// </summary>
    public string? RecoveryPhrase { get; set; }
    /// <summary>
    /// Sent together with RecoveryPhrase (see above). Null is omitted from the JSON.
    /// </summary>
    public byte[]? RecoveryHash { get; set; }
    /// <summary>
    /// Initialized to a fresh KdfParams, so a payload that leaves it out still gets the default
    /// Argon2id settings.
    /// </summary>
    public KdfParams Kdf { get; set; } = new();
    public string InviteToken { get; set; } = "";
    public DeviceInfo Device { get; set; } = new();
    public byte[] DeviceSigIdentity { get; set; } = Array.Empty<byte>();
    public byte[] DeviceKxIdentity { get; set; } = Array.Empty<byte>();
    public byte[] DeviceKxPrekey { get; set; } = Array.Empty<byte>();
    public byte[] DeviceKxPrekeySig { get; set; } = Array.Empty<byte>();
}

public sealed class RegisterResponse
{
    public Guid UserId { get; set; }
    public byte[] ServerNonce { get; set; } = Array.Empty<byte>();
}

public sealed class LoginBeginRequest
{
    public string Email { get; set; } = "";
}

public sealed class LoginBeginResponse
{
    public Guid UserId { get; set; }
    public byte[] ServerNonce { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Nullable, unlike RegisterRequest.Kdf. Receivers must handle its absence.
    /// </summary>
    public KdfParams? Kdf { get; set; }
    public bool RecoveryAvailable { get; set; }
}

/// <summary>EnrollStart request — see <c>docs/device-enrollment.md</c> §1.1.</summary>
public sealed class EnrollRequest
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Expected to echo the ServerNonce from LoginBeginResponse for the same UserId.
    /// </summary>
    public byte[] ServerNonce { get; set; } = Array.Empty<byte>();
    public DeviceInfo Device { get; set; } = new();
    public byte[] SigIdentity { get; set; } = Array.Empty<byte>();
    public MfaAssertion? Mfa { get; set; }
}

/// <summary>
/// Body for <c>POST /v1/auth/refresh</c> — see <c>docs/protocol.md</c> §2.2.
/// The server ties <see cref="RefreshToken"/> to the device the daemon is
/// connecting from and returns a fresh <see cref="SessionTokens"/> if the
/// token is still active.
/// </summary>
public sealed class TokenRefreshRequest
{
    public string RefreshToken { get; set; } = "";
}

public sealed class TotpBeginResponse
{
    public string Secret { get; set; } = "";
    public string OtpAuthUrl { get; set; } = "";
}

public sealed class TotpConfirmRequest
{
    public string Code { get; set; } = "";
}

public sealed class TotpConfirmResponse
{
    /// <summary>
    /// Typed as IReadOnlyList over an empty array, so the default instance cannot be appended to.
    /// </summary>
    public IReadOnlyList<string> RecoveryCodes { get; set; } = Array.Empty<string>();
}

/// <summary>
/// TOTP step-up assertion. Wire shape unchanged from the embedded prototype;
/// JSON is produced by the source-generated <see cref="ProtocolJsonContext"/>.
/// </summary>
public sealed class MfaAssertion
{
    /// <summary>
    /// Defaults to "totp". A payload without "type" still reads as a TOTP assertion.
    /// </summary>
    public string Type { get; set; } = "totp";
    public string Code { get; set; } = "";
}

/// <summary>
/// Body for <c>POST /v1/auth/totp/reset</c>. The operator (account owner)
/// re-supplies their account password as a step-up gate along with a fresh
/// TOTP code; the server materializes a new pending secret the daemon then
/// confirms with a second assertion. Lets operators recover when their
/// authenticator app is lost or replaced.
/// </summary>
public sealed class TotpResetRequest
{
    public string AccountPassword { get; set; } = "";
    public MfaAssertion Assertion { get; set; } = new();
}

public sealed class EntraBindRequest
{
    /// <summary>
    /// Directory object id and tenant id as Guids. A non-Guid string fails deserialization.
    /// </summary>
    public Guid Oid { get; set; }
    public Guid Tid { get; set; }
    /// <summary>Compact JWS from Azure AD token claims.</summary>
    public string IdToken { get; set; } = "";
}

public sealed class EntraBindResponse
{
    public Guid Oid { get; set; }
    public Guid Tid { get; set; }
}

/// <summary>Body for <c>POST /v1/admin/invites</c>.</summary>
public sealed class InviteRequest
{
    /// <summary>
    /// Optional recipient email. When set, the server stores this on the
    /// invite and the registration endpoint refuses to accept it for any
    /// other email — no passkey required to enforce the binding. Helps
    /// operators avoid sharing claim URLs that could ride along on a
    /// stolen WebAuthn credential. When null, the invite is a legacy
    /// "anyone with the link can claim it" token.
    /// </summary>
    public string? Email { get; set; }
}

public sealed class InviteResponse
{
    public Guid InviteId { get; set; }
    /// <summary>
    /// Serialized as "invite_id" under the snake_case policy. The admin counterpart uses "id".
    /// </summary>
    public string Token { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Email the new invite is bound to (mirror of <see cref="InviteRequest.Email"/>),
    /// or <c>null</c> for a legacy unbound invite.
    /// </summary>
    public string? BoundEmail { get; set; }

    /// <summary>
    /// Optional canonical "share just this link" URL the host fills in.
    /// Always identical to <c>Token</c> in this minor rev; reserved for
    /// future shape changes without breaking older clients.
    /// </summary>
    public string? CanonicalLink { get; set; }
}

public sealed class VerifyEmailRequest
{
    public string Token { get; set; } = "";
}

public sealed class OkResponse
{
    /// <summary>
    /// Defaults to true, so an empty JSON object deserializes as success.
    /// </summary>
    public bool Ok { get; set; } = true;
}
