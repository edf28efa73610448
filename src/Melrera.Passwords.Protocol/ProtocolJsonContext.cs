/*
 * Builds a compile-time System.Text.Json serializer context for the protocol's messages and DTOs.
 * These cover the auth handshake, sync, vault lifecycle and key rotation, MFA, and user- and
 * admin-facing REST payloads. The source generator fills in the partial class. It emits a static
 * Default instance plus one JsonTypeInfo property per registered type, such as
 * Default.AuthHelloMessage. Callers pass these to JsonSerializer so that messages are converted
 * without runtime reflection. Every type is serialized under the one set of naming and
 * null-handling options declared here. Each registered type therefore has the same JSON shape
 * wherever this context is used.
 */
using System.Text.Json.Serialization;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol;

// These options apply to every registered type. Snake-case lower naming turns a property such as
// VaultId into "vault_id", so renaming a C# property changes its JSON key. WhenWritingNull leaves
// out null properties on output, and a reader sees each missing key as its default value. Skipping
// unmapped members makes reading ignore keys with no matching property instead of failing.
// Metadata mode generates only type contracts, not fast-path writers. A new message type needs its
// own JsonSerializable line below, because the context holds no metadata for types that are
// neither listed nor reachable from a listed type.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata
)]
// Auth handshake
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
[JsonSerializable(typeof(VaultCursor))]
[JsonSerializable(typeof(SyncAckMessage))]
[JsonSerializable(typeof(SyncConflict))]
[JsonSerializable(typeof(Checkpoint))]
[JsonSerializable(typeof(SyncCompleteMessage))]
[JsonSerializable(typeof(SyncHead))]
[JsonSerializable(typeof(ItemHistoryQueryMessage))]
[JsonSerializable(typeof(ItemHistoryPageMessage))]
[JsonSerializable(typeof(ItemHistoryVersion))]

// Admin vault lifecycle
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
[JsonSerializable(typeof(FlowControlMessage))]
[JsonSerializable(typeof(ErrorMessage))]
[JsonSerializable(typeof(DeviceRevokeMessage))]
[JsonSerializable(typeof(PolicyPushMessage))]
[JsonSerializable(typeof(ClientUpdateAvailableMessage))]
[JsonSerializable(typeof(ClientReleaseManifest))]
[JsonSerializable(typeof(PublishClientReleaseResponse))]
[JsonSerializable(typeof(MfaWebAuthnBeginMessage))]
[JsonSerializable(typeof(MfaWebAuthnFinishMessage))]
[JsonSerializable(typeof(MfaWebAuthnOkMessage))]
[JsonSerializable(typeof(MfaWebAuthnFailMessage))]

// REST DTOs
[JsonSerializable(typeof(KdfParams))]
[JsonSerializable(typeof(DeviceInfo))]
[JsonSerializable(typeof(SessionTokens))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResponse))]
[JsonSerializable(typeof(LoginBeginRequest))]
[JsonSerializable(typeof(LoginBeginResponse))]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(TokenRefreshRequest))]
[JsonSerializable(typeof(TokenRefreshResponse))]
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
[JsonSerializable(typeof(IntegrationHelpDocument))]
[JsonSerializable(typeof(HelpTopic))]
[JsonSerializable(typeof(Jwk))]
[JsonSerializable(typeof(JwksResponse))]
// Admin server REST DTOs
[JsonSerializable(typeof(ClientExportAuditRequest))]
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
