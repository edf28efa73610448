/*
 * Gives System.Text.Json compile-time type metadata for every JSON message and DTO in the
 * protocol, covering the WebSocket auth handshake, sync and catch-up, item history, vault sharing
 * and staged key rotation, flow control and errors, and the HTTP and admin request and response
 * bodies. The class is partial and empty because the source generator fills it with one
 * JsonTypeInfo property per listed root type; callers pass that metadata, or the context's
 * options, to JsonSerializer so both client and server read and write the same wire shape. A new
 * message type has to be added as a JsonSerializable attribute here, because serializing a type
 * through a context that has no metadata for it throws instead of falling back to reflection.
 */
using System.Text.Json.Serialization;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol;

// The options set the wire format for every listed type: SnakeCaseLower turns a property such as
// DeviceId into the key device_id. WhenWritingNull leaves null properties out of the JSON
// entirely, so any reader has to treat a missing key the same as null. Skip makes the reader
// ignore unknown keys, so a peer that sends newer fields does not break an older reader. Metadata
// mode generates only type metadata and no fast-path writers, which keeps both serialization and
// deserialization going through the same metadata-driven path.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VaultCursor))]
[JsonSerializable(typeof(AuthHelloMessage))]
[JsonSerializable(typeof(AuthChallengeMessage))]
[JsonSerializable(typeof(AuthResponseMessage))]
[JsonSerializable(typeof(AuthMfaNeededMessage))]
[JsonSerializable(typeof(MfaAssertion))]
[JsonSerializable(typeof(AuthOkMessage))]
[JsonSerializable(typeof(IdlePolicy))]
[JsonSerializable(typeof(DekWrap))]
[JsonSerializable(typeof(AuthFailMessage))]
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
// Item version history
[JsonSerializable(typeof(ItemHistoryQueryMessage))]
[JsonSerializable(typeof(ItemHistoryPageMessage))]
[JsonSerializable(typeof(ItemHistoryVersion))]
// Vault ops, member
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
// Flow control & error
[JsonSerializable(typeof(FlowControlMessage))]
[JsonSerializable(typeof(ErrorMessage))]
// Sync extras
[JsonSerializable(typeof(DeviceRevokeMessage))]
[JsonSerializable(typeof(PolicyPushMessage))]
[JsonSerializable(typeof(ClientUpdateAvailableMessage))]
[JsonSerializable(typeof(ClientReleaseManifest))]
[JsonSerializable(typeof(PublishClientReleaseResponse))]
[JsonSerializable(typeof(MfaWebAuthnBeginMessage))]
[JsonSerializable(typeof(MfaWebAuthnFinishMessage))]
[JsonSerializable(typeof(MfaWebAuthnOkMessage))]
[JsonSerializable(typeof(MfaWebAuthnFailMessage))]
// HTTP-only DTOs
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
[JsonSerializable(typeof(IntegrationHelpDocument))]
[JsonSerializable(typeof(HelpTopic))]
[JsonSerializable(typeof(Jwk))]
[JsonSerializable(typeof(JwksResponse))]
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
public partial class ProtocolJsonContext : JsonSerializerContext
{
}
