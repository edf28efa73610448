/*
 * Declares a compile-time System.Text.Json serializer context that covers the protocol's request,
 * response, message and data types, plus two help catalog types from the shared library. The class
 * is partial and empty because the System.Text.Json source generator completes it: it emits type
 * metadata for every type named in the attributes, so serialization through this context needs no
 * runtime reflection. Callers reach that metadata through the generated Default instance and its
 * per-type properties. The two namespace imports are needed because the listed types are declared
 * in the Messages and Shared namespaces.
 */
using System.Text.Json.Serialization;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol;

// These options apply to every listed type and to every nested type reached through them. Property
// names are converted to lowercase snake case, so a property named VaultId is read and written as
// vault_id. Properties whose value is null are left out of the output rather than written as null,
// so a reader must treat a missing key as null. JSON keys with no matching property are ignored on
// read instead of causing an error, which lets a peer send fields this side does not model. A type
// absent from this list gets no metadata from this context, so each new message type needs its own
// JsonSerializable line here.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
    // Metadata-only: emit serialization metadata, skip the per-property
    // serialization fast-path source.
    GenerationMode = JsonSourceGenerationMode.Metadata)]
// Protocol messages also include a few shared shapes (DeviceInfo,
// VaultCursor, SyncOp, etc.) that ride across envelopes. Each is annotated
// here once; STJ picks up nested object graphs automatically.
[JsonSerializable(typeof(AdminHubOfferDto))]
[JsonSerializable(typeof(AdminHubPullRequest))]
[JsonSerializable(typeof(AdminHubUpdateResponse))]
[JsonSerializable(typeof(AdminInviteCreateRequest))]
[JsonSerializable(typeof(AdminInviteCreatedResponse))]
[JsonSerializable(typeof(AdminInviteDto))]
[JsonSerializable(typeof(AdminInviteListResponse))]
[JsonSerializable(typeof(AdminLoginRequest))]
[JsonSerializable(typeof(AdminLoginResponse))]
[JsonSerializable(typeof(AdminMeResponse))]
[JsonSerializable(typeof(AdminMfaRequest))]
[JsonSerializable(typeof(AdminOperatorCreateRequest))]
[JsonSerializable(typeof(AdminOperatorDto))]
[JsonSerializable(typeof(AdminOperatorListResponse))]
[JsonSerializable(typeof(AdminPasswordRequest))]
[JsonSerializable(typeof(AdminRecoverUserResponse))]
[JsonSerializable(typeof(AdminServerApplyResponse))]
[JsonSerializable(typeof(AdminSettingsRequest))]
[JsonSerializable(typeof(AdminSettingsResponse))]
[JsonSerializable(typeof(AdminSetupRequest))]
[JsonSerializable(typeof(AdminStatsResponse))]
[JsonSerializable(typeof(AdminTotpBeginResponse))]
[JsonSerializable(typeof(AdminTotpConfirmRequest))]
[JsonSerializable(typeof(AdminAuditDto))]
[JsonSerializable(typeof(AdminAuditListResponse))]
[JsonSerializable(typeof(AdminDeviceDto))]
[JsonSerializable(typeof(AdminDeviceListResponse))]
[JsonSerializable(typeof(AdminUpdateInfoResponse))]
[JsonSerializable(typeof(AdminUserDto))]
[JsonSerializable(typeof(AdminUserListResponse))]
[JsonSerializable(typeof(AdminVaultDto))]
[JsonSerializable(typeof(AdminVaultListResponse))]
[JsonSerializable(typeof(AuthChallengeMessage))]
[JsonSerializable(typeof(AuthFailMessage))]
[JsonSerializable(typeof(AuthHelloMessage))]
[JsonSerializable(typeof(AuthMfaNeededMessage))]
[JsonSerializable(typeof(AuthOkMessage))]
[JsonSerializable(typeof(AuthResponseMessage))]
[JsonSerializable(typeof(CatchupEvent))]
[JsonSerializable(typeof(Checkpoint))]
[JsonSerializable(typeof(DekWrap))]
[JsonSerializable(typeof(DeviceInfo))]
[JsonSerializable(typeof(DeviceRevokeMessage))]
[JsonSerializable(typeof(DirectoryResponse))]
[JsonSerializable(typeof(DirectoryUserDto))]
[JsonSerializable(typeof(DirectoryUsersResponse))]
[JsonSerializable(typeof(ClientExportAuditRequest))]
[JsonSerializable(typeof(EnrollRequest))]
[JsonSerializable(typeof(EntraBindRequest))]
[JsonSerializable(typeof(EntraBindResponse))]
[JsonSerializable(typeof(ErrorMessage))]
[JsonSerializable(typeof(FlowControlMessage))]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(IdlePolicy))]
[JsonSerializable(typeof(InviteRequest))]
[JsonSerializable(typeof(InviteResponse))]
[JsonSerializable(typeof(ItemHistoryPageMessage))]
[JsonSerializable(typeof(ItemHistoryQueryMessage))]
[JsonSerializable(typeof(ItemHistoryVersion))]
[JsonSerializable(typeof(Jwk))]
[JsonSerializable(typeof(JwksResponse))]
[JsonSerializable(typeof(KdfParams))]
[JsonSerializable(typeof(LoginBeginRequest))]
[JsonSerializable(typeof(LoginBeginResponse))]
[JsonSerializable(typeof(MemberWrap))]
[JsonSerializable(typeof(MfaAssertion))]
[JsonSerializable(typeof(MfaWebAuthnBeginMessage))]
[JsonSerializable(typeof(MfaWebAuthnFailMessage))]
[JsonSerializable(typeof(MfaWebAuthnFinishMessage))]
[JsonSerializable(typeof(MfaWebAuthnOkMessage))]
[JsonSerializable(typeof(OkResponse))]
[JsonSerializable(typeof(PolicyPushMessage))]
[JsonSerializable(typeof(PublishClientReleaseResponse))]
[JsonSerializable(typeof(ClientReleaseManifest))]
[JsonSerializable(typeof(ClientUpdateAvailableMessage))]
[JsonSerializable(typeof(RecoveryEscrowRequest))]
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResponse))]
[JsonSerializable(typeof(SessionProfileResponse))]
[JsonSerializable(typeof(SessionTokens))]
[JsonSerializable(typeof(SyncAckMessage))]
[JsonSerializable(typeof(SyncCatchupMessage))]
[JsonSerializable(typeof(SyncCompleteMessage))]
[JsonSerializable(typeof(SyncConflict))]
[JsonSerializable(typeof(SyncHead))]
[JsonSerializable(typeof(SyncOp))]
[JsonSerializable(typeof(SyncPullMessage))]
[JsonSerializable(typeof(SyncPushMessage))]
[JsonSerializable(typeof(TokenRefreshRequest))]
[JsonSerializable(typeof(TotpBeginResponse))]
[JsonSerializable(typeof(TotpConfirmRequest))]
[JsonSerializable(typeof(TotpConfirmResponse))]
[JsonSerializable(typeof(TotpResetRequest))]
[JsonSerializable(typeof(VaultCreateMessage))]
[JsonSerializable(typeof(VaultCursor))]
[JsonSerializable(typeof(VaultMemberDto))]
[JsonSerializable(typeof(VaultMembersResponse))]
[JsonSerializable(typeof(VaultMetaMessage))]
[JsonSerializable(typeof(VaultRevokeMessage))]
[JsonSerializable(typeof(VaultRotateAbortMessage))]
[JsonSerializable(typeof(VaultRotateBeginAck))]
[JsonSerializable(typeof(VaultRotateBeginMessage))]
[JsonSerializable(typeof(VaultRotateCommitMessage))]
[JsonSerializable(typeof(VaultRotateStageAck))]
[JsonSerializable(typeof(VaultRotateStageMessage))]
[JsonSerializable(typeof(VaultRotateStageRow))]
[JsonSerializable(typeof(VaultShareMessage))]
[JsonSerializable(typeof(VerifyEmailRequest))]
// Help catalog shapes from the shared library.
[JsonSerializable(typeof(IntegrationHelpDocument))]
[JsonSerializable(typeof(HelpTopic))]
public partial class ProtocolJsonContext : JsonSerializerContext { }
