using System.Text.Json.Serialization; using Melrera.Passwords.Shared; using Melrera.Passwords.Protocol.Messages; namespace Melrera.Passwords.Protocol; [JsonSourceGenerationOptions(PropertyNamingPolicy=JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull, UnmappedMemberHandling=JsonUnmappedMemberHandling.Skip, GenerationMode=JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(VaultCursor))]
[JsonSerializable(typeof(AuthHelloMessage))] [JsonSerializable(typeof(AuthChallengeMessage))] [JsonSerializable(typeof(AuthResponseMessage))] [JsonSerializable(typeof(AuthMfaNeededMessage))] [JsonSerializable(typeof(MfaAssertion))] [JsonSerializable(typeof(AuthOkMessage))] [JsonSerializable(typeof(IdlePolicy))] [JsonSerializable(typeof(DekWrap))] [JsonSerializable(typeof(AuthFailMessage))]
[JsonSerializable(typeof(SyncPullMessage))] [JsonSerializable(typeof(SyncPushMessage))] [JsonSerializable(typeof(SyncOp))] [JsonSerializable(typeof(SyncCatchupMessage))] [JsonSerializable(typeof(CatchupEvent))] [JsonSerializable(typeof(SyncAckMessage))] [JsonSerializable(typeof(SyncConflict))] [JsonSerializable(typeof(Checkpoint))] [JsonSerializable(typeof(SyncCompleteMessage))] [JsonSerializable(typeof(SyncHead))]
// V1.6 — per-item history.
[JsonSerializable(typeof(ItemHistoryQueryMessage))] [JsonSerializable(typeof(ItemHistoryPageMessage))] [JsonSerializable(typeof(ItemHistoryVersion))]
[JsonSerializable(typeof(VaultCreateMessage))] [JsonSerializable(typeof(VaultShareMessage))] [JsonSerializable(typeof(VaultRevokeMessage))] [JsonSerializable(typeof(VaultRotateBeginMessage))] [JsonSerializable(typeof(VaultRotateBeginAck))] [JsonSerializable(typeof(VaultRotateStageMessage))] [JsonSerializable(typeof(VaultRotateStageRow))] [JsonSerializable(typeof(VaultRotateStageAck))] [JsonSerializable(typeof(VaultRotateCommitMessage))] [JsonSerializable(typeof(VaultRotateAbortMessage))] [JsonSerializable(typeof(VaultMetaMessage))] [JsonSerializable(typeof(MemberWrap))]
[JsonSerializable(typeof(FlowControlMessage))] [JsonSerializable(typeof(ErrorMessage))] [JsonSerializable(typeof(DeviceRevokeMessage))] [JsonSerializable(typeof(PolicyPushMessage))] [JsonSerializable(typeof(ClientUpdateAvailableMessage))] [JsonSerializable(typeof(ClientReleaseManifest))] [JsonSerializable(typeof(PublishClientReleaseResponse))]
[JsonSerializable(typeof(MfaWebAuthnBeginMessage))] [JsonSerializable(typeof(MfaWebAuthnFinishMessage))] [JsonSerializable(typeof(MfaWebAuthnOkMessage))] [JsonSerializable(typeof(MfaWebAuthnFailMessage))]
// V1.8 multi-tenant: KDF + auth HTTP endpoints
[JsonSerializable(typeof(KdfParams))] [JsonSerializable(typeof(DeviceInfo))] [JsonSerializable(typeof(SessionTokens))] [JsonSerializable(typeof(RegisterRequest))] [JsonSerializable(typeof(RegisterResponse))] [JsonSerializable(typeof(LoginBeginRequest))] [JsonSerializable(typeof(LoginBeginResponse))] [JsonSerializable(typeof(EnrollRequest))] [JsonSerializable(typeof(TokenRefreshRequest))] [JsonSerializable(typeof(TotpBeginResponse))] [JsonSerializable(typeof(TotpConfirmRequest))] [JsonSerializable(typeof(TotpConfirmResponse))] [JsonSerializable(typeof(TotpResetRequest))] [JsonSerializable(typeof(EntraBindRequest))] [JsonSerializable(typeof(EntraBindResponse))] [JsonSerializable(typeof(InviteRequest))] [JsonSerializable(typeof(InviteResponse))] [JsonSerializable(typeof(VerifyEmailRequest))] [JsonSerializable(typeof(OkResponse))] [JsonSerializable(typeof(DirectoryResponse))] [JsonSerializable(typeof(DirectoryUsersResponse))] [JsonSerializable(typeof(DirectoryUserDto))] [JsonSerializable(typeof(VaultMembersResponse))] [JsonSerializable(typeof(VaultMemberDto))] [JsonSerializable(typeof(HealthResponse))] [JsonSerializable(typeof(SessionProfileResponse))]
[JsonSerializable(typeof(IntegrationHelpDocument))]  // walkthrough / API / HelpDocument
[JsonSerializable(typeof(HelpTopic))]                // help center content
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.Jwk))] [JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.JwksResponse))]
// V1.12 phase C: client-originated audit batch.
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ClientExportAuditRequest))]
// V1.12 phase A: first-run setup wizard + skinned admin sessions (the
// browser console no longer uses API_KEY). AdminMfaRequest covers both
// the step-up and the first-login second factor.
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminSetupRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminLoginRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminMfaRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminPasswordRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminTotpConfirmRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminSettingsRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteCreateRequest))]
// 11.36 phase L: operator management by a manager admin.
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminOperatorCreateRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminOperatorListResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminOperatorDto))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminMeResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminLoginResponse))]
// The skinned admin console's data contract (phase A types; new in
// phase B).
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminStatsResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminUserListResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminUserDto))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteListResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteDto))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteCreatedResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminDeviceListResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminDeviceDto))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminVaultListResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminVaultDto))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminAuditListResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminAuditDto))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminSettingsResponse))]
// The live hub-update channel (11.27): bridge lifecycle + the baked-in
// authenticated pull (artifacts can be large → chunked transfer encoding).
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminUpdateInfoResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminHubPullRequest))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminHubOfferDto))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminHubUpdateResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse))]
// RL10.2: admin step-up TOTP enrolment (this server's own TOTP — the operator
// account is local, owned by MELRERA-PASSWORDS even when pinned to an external identity).
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminTotpBeginResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse))]
[JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.RecoveryEscrowRequest))]
public partial class ProtocolJsonContext : JsonSerializerContext { }
