/*
 * Compile-time System.Text.Json metadata for every message and DTO type that the password
 * protocol, auth, sync, vault, MFA and admin endpoints exchange as JSON, so that they serialize
 * without runtime reflection. Each JsonSerializable attribute below registers one type with the
 * source generator. The generator fills in the rest of this partial class, which code then passes
 * to JsonSerializer or to JsonSerializerOptions.TypeInfoResolver. The options attribute at the end
 * sets one wire format for all the types listed here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol;

// Serializing or deserializing through this context requires a JsonSerializable entry for each
// type handed directly to the serializer; a type that is not registered, whether listed here or
// reached through a registered type's properties, cannot be resolved and the serializer throws
// NotSupportedException. SnakeCaseLower maps a property named SessionTokens to the JSON key
// session_tokens. WhenWritingNull leaves null properties out of the output instead of writing
// null. UnmappedMemberHandling.Skip ignores JSON keys that have no matching property, so a newer
// peer can send extra fields without breaking deserialization. Metadata mode generates type
// metadata only, not fast-path serializers.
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
[JsonSerializable(typeof(IntegrationHelpDocument))] // DTO lives in Shared
[JsonSerializable(typeof(HelpTopic))]               // DTO lives in Shared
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
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
public partial class ProtocolJsonContext : JsonSerializerContext
{
}
