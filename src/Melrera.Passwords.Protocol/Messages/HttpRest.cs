/*
 * Defines the JSON bodies for the HTTP endpoints: registration, login, device enrolment, token
 * refresh, TOTP setup and reset, Entra binding, invites, directory and member listings, health and
 * profile replies, the JWKS key list, and the administrator console. Most types only carry data.
 * Types implementing IIntegrationSchema also compute MissingOrEmpty, a new list of snake_case
 * names for fields that are null, empty or blank, plus "body" when a chosen set of fields is all
 * blank at once. JsonIgnore keeps that list out of the JSON, and an explicit interface member
 * exposes it through IIntegrationSchema.
 */
using System.Text.Json.Serialization;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol.Messages;

public sealed class KdfParams
{
    public required string Type { get; init; } // "pbkdf2"
    /// <summary>
    /// Nullable, so a KDF entry can omit its iteration count. No default count is supplied here.
    /// </summary>
    public int? Iterations { get; set; }
}

public sealed class DeviceInfo
{
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, so a device entry can be sent with only its id.
    /// </summary>
    public byte[]? PublicKey { get; set; }
}

/// <summary>
/// Role is "viewer" unless it is set.
/// </summary>
public sealed class AccessLevelResponse { public string Role { get; set; } = "viewer"; }

/// <summary>
/// SessionToken is a string but RefreshToken is raw bytes, which System.Text.Json writes as a
/// base64 string by default. DeviceId may be absent.
/// </summary>
public sealed class SessionTokens
{
    public required string SessionToken { get; init; }
    public required byte[] RefreshToken { get; init; }
    public Guid? DeviceId { get; init; }
}

/// <summary>
/// Registration body carrying the OpaqueRegistrationRecord, the device public key, encrypted
/// account metadata, a wrapped data key and the accepted KDF options. MissingOrEmpty checks most of
/// these, but not every member.
/// </summary>
public sealed class RegisterRequest : IIntegrationSchema
{
    /// <summary>
    /// Defaults to this build's version string. A JSON body that omits client_version keeps that
    /// initializer value and so passes the client_version check. Only an explicit null or blank
    /// value is reported.
    /// </summary>
    public string? ClientVersion { get; set; } = ProtocolCompatibility.CurrentClientVersionString;
    public required string Username { get; init; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// Checked with IsNullOrEmpty rather than IsNullOrWhiteSpace, so a salt made only of spaces
    /// counts as present.
    /// </summary>
    public string UserSalt { get; set; } = ""; // B64
    public required byte[] OpaqueRegistrationRecord { get; init; }
    public required byte[] DevicePublicKey { get; init; }
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Defaults to "desktop", so a body without platform passes the platform check.
    /// </summary>
    public string Platform { get; set; } = "desktop";
    public string DeviceModel { get; set; } = "";
    public required byte[] AccountMetaCiphertext { get; init; }
    public required byte[] DekGroupsWrappedDek { get; init; }
    /// <summary>
    /// KdfOptions is required. An empty list is reported as kdf_options.
    /// </summary>
    public required List<KdfParams> KdfOptions { get; init; }
    /// <summary>
    /// The ids the client gave its local vault and device, and the public keys the sync handshake
    /// is later checked against (identity Ed25519, identity X25519, <see cref="DevicePublicKey"/>).
    /// </summary>
    public Guid UserId { get; set; }
    /// <summary>
    /// MissingOrEmpty does not check DeviceId, UserId or the two identity key arrays. Guid.Empty or
    /// an empty array therefore passes that list unreported.
    /// </summary>
    public Guid DeviceId { get; set; }
    public byte[] IdentityPublicKey { get; set; } = [];
    public byte[] IdentityX25519PublicKey { get; set; } = [];
    /// <summary>
    /// Both tokens are optional, and neither appears in MissingOrEmpty.
    /// </summary>
    public string? InviteToken { get; set; }
    public string? EntraIdToken { get; set; }

    /// <summary>
    /// JsonIgnore stops this computed list from being written into or read from the request JSON.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> MissingOrEmpty
    {
        get
        {
            // The list is rebuilt on every read, so it always reflects the current property
            // values, and callers may keep or change the returned copy.
            var missing = new List<string>();
            // "body" is added only when every field in this condition is blank together.
            // ClientVersion and Platform start with non-blank defaults, so both must be explicitly
            // blanked. Email and PhoneNumber must also be blank, although neither is ever listed
            // on its own.
            if (string.IsNullOrWhiteSpace(ClientVersion) && string.IsNullOrWhiteSpace(Username)
                && string.IsNullOrEmpty(UserSalt) && OpaqueRegistrationRecord is not { Length: > 0 }
                && DevicePublicKey is not { Length: > 0 } && string.IsNullOrWhiteSpace(DeviceName)
                && string.IsNullOrWhiteSpace(Platform) && string.IsNullOrWhiteSpace(DeviceModel)
                && AccountMetaCiphertext is not { Length: > 0 } && DekGroupsWrappedDek is not { Length: > 0 }
                && KdfOptions.Count is 0
                && string.IsNullOrWhiteSpace(Email) && string.IsNullOrWhiteSpace(PhoneNumber)
                && true)
            {
                missing.Add("body");
            }
            // The individual checks run in a fixed order and add wire-style names, with a _b64
            // suffix for byte fields. The output order is therefore stable for a given input.
            if (string.IsNullOrWhiteSpace(ClientVersion)) missing.Add("client_version");
            if (string.IsNullOrWhiteSpace(Username)) missing.Add("username");
            if (string.IsNullOrEmpty(UserSalt)) missing.Add("user_salt_b64");
            // For example, a request whose UserSalt is "" and whose OpaqueRegistrationRecord is an
            // empty array, with everything else filled, yields ["user_salt_b64",
            // "opaque_registration_record_b64"].
            if (OpaqueRegistrationRecord is not { Length: > 0 }) missing.Add("opaque_registration_record_b64");
            if (DevicePublicKey is not { Length: > 0 }) missing.Add("device_public_key_b64");
            if (string.IsNullOrWhiteSpace(DeviceName)) missing.Add("device_name");
            if (string.IsNullOrWhiteSpace(Platform)) missing.Add("platform");
            if (string.IsNullOrWhiteSpace(DeviceModel)) missing.Add("device_model");
            if (AccountMetaCiphertext is not { Length: > 0 }) missing.Add("account_meta_ciphertext_b64");
            if (DekGroupsWrappedDek is not { Length: > 0 }) missing.Add("dek_groups_wrapped_dek_b64");
            if (KdfOptions.Count is 0) missing.Add("kdf_options");
            return missing;
        }
    }

    /// <summary>
    /// The explicit implementation exposes the same computed list under the interface's member name
    /// without adding a second public property.
    /// </summary>
    IReadOnlyList<string> IIntegrationSchema.MissingOrEmptyFields => this.MissingOrEmpty;
}

public sealed class RegisterResponse
{
    public required Guid UserId { get; init; }
    public required Guid DeviceId { get; init; }
    public required string SessionToken { get; init; }
    public required byte[] RefreshToken { get; init; }
    public required byte[] ServerPublicKey { get; init; }
    /// <summary>
    /// RecoveryKey is the only optional member of the reply, and may be null.
    /// </summary>
    public string? RecoveryKey { get; set; }
}

public sealed class DirectoryResponse
{
    public required byte[] AccountDekWrappedDek { get; init; }
    public required Guid DefaultVaultId { get; init; }
    public required byte[] DefaultVaultWrappedKeyForU { get; init; }
    public required byte[] DefaultVaultRotSigById { get; init; }
    /// <summary>
    /// Defaults to 1 when the server does not set it.
    /// </summary>
    public int MfaPolicyVersion { get; set; } = 1;
}

/// <summary>
/// Body for the first login step. Ke1Blob and DeviceBindingProof are required. The device
/// description fields are all optional and are never checked by MissingOrEmpty.
/// </summary>
public sealed class LoginBeginRequest : IIntegrationSchema
{
    public string? ClientVersion { get; set; }
    /// <summary>
    /// An omitted username deserialises to "" and not null.
    /// </summary>
    public string Username { get; init; } = "";
    public required byte[] Ke1Blob { get; set; }
    public required byte[] DeviceBindingProof { get; set; }
    public byte[]? DevicePublicKey { get; set; }
    public string? DeviceName { get; set; }
    public string? Platform { get; set; }
    public string? DeviceModel { get; set; }

    [JsonIgnore]
    public IReadOnlyList<string> MissingOrEmpty
    {
        get
        {
            var missing = new List<string>();
            // "body" is added only when ClientVersion and Username are blank and both byte fields
            // are empty. The constant terms after these leave the outcome unchanged.
            if (string.IsNullOrWhiteSpace(ClientVersion) && string.IsNullOrWhiteSpace(Username)
                && Ke1Blob is not { Length: > 0 } && DeviceBindingProof is not { Length: > 0 }
                && true && true && true && true)
            {
                missing.Add("body");
            }
            // Only the two byte fields are listed on their own, so a blank ClientVersion or
            // Username appears only through "body". For example, null ClientVersion, "" Username
            // and two empty arrays give ["body", "ke1_blob_b64", "device_binding_proof_b64"],
            // while a filled Ke1Blob alone gives ["device_binding_proof_b64"].
            if (Ke1Blob is not { Length: > 0 }) missing.Add("ke1_blob_b64");
            if (DeviceBindingProof is not { Length: > 0 }) missing.Add("device_binding_proof_b64");
            return missing;
        }
    }

    IReadOnlyList<string> IIntegrationSchema.MissingOrEmptyFields => this.MissingOrEmpty;
}

public sealed class LoginBeginResponse
{
    public required byte[] Ke2Blob { get; init; }
    /// <summary>
    /// UserSalt is bytes here, while registration sends it as a base64 string.
    /// </summary>
    public required byte[] UserSalt { get; init; }
    public required List<KdfParams> KdfOptions { get; init; }
}
/// <summary>
/// Body for adding a device to an account, carrying the data key already wrapped for that device.
/// </summary>
public sealed class EnrollRequest : IIntegrationSchema
{
    public string? ClientVersion { get; set; }
    public string Username { get; init; } = "";
    public required byte[] DevicePublicKey { get; init; }
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Defaults to "desktop", so omitting platform passes the platform check.
    /// </summary>
    public string Platform { get; set; } = "desktop";
    public string DeviceModel { get; set; } = "";
    public required byte[] DekWrappedForNewDevice { get; init; }
    /// <summary>
    /// Device-key signature (PUB_eD, reusing the login/enrollment MFA flow) proving this enroll was
    /// initiated from an already-enrolled device; absent for a brand-new account's first enrollment,
    /// which skips that check. See Melrera.Passwords.Protocol/PAKE_PROTOCOL.md (Enroll authorization).
    /// </summary>
    public byte[]? Authorization { get; set; }

    [JsonIgnore]
    public IReadOnlyList<string> MissingOrEmpty
    {
        get
        {
            var missing = new List<string>();
            // The "body" test covers seven fields. Authorization is left out of both this test and
            // the individual checks, so its absence never shows up in the list.
            if (string.IsNullOrWhiteSpace(ClientVersion) && string.IsNullOrWhiteSpace(Username)
                && DevicePublicKey is not { Length: > 0 } && string.IsNullOrWhiteSpace(DeviceName)
                && string.IsNullOrWhiteSpace(Platform) && string.IsNullOrWhiteSpace(DeviceModel)
                && DekWrappedForNewDevice is not { Length: > 0 })
            {
                missing.Add("body");
            }
            // The individual names follow the property order. For example, a request with only
            // DeviceName and DeviceModel blank yields ["device_name", "device_model"].
            if (string.IsNullOrWhiteSpace(ClientVersion)) missing.Add("client_version");
            if (string.IsNullOrWhiteSpace(Username)) missing.Add("username");
            if (DevicePublicKey is not { Length: > 0 }) missing.Add("device_public_key_b64");
            if (string.IsNullOrWhiteSpace(DeviceName)) missing.Add("device_name");
            if (string.IsNullOrWhiteSpace(Platform)) missing.Add("platform");
            if (string.IsNullOrWhiteSpace(DeviceModel)) missing.Add("device_model");
            if (DekWrappedForNewDevice is not { Length: > 0 }) missing.Add("dek_wrapped_for_new_device_b64");
            return missing;
        }
    }

    IReadOnlyList<string> IIntegrationSchema.MissingOrEmptyFields => this.MissingOrEmpty;
}

public sealed class EnrollResponse
{
    public required Guid DeviceId { get; init; }
    public required string SessionToken { get; init; }
    public required byte[] RefreshToken { get; init; }
    public required byte[] ServerPublicKey { get; init; }
}

public sealed class TokenRefreshRequest
{
    /// <summary>
    /// Every member is optional at the type level. Nothing here requires a refresh token, a device
    /// signature or an MFA assertion to be present.
    /// </summary>
    public Guid UserId { get; set; }
    public Guid DeviceId { get; set; }
    public byte[]? RefreshToken { get; set; }
    public byte[]? SigDevice { get; set; }
    public MfaAssertion? Mfa { get; set; }
}

public sealed class TokenRefreshResponse
{
    public required string SessionToken { get; init; }
    public required byte[] RefreshToken { get; init; }
}

public sealed class TotpBeginResponse
{
    public string OtpauthUri { get; set; } = "";
    /// <summary>
    /// JsonPropertyName fixes the JSON name to secret_b64 whatever naming policy the serializer
    /// uses. The byte array is carried as a base64 string.
    /// </summary>
    [JsonPropertyName("secret_b64")]
    public byte[] Secret { get; set; } = [];
    public string EnrollmentToken { get; set; } = "";
}

public sealed class TotpConfirmRequest : IIntegrationSchema
{
    public string? ClientVersion { get; set; }
    public required string EnrollmentToken { get; init; }
    /// <summary>
    /// An omitted TotpCode becomes "".
    /// </summary>
    public string TotpCode { get; init; } = "";

    [JsonIgnore]
    public IReadOnlyList<string> MissingOrEmpty
    {
        get
        {
            var missing = new List<string>();
            // TotpCode takes part only in this all-blank test and is never listed by itself. A
            // blank code with a valid version and token therefore yields an empty list.
            if (string.IsNullOrWhiteSpace(ClientVersion) && string.IsNullOrWhiteSpace(EnrollmentToken)
                && string.IsNullOrWhiteSpace(TotpCode))
            {
                missing.Add("body");
            }
            // For example, ClientVersion null, EnrollmentToken " " and TotpCode "" give ["body",
            // "client_version", "enrollment_token"].
            if (string.IsNullOrWhiteSpace(ClientVersion)) missing.Add("client_version");
            if (string.IsNullOrWhiteSpace(EnrollmentToken)) missing.Add("enrollment_token");
            return missing;
        }
    }

    IReadOnlyList<string> IIntegrationSchema.MissingOrEmptyFields => this.MissingOrEmpty;
}

public sealed class TotpConfirmResponse
{
    public required string AdminToken { get; init; }
    public required string MfaConfirmToken { get; init; }
    /// <summary>
    /// Despite the B64 in its name, this is a byte array, which System.Text.Json writes as base64
    /// by default.
    /// </summary>
    public required byte[] BackupCodesB64 { get; init; }
}

public sealed class TotpResetRequest : IIntegrationSchema
{
    public string? ClientVersion { get; set; }
    public string Username { get; init; } = "";
    public string RecoveryKey { get; init; } = "";
    public required byte[] DeviceBindingProof { get; set; }

    [JsonIgnore]
    public IReadOnlyList<string> MissingOrEmpty
    {
        get
        {
            var missing = new List<string>();
            // "body" needs all four fields blank or empty. Each field is then also listed on its
            // own, so an all-empty request lists five names.
            if (string.IsNullOrWhiteSpace(ClientVersion) && string.IsNullOrWhiteSpace(Username)
                && string.IsNullOrWhiteSpace(RecoveryKey) && DeviceBindingProof is not { Length: > 0 })
            {
                missing.Add("body");
            }
            if (string.IsNullOrWhiteSpace(ClientVersion)) missing.Add("client_version");
            if (string.IsNullOrWhiteSpace(Username)) missing.Add("username");
            if (string.IsNullOrWhiteSpace(RecoveryKey)) missing.Add("recovery_key");
            if (DeviceBindingProof is not { Length: > 0 }) missing.Add("device_binding_proof_b64");
            return missing;
        }
    }

    IReadOnlyList<string> IIntegrationSchema.MissingOrEmptyFields => this.MissingOrEmpty;
}

public sealed class EntraBindRequest : IIntegrationSchema
{
    public string? ClientVersion { get; set; }
    public string Username { get; init; } = "";
    public string EntraIdToken { get; init; } = "";
    /// <summary>
    /// Optional and never checked by MissingOrEmpty.
    /// </summary>
    public string? DeviceKeyAssertion { get; set; }
    public string UserSalt { get; set; } = "";
    public required byte[] OpaqueRegistrationRecord { get; init; }

    [JsonIgnore]
    public IReadOnlyList<string> MissingOrEmpty
    {
        get
        {
            var missing = new List<string>();
            // All five checked fields must be blank for "body" to be added.
            if (string.IsNullOrWhiteSpace(ClientVersion) && string.IsNullOrWhiteSpace(Username)
                && string.IsNullOrWhiteSpace(EntraIdToken) && string.IsNullOrEmpty(UserSalt)
                && OpaqueRegistrationRecord is not { Length: > 0 })
            {
                missing.Add("body");
            }
            if (string.IsNullOrWhiteSpace(ClientVersion)) missing.Add("client_version");
            if (string.IsNullOrWhiteSpace(Username)) missing.Add("username");
            if (string.IsNullOrWhiteSpace(EntraIdToken)) missing.Add("entra_id_token");
            // Unlike the registration check, these names carry no _b64 suffix: user_salt and
            // opaque_registration_record. The salt uses IsNullOrEmpty, so whitespace passes.
            if (string.IsNullOrEmpty(UserSalt)) missing.Add("user_salt");
            if (OpaqueRegistrationRecord is not { Length: > 0 }) missing.Add("opaque_registration_record");
            return missing;
        }
    }

    IReadOnlyList<string> IIntegrationSchema.MissingOrEmptyFields => this.MissingOrEmpty;
}

public sealed class EntraBindResponse
{
    public bool Bound { get; set; }
}

public sealed class InviteRequest
{
    public required Guid UserId { get; init; }
    public required string Role { get; init; }
    /// <summary>
    /// The use window here is a TimeSpan, whereas the admin invite request sends it as a double
    /// number of seconds.
    /// </summary>
    public required TimeSpan UseWindow { get; init; }
}

public sealed class InviteResponse
{
    /// <summary>
    /// The token is raw bytes here, but a string in the admin invite types.
    /// </summary>
    public required byte[] Token { get; init; }
}

public sealed class VerifyEmailRequest : IIntegrationSchema
{
    public string? ClientVersion { get; set; }
    public required string Token { get; init; }
    public required string Nonce { get; init; }

    [JsonIgnore]
    public IReadOnlyList<string> MissingOrEmpty
    {
        get
        {
            var missing = new List<string>();
            // All three fields are blank-checked and each is listed individually as well. A fully
            // blank request therefore gives ["body", "client_version", "token", "nonce"].
            if (string.IsNullOrWhiteSpace(ClientVersion) && string.IsNullOrWhiteSpace(Token)
                && string.IsNullOrWhiteSpace(Nonce))
            {
                missing.Add("body");
            }
            if (string.IsNullOrWhiteSpace(ClientVersion)) missing.Add("client_version");
            if (string.IsNullOrWhiteSpace(Token)) missing.Add("token");
            if (string.IsNullOrWhiteSpace(Nonce)) missing.Add("nonce");
            return missing;
        }
    }

    IReadOnlyList<string> IIntegrationSchema.MissingOrEmptyFields => this.MissingOrEmpty;
}

public sealed class OkResponse
{
    public bool Ok { get; set; }
}

public sealed class DirectoryUsersResponse
{
    public required DirectoryUserDto[] Users { get; init; }
}

public sealed class DirectoryUserDto
{
    public Guid Id { get; set; }
    public string Username { get; set; } = "";
    /// <summary>The account's identity X25519 public key, which a share wraps the vault key to.</summary>
    public byte[] PublicKey { get; set; } = [];
}

public sealed class VaultMembersResponse
{
    public required VaultMemberDto[] Members { get; init; }
}

public sealed class VaultMemberDto
{
    public Guid UserId { get; set; }
    public string Username { get; set; } = "";
    public string Role { get; set; } = "";
}

public sealed class HealthResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// ServerMfaEnabled, PasswordRotated and LocationRequired are plain flags that default to false
    /// when not set.
    /// </summary>
    public bool ServerMfaEnabled { get; set; }
    /// <summary>True when the server loaded a PASSWORD file it then had to rotate (fail-closed default /
    /// backward compat) — existing portable client exports won't unlock against the new password file.</summary>
    public bool PasswordRotated { get; set; }
    public bool LocationRequired { get; set; }
    /// <summary>AUTH 2026-07: administrator-configurable post-password paths (empty = password-only).</summary>
    public byte[] AllowedMfaKinds { get; set; } = [];
    /// <summary>
    /// Starts as an empty list, so the reply carries [] rather than null when no documents are
    /// added.
    /// </summary>
    public List<IntegrationHelpDocument> IntegrationDocumentation { get; set; } = [];
}

public sealed class SessionProfileResponse
{
    public required Guid UserId { get; init; }
    public Guid DeviceId { get; set; }
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? PreferredAlgorithm { get; set; }
    public int ActiveSecondsLock { get; set; }
    public int ActiveSecondsWarn { get; set; }
    public bool DefaultSessionMfa { get; set; }
    /// <summary>
    /// Defaults to true, as does AccountClientReady below. A reply that never sets them reports the
    /// account as able to sync and ready.
    /// </summary>
    public bool CanSyncAndIntegrate { get; set; } = true;
    public bool IsOrganizationAdmin { get; set; }
    /// <summary>
    /// Defaults to the string "graphite" when no theme is set.
    /// </summary>
    public string PreferredClientColorTheme { get; set; } = "graphite";
    public bool AccountClientReady { get; set; } = true;
    public bool Totp { get; set; }
}

// ---- Integrations / passwords-admin: JWKS verifier ----

/// <summary>A JWK public key as published at the OIDC-style <c>GET /api/jwks</c> (AUTH 2026-12).</summary>
public sealed class Jwk
{
    public required string Kty { get; init; } // "OKP"
    public string? Crv { get; init; } // "Ed25519"
    public required string KeyId { get; init; }
    public required string X { get; init; } // raw 32-byte public key, base64url
}

public sealed class JwksResponse
{
    /// <summary>
    /// Required, so both object initialisers and deserialisation must supply Keys.
    /// </summary>
    public required List<Jwk> Keys { get; init; } = [];
    /// <summary>"EdDSA" (AUTH 2026-10). Protected-metadata forms are not honoured here.</summary>
    public required string TokenAlgorithm { get; init; }
    /// <summary>Operator-published integrations/audit hint (issuer/audience/connection round-trip), if configured.</summary>
    public string? IntegrationsIssuer { get; set; }
    /// <summary>
    /// IntegrationsAudience and IntegrationsIssuer are optional strings and are null when not
    /// configured.
    /// </summary>
    public string? IntegrationsAudience { get; set; }
    // Integration connection record round-trip (Admin; Connections/Settings "Refresh"). Verification keys stay JWKS/OIDC by design.
    public byte[]? IntegrationAuthorizationClientId { get; set; }
    public string? IntegrationTenantId { get; set; }
}

/// <summary>Opaque administrator-browser device authorization (class equivalent of a user's device key).</summary>
public sealed class AdminSetupRequest
{
    public string? ClientVersion { get; init; } // 3.4.4: gated FIRST-ADMIN setup is a current-client-only client operation (ADMIN_AUTH_PROTOCOL §3, Delta-128): absent/below minimum -> 426 ClientUpdateRequired. Stored admin_setup_audit.client_version is non-null after first setup (pre-3.4.4 first admins stored null).
    public string? OperatorToken { get; init; } // 2.0.58 Setup & Onboarding; generic/nullable wire field, owner/setup authority redeemed server-side.
    // 3.3.0 linear first-bootstrap (NO admin/activation email — email is never an account identity):
    public string? Name { get; init; }           // operator-entered display name (immutable afterwards)
    /// <summary>
    /// Every credential field is nullable. Which ones a given setup call needs depends on the
    /// server's handling, not on this type.
    /// </summary>
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? TotpCode { get; init; }
    /// <summary>
    /// RecoveryChallenges and RecoveryAnswers are separate arrays. Nothing here forces them to have
    /// equal length.
    /// </summary>
    public string[]? RecoveryChallenges { get; init; }
    public string[]? RecoveryAnswers { get; init; }
    public AdminChallengeSetupRequest? ChallengeSetup { get; init; }
    public string[]? Maintenance { get; init; } // interleaved code,answer,... while maintenance login is armed
}
/// <summary>Admin first-login elevation: the admin's own code/answer pairs (never a vault unlock; lower_id
/// difference selects the two challenge/response roles, ADMIN_AUTH_PROTOCOL §6.1b).</summary>
public sealed class AdminMaintenanceRequest
{
    public required string Username { get; init; }
    public required string Password { get; init; }
    /// <summary>
    /// Required byte that selects a factor. Code and Answer default to "" when omitted.
    /// </summary>
    public required byte Factor { get; init; }
    public string Code { get; set; } = "";
    public string Answer { get; set; } = "";
}
public sealed class AdminLoginRequest
{
    public string? ClientVersion { get; set; } // Admin-client update-check harvest (ok fn 8-10): FIRST proven admin-client identity — recorded ONLY after username+password+TOTP all pass.
    /// <summary>
    /// Username and Email are both optional, so a login body may identify the operator by either
    /// one, by both or by neither.
    /// </summary>
    public string? Username { get; init; }
    public string? Email { get; set; }
    public string? Password { get; init; }
    public string? TotpCode { get; set; }
}

public sealed class AdminChallengeSetupRequest
{
    public required AdminChallengeAnswer[] Answers { get; init; }
    /// <summary>
    /// An omitted TOTP code becomes "".
    /// </summary>
    public string TotpCode { get; set; } = "";
}

public sealed class AdminMfaRequest { public string Mfa { get; init; } = ""; /// <summary>Administrative Toast rule 1 (2.0.19): the COMPLETING login's explicit session-wide remember flag. Absent = "stay connected" (infinite idle); from this response on, EVERY admin request must present Authorization: Admin <session>.</summary>
    public bool Remember { get; set; }}
/// <summary>
/// Both passwords default to "" when omitted, and this type applies no further checks.
/// </summary>
public sealed class AdminPasswordRequest { public string CurrentPassword { get; init; } = ""; public string NewPassword { get; init; } = ""; }
public sealed class AdminTotpConfirmRequest { public string TotpCode { get; init; } = ""; }
/// <summary>
/// Every member is nullable, so a request can carry any subset of settings. An omitted field
/// deserialises to null, which stays distinguishable from false or zero.
/// </summary>
public sealed class AdminSettingsRequest { public string? HelpText { get; init; } public string? LicensedQuantity { get; init; } public int? IdleWarnSeconds { get; init; } public int? IdleLockSeconds { get; init; } public byte[]? AllowedMfaKinds { get; init; } public bool? PasswordReasonRequired { get; init; } public bool? LocationRequired { get; init; } public bool? MfaDefaultOnForNewUsers { get; init; } public string? UpdateChannel { get; init; } public bool? CabinetMfaWebauthnEnabled { get; init; } public string? DefaultClientColorTheme { get; init; } }
/// <summary>
/// UseWindowSeconds is a double and becomes 0 when omitted.
/// </summary>
public sealed class AdminInviteCreateRequest { public required string Role { get; init; } public double UseWindowSeconds { get; init; } }
/// <summary>
/// Kind is a required byte. Role falls back to "dev" when omitted, and Password and Email may be
/// null.
/// </summary>
public sealed class AdminOperatorCreateRequest { public required byte Kind { get; init; } public string Role { get; init; } = "dev"; public required string Username { get; init; } public string? Password { get; init; } public string? Email { get; init; } /// <summary>Administrative Toast rule 1 (2.0.19): when true the operator (Super Operator authors only — posture NON-NEGOTIABLE) signs in WITHOUT the second-factor step; direct password login only.</summary>
    public bool SignInWithoutTwoStepVerification { get; set; }}
public sealed class AdminOperatorListResponse { public required List<AdminOperatorDto> Operators { get; init; } }
public sealed class AdminOperatorDto { public Guid Id { get; set; } public long AdminSeq { get; set; } public byte Kind { get; set; } public string Role { get; set; } = ""; public string Name { get; set; } = ""; public string Username { get; set; } = ""; public string? Email { get; set; } public bool TotpEnabled { get; set; } public bool AccountActivated { get; set; } public long CreatedAt { get; set; } public long BurnCounter { get; set; } public int AddsRemaining { get; set; } public int SessionTtlSeconds { get; set; } public bool SignInWithoutTwoStepVerification { get; set; } /// <summary>2.0.36 Cabinet Administrator dispatch: this operator's CURRENT non-expired Cabinet session exists (the operator-scoped domain routes fail 403 "cabinet_required" without one). Always emitted.</summary>
    public bool CabinetSessionActive { get; set; }}
/// <summary>
/// The two "Later" strings default to "0" and the version strings default to "". UpdateChannel
/// defaults to "Stable", and ClientColorTheme defaults to the Graphite constant.
/// </summary>
public sealed class AdminMeResponse { public Guid Id { get; set; } public string Role { get; set; } = ""; public string Name { get; set; } = ""; public string Username { get; set; } = ""; public string? Email { get; set; } public bool TotpEnabled { get; set; } public bool AccountActivated { get; set; } public int SessionTtlSeconds { get; set; } public int MaintenanceWindowSeconds { get; set; } public int MaintenanceCooldownSeconds { get; set; } public byte[]? AllowedMfaKinds { get; set; } public bool PasswordReasonRequired { get; set; } public bool LocationRequired { get; set; } public bool MfaDefaultOnForNewUsers { get; set; } public long PreviousLoginAt { get; set; } public long PreviousActivityAt { get; set; } public long LastLoginAt { get; set; } public long LastActivityAt { get; set; } public string UpdateChannel { get; set; } = "Stable"; public bool CabinetMfaWebauthnEnabled { get; set; } public bool ChallengeEnrolled { get; set; } public long BurnCounter { get; set; } public bool MfaDefaultOn { get; set; } public string PreviousAdminClientVersion { get; set; } = ""; public string PreviousAdminClientLater { get; set; } = "0"; public string LastAdminClientVersion { get; set; } = ""; public string LastAdminClientLater { get; set; } = "0"; public string ClientColorTheme { get; set; } = ProtocolCompatibility.ClientColorThemes.Graphite; public byte? ServerHintColor { get; set; } public bool? SuperOperatorCanReset { get; set; } }
/// <summary>
/// ClientVersion defaults to this build's version string. Expiration is a DateTime, while most
/// other admin times in this file are long values.
/// </summary>
public sealed class AdminLoginResponse { public string SessionToken { get; set; } = ""; public string ClientVersion { get; set; } = ProtocolCompatibility.CurrentClientVersionString; public DateTime Expiration { get; set; } }
/// <summary>
/// These members are public fields, not properties. System.Text.Json reads and writes fields only
/// when field inclusion is turned on, or when a field is marked JsonInclude. The same applies to
/// the field-based types below.
/// </summary>
public sealed class AdminStatsResponse { public required int Users, Vaults, Devices, ActiveDevices, Operators; public required string OrgQuantity, OrgLicensedQuantity, OrgActiveQuantity, OrgActiveRatio; public string? UpdateNotice; public string? SmtpHealth; public required string ServerHelpText; public bool CanSyncAndIntegrate = true; public byte[]? AllowedMfaKinds; }
public sealed class AdminUserListResponse { public required AdminUserDto[] Users { get; init; } }
public sealed class AdminUserDto { public Guid Id { get; set; } public long UserSeq { get; set; } public string? Username { get; set; } public byte AccountKind { get; set; } public bool OrgAdmin { get; set; } public bool CanSyncAndIntegrate { get; set; } public bool ReinitializeParallelCopies { get; set; } public string? Email { get; set; } public byte[] MfaPolicyMask { get; set; } = []; public int ActiveSecondsLock { get; set; } public int ActiveSecondsWarn { get; set; } public bool Totp { get; set; } public bool EmailVerified { get; set; } public bool InternalAccount { get; set; } public long CreatedAt { get; set; } public long LastLoginAt { get; set; } public long LastActivityAt { get; set; } public int DeviceCount { get; set; } public string LicenseUsage { get; set; } } // natural-key per-entity sequences (2.0.12; 2026-08-19): stable per-server decimal admin sort/display addenda, null when absent
public sealed class AdminInviteListResponse { public required AdminInviteDto[] Invites { get; init; } }
/// <summary>
/// Token is a string here, while InviteResponse carries it as bytes. ConsumedByUser is null until
/// an invite has been used.
/// </summary>
public sealed class AdminInviteDto { public required string Token { get; init; } public required string Role { get; init; } public long CreatedAtExclusive { get; set; } public long ExpiresAtExclusive { get; set; } public Guid? ConsumedByUser { get; set; } public byte[]? OperatorGrant { get; set; } }
/// <summary>
/// Every member except OperatorGrant is required, so a created invite reply must state its code,
/// window, role, rotation flag and mode.
/// </summary>
public sealed class AdminInviteCreatedResponse { public required string Token { get; init; } public required string RedemptionCode { get; init; } public required long CreatedAtExclusive { get; init; } public required long ExpiresAtExclusive { get; init; } public required string Role { get; init; } public required bool RotationDue { get; init; } public required string Mode { get; init; } public byte[]? OperatorGrant { get; init; } }
public sealed class AdminDeviceListResponse { public required AdminDeviceDto[] Devices { get; init; } }
public sealed class AdminDeviceDto { public Guid Id { get; set; } public long DeviceSeq { get; set; } public Guid UserId { get; set; } public byte[] PublicKey { get; set; } = []; public string? Platform { get; set; } public string? Model { get; set; } public string? Name { get; set; } public string? ClientVersion { get; set; } public long LastSeen { get; set; } }
public sealed class AdminVaultListResponse { public required AdminVaultDto[] Vaults { get; init; } }
public sealed class AdminVaultDto { public Guid Id { get; set; } public long VaultSeq { get; set; } public byte VaultKind { get; set; } public int KeyVersion { get; set; } }
/// <summary>
/// RetentionDays is required but nullable, so the sender must supply it even when its value is
/// null.
/// </summary>
public sealed class AdminAuditListResponse { public required AdminAuditDto[] Events { get; init; } public byte Admin { get; set; } public string CompliancePosture { get; set; } = "unavailable"; public required int? RetentionDays { get; init; } }
public sealed class AdminAuditDto { public required string Id { get; init; } public string Operator { get; set; } = ""; public string Event { get; set; } = ""; public string Target { get; set; } = ""; public string? Reason { get; set; } public string At { get; set; } = ""; }
public sealed class AdminSettingsResponse { public required string ServerHelpText, LicensedQuantity; public int StallTtlSeconds, MaintenanceWindowSeconds, MaintenanceCooldownSeconds; public byte? ServerHintColor; public required List<AdminChallengeStatus> ChallengeStatuses; public byte[]? AllowedMfaKinds; public bool PasswordReasonRequired; public bool LocationRequired; public bool MfaDefaultOnForNewUsers; public string UpdateChannel = "Stable"; public bool CabinetMfaWebauthnEnabled; public string? DefaultClientColorTheme; }
/// <summary>
/// MatchedPath is the only required member of this field-based reply.
/// </summary>
public sealed class AdminUpdateInfoResponse { public bool Available; public string? CurrentVersion; public string? LatestVersion; public string? ReleaseDate; public string? Title; public string? Summary; public bool? Mandatory; public string? ReleaseNotesUrl; public required string[] MatchedPath; }
public sealed class AdminChallengeAnswer { public required byte Slot { get; init; } public string Code { get; init; } = ""; public string Answer { get; init; } = ""; }
/// <summary>
/// State defaults to "awaiting_more_activity" and string members default to "". All counts are
/// longs except MaxRareness.
/// </summary>
public sealed class AdminChallengeStatus { public byte Slot { get; set; } public string Prompt { get; set; } = ""; public string LetterRule { get; set; } = ""; public long CountThreshold { get; set; } public string CountRuleNote { get; set; } = ""; public bool Enforced { get; set; } public string State { get; set; } = "awaiting_more_activity"; public int MaxRareness { get; set; } public long AdminCount { get; set; } public long AllCount { get; set; } public long CountThresholdRatio { get; set; } }
/// <summary>Reinitialize Database (2.0.9) Super-Operator-only trigger.</summary>
public sealed class AdminReinitRequest { public string Scope { get; set; } = "all"; }
/// <summary>A pair of the standard administrative menu actions (ADMIN_AUTH_PROTOCOL §6.1b): which action, and the
/// code/answer that whichever operator login has since enrolled their pairing for.</summary>
public sealed class AdminMenuActionPair { public string Pair { get; set; } = ""; public string Code { get; set; } = ""; public string Answer { get; set; } = ""; }
/// <summary>The LOGGING-level subscriber (ADMIN_AUTH_PROTOCOL §3.4). The interactive branch carries a fresh
/// maintenance challenge (ring port 17897 only). Delta-133: the operator's code/answer pairing for the
/// "support,support" / "update,update" standard menu actions rides on THIS same one interactive call (no
/// extra round-trip) via <see cref="MenuActions"/> — omitted when the branch is not interactive or the
/// operator has no pairing for either action yet.</summary>
public sealed class AdminUpdateSubscribeRequest { public string Branch { get; set; } = "alert_only"; public string? MaintenanceCode { get; set; } public string? MaintenanceAnswer { get; set; } public AdminMenuActionPair[]? MenuActions { get; set; } }
// Hub Update for Operators (2026-09-26): deploy-agent-authenticated, no browser session (cookie not required).
public sealed class AdminHubPullRequest { public string ContractVersion { get; set; } = ""; public long ApplySeq { get; set; } public string? ComponentInventoryJson { get; set; } }
/// <summary>
/// ManifestJson is a required raw JSON string, carried as text inside the reply and not parsed by
/// this type.
/// </summary>
public sealed class AdminHubOfferDto { public Guid UpdateId { get; set; } public required string ManifestJson { get; set; } public long OfferedAt { get; set; } public string? ReleaseNotesHtml { get; set; } }
/// <summary>
/// Pending is nullable, so a reply can carry no offer. PollAfterSeconds becomes 0 when unset.
/// </summary>
public sealed class AdminHubUpdateResponse { public AdminHubOfferDto? Pending { get; set; } public bool ImmediateRelease { get; set; } public int PollAfterSeconds { get; set; } }
public sealed class AdminServerApplyResponse { public Guid UpdateId { get; set; } public long AcceptedAt { get; set; } public string Status { get; set; } = ""; }
/// <summary>A pending staged maintenance login ceremony (ADMIN_AUTH_PROTOCOL §6.1b Delta-129): TOTP already
/// confirmed, KE3/session NOT issued until every pair below passes. <c>Challenges</c> carries exactly one
/// per enrolled slot; a slot that was never enrolled arrives under Code A.</summary>
public sealed class AdminTotpBeginResponse { public string EnrollmentToken { get; set; } = ""; public bool HasTotp; public AdminChallengeCode[]? Challenges; public string? KeyMemoryKey; }
/// <summary>
/// Code is a property but Factor is a field. Under default System.Text.Json settings only Code is
/// serialised.
/// </summary>
public sealed class AdminChallengeCode { public string Code { get; set; } = ""; public byte Factor; }
/// <summary>
/// ActionPerformedBy defaults to "super_operator". The remaining members are public fields and
/// follow the same serialisation rule.
/// </summary>
public sealed class AdminRecoverUserResponse { public bool TotpReset; public int TokensRevoked; public string ActionPerformedBy = "super_operator"; public string? ReinitializedUserId; public int UserEscrowDeleted; public int UserMailDeleted; public string? Admin; }

/// <summary>2026-09-19: Cabinet first-credential provisioning payload — the Cabinet's identity, the operator's
/// chosen organization name, the operator's own (opaque; informational only on sign-in, server-authoritative
/// elsewhere) client version fingerprint ± matching "later" bytes, the exact keys of every support account the
/// server created for a newly-provisioned organization, and the operator's one-time create-time localization —
/// the full list of (culture code, display name) pairs the active Cabinet translates into (Settings > Profile >
/// Language list, 2.0.8x remediated follow-up), mirroring VIEW_ALREADY_CONTAINED_A_LIST_OF_EXISTING_CULTURES
/// (see CABINET_ADMINISTRATOR_PROTOCOL.md §6.1 Wire details). 5 normalized BCP-47 codes — one per required
/// account role (Owner/Auditor/Compliance/ServiceDesk/Support, 2.0.45; see
/// ADMIN_AUTH_PROTOCOL.md §6.1(a)) — base64-encoded UTF-8, by construction identical across every organization
/// so an operator's configured language can translate at most those 5 keys while every per-organization location
/// differentiator stays in English (2.0.48, replaces the prior single-code/independent-pair shape).</summary>
public sealed class AdminOrganizationBootstrapRequest { public string? ClientVersion { get; init; } public byte[]? ClientBuild { get; init; } public string? CabinetName { get; init; } public string? CabinetProvider { get; init; } public byte[]? CabinetLanguageCodes { get; init; } public byte[]? CabinetLanguageNames { get; init; } public required string Name { get; init; } public byte[]? VersionSignature { get; init; } public bool VersionSignatureLater { get; set; } public Guid SupportOwnerId { get; init; } public Guid SupportAuditorId { get; init; } public Guid SupportComplianceId { get; init; } public Guid SupportServiceDeskId { get; init; } public Guid SupportSupportId { get; init; } }
