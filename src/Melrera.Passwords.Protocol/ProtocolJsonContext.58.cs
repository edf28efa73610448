using System.Text.Json;
using System.Text.Json.Serialization;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;
namespace Melrera.Passwords.Protocol;

/// <summary>
/// Source-generated JSON serialization context for every envelope and
/// body type in <see cref="Messages"/>. Source generation emits per-type
/// metadata at compile time so the runtime never has to discover types
/// via reflection.
///
/// Property naming: snake_case on the wire, null fields omitted, unknown
/// fields skipped.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]

// Shared
[JsonSerializable(typeof(VaultCursor))]

// Auth/handshake
[JsonSerializable(typeof(AuthHelloMessage))]
[JsonSerializable(typeof(AuthChallengeMessage))]
[JsonSerializable(typeof(AuthResponseMessage))]
[JsonSerializable(typeof(AuthMfaNeededMessage))]
[JsonSerializable(typeof(MfaAssertion))]
[JsonSerializable(typeof(AuthOkMessage))]
[JsonSerializable(typeof(IdlePolicy))]
[JsonSerializable(typeof(DekWrap))]
[JsonSerializable(typeof(AuthFailMessage))]

// Sync
[JsonSerializable(typeof(SyncPullMessage))]
[JsonSerializable(typeof(SyncPushMessage))]
[JsonSerializable(typeof(SyncOp))]
[JsonSerializable(typeof(SyncCatchupMessage))]
[JsonSerializable(typeof(CatchupEvent))]
[JsonSerializable(typeof(SyncAckMessage))]
[JsonSerializable(typeof(SyncConflict))]
[JsonSerializable(typeof(Checkpoint))]
[JsonSerializable(typeof(SyncCompleteMessage))]
[JsonSerializable(typeof(SyncHead))]

// Item History
[JsonSerializable(typeof(ItemHistoryQueryMessage))]
[JsonSerializable(typeof(ItemHistoryPageMessage))]
[JsonSerializable(typeof(ItemHistoryVersion))]

// Sharing
[JsonSerializable(typeof(VaultCreateMessage))]
[JsonSerializable(typeof(VaultShareMessage))]
[JsonSerializable(typeof(VaultRevokeMessage))]
[JsonSerializable(typeof(VaultRotateBeginMessage))]
[JsonSerializable(typeof(VaultRotateBeginAck))]
[JsonSerializable(typeof(VaultRotateStageMessage))]
[JsonSerializable(typeof(VaultRotateStageRow))]
[JsonSerializable(typeof(VaultRotateStageAck))]
[JsonSerializable(typeof(VaultRotateCommitMessage))]
[JsonSerializable(typeof(VaultRotateAbortMessage))]
[JsonSerializable(typeof(VaultMetaMessage))]
[JsonSerializable(typeof(MemberWrap))]

// Session
[JsonSerializable(typeof(FlowControlMessage))]
[JsonSerializable(typeof(ErrorMessage))]
[JsonSerializable(typeof(DeviceRevokeMessage))]

// Policy
[JsonSerializable(typeof(PolicyPushMessage))]

// Updates
[JsonSerializable(typeof(ClientUpdateAvailableMessage))]
[JsonSerializable(typeof(ClientReleaseManifest))]
[JsonSerializable(typeof(PublishClientReleaseResponse))]

// MFA WebAuthn
[JsonSerializable(typeof(MfaWebAuthnBeginMessage))]
[JsonSerializable(typeof(MfaWebAuthnFinishMessage))]
[JsonSerializable(typeof(MfaWebAuthnOkMessage))]
[JsonSerializable(typeof(MfaWebAuthnFailMessage))]

// REST API DTOs
[JsonSerializable(typeof(KdfParams))]
[JsonSerializable(typeof(DeviceInfo))]
[JsonSerializable(typeof(SessionTokens))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResponse))]
[JsonSerializable(typeof(LoginBeginRequest))]
[JsonSerializable(typeof(LoginBeginResponse))]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(TokenRefreshRequest))]
[JsonSerializable(typeof(TotpBeginResponse))]
[JsonSerializable(typeof(TotpConfirmRequest))]
[JsonSerializable(typeof(TotpConfirmResponse))]
[JsonSerializable(typeof(TotpResetRequest))]
[JsonSerializable(typeof(EntraBindRequest))]
[JsonSerializable(typeof(EntraBindResponse))]
[JsonSerializable(typeof(InviteRequest))]
[JsonSerializable(typeof(InviteResponse))]
[JsonSerializable(typeof(VerifyEmailRequest))]
[JsonSerializable(typeof(OkResponse))]
[JsonSerializable(typeof(DirectoryResponse))]
[JsonSerializable(typeof(DirectoryUsersResponse))]
[JsonSerializable(typeof(DirectoryUserDto))]
[JsonSerializable(typeof(VaultMembersResponse))]
[JsonSerializable(typeof(VaultMemberDto))]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(SessionProfileResponse))]

// Integration help + JWKS endpoints
[JsonSerializable(typeof(IntegrationHelpDocument))]
[JsonSerializable(typeof(HelpTopic))]
[JsonSerializable(typeof(Jwk))]
[JsonSerializable(typeof(JwksResponse))]

// Client export audit
[JsonSerializable(typeof(ClientExportAuditRequest))]

// Admin web auth + dashboard API
[JsonSerializable(typeof(AdminSetupRequest))]
[JsonSerializable(typeof(AdminLoginRequest))]
[JsonSerializable(typeof(AdminMfaRequest))]
[JsonSerializable(typeof(AdminPasswordRequest))]
[JsonSerializable(typeof(AdminTotpConfirmRequest))]
[JsonSerializable(typeof(AdminSettingsRequest))]
[JsonSerializable(typeof(AdminInviteCreateRequest))]
[JsonSerializable(typeof(AdminOperatorCreateRequest))]
[JsonSerializable(typeof(AdminOperatorListResponse))]
[JsonSerializable(typeof(AdminOperatorDto))]
[JsonSerializable(typeof(AdminMeResponse))]
[JsonSerializable(typeof(AdminLoginResponse))]
[JsonSerializable(typeof(AdminStatsResponse))]
[JsonSerializable(typeof(AdminUserListResponse))]
[JsonSerializable(typeof(AdminUserDto))]
[JsonSerializable(typeof(AdminInviteListResponse))]
[JsonSerializable(typeof(AdminInviteDto))]
[JsonSerializable(typeof(AdminInviteCreatedResponse))]
[JsonSerializable(typeof(AdminDeviceListResponse))]
[JsonSerializable(typeof(AdminDeviceDto))]
[JsonSerializable(typeof(AdminVaultListResponse))]
[JsonSerializable(typeof(AdminVaultDto))]
[JsonSerializable(typeof(AdminAuditListResponse))]
[JsonSerializable(typeof(AdminAuditDto))]
[JsonSerializable(typeof(AdminSettingsResponse))]
[JsonSerializable(typeof(AdminUpdateInfoResponse))]
[JsonSerializable(typeof(AdminHubPullRequest))]
[JsonSerializable(typeof(AdminHubOfferDto))]
[JsonSerializable(typeof(AdminHubUpdateResponse))]
[JsonSerializable(typeof(AdminServerApplyResponse))]
[JsonSerializable(typeof(AdminTotpBeginResponse))]
[JsonSerializable(typeof(AdminRecoverUserResponse))]
[JsonSerializable(typeof(RecoveryEscrowRequest))]
public partial class ProtocolJsonContext : JsonSerializerContext;
