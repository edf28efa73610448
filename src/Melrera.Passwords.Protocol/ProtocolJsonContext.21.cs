#pragma warning disable CS8618
using System.Text.Json;
using System.Text.Json.Serialization;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol;

// These options apply to every listed type. SnakeCaseLower maps a property named AccessToken to
// "access_token", so both ends must share this context or the same policy. WhenWritingNull leaves
// null properties out of the output, so a reader sees the key as missing, not as null. Skip means
// unknown JSON properties are ignored on read, so extra fields from a peer do not make
// deserialization fail. Metadata mode generates type metadata only and no fast-path writer. A new
// message type needs its own JsonSerializable entry here unless it is reached through a property
// of a type already listed.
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
[JsonSerializable(typeof(ItemHistoryQueryMessage))]
[JsonSerializable(typeof(ItemHistoryPageMessage))]
[JsonSerializable(typeof(ItemHistoryVersion))]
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
#pragma warning restore CS8618
