using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Melrera.Passwords.Protocol
{
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip, GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [System.Text.Json.Serialization.JsonSerializable(typeof(VaultCursor))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AuthHelloMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AuthChallengeMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AuthResponseMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AuthMfaNeededMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.MfaAssertion))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AuthOkMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.IdlePolicy))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.DekWrap))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AuthFailMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncPullMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncPushMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncOp))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncCatchupMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.CatchupEvent))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncAckMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncConflict))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.Checkpoint))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncCompleteMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SyncHead))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ItemHistoryQueryMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ItemHistoryPageMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ItemHistoryVersion))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultCreateMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultShareMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRevokeMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRotateBeginMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRotateBeginAck))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRotateStageMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRotateStageRow))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRotateStageAck))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRotateCommitMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultRotateAbortMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultMetaMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.MemberWrap))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.FlowControlMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ErrorMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.PolicyPushMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ClientUpdateAvailableMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ClientReleaseManifest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.PublishClientReleaseResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.MfaWebAuthnBeginMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.MfaWebAuthnFinishMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.MfaWebAuthnOkMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.MfaWebAuthnFailMessage))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.KdfParams))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.DeviceInfo))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SessionTokens))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.RegisterRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.RegisterResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.LoginBeginRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.LoginBeginResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.EnrollRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.TokenRefreshRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.TotpBeginResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.TotpConfirmRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.TotpConfirmResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.TotpResetRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.EntraBindRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.EntraBindResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.InviteRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.InviteResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VerifyEmailRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.OkResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.DirectoryResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.DirectoryUsersResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.DirectoryUserDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultMembersResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.VaultMemberDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.HealthResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.SessionProfileResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Shared.IntegrationHelpDocument))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Shared.HelpTopic))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.Jwk))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.JwksResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.ClientExportAuditRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminSetupRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminLoginRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminMfaRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminPasswordRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminTotpConfirmRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminSettingsRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteCreateRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminOperatorCreateRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminOperatorListResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminOperatorDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminMeResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminLoginResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminStatsResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminUserListResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminUserDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteListResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminInviteCreatedResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminDeviceListResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminDeviceDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminVaultListResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminVaultDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminAuditListResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminAuditDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminSettingsResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminUpdateInfoResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminHubPullRequest))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminHubOfferDto))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminHubUpdateResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminTotpBeginResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Melrera.Passwords.Protocol.Messages.RecoveryEscrowRequest))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "8.0.13.2707")]
    public partial class ProtocolJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        JsonTypeInfo global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(global::System.Boolean))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Boolean>))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(global::System.Byte[]))
            {
                return Create_ByteArray(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminAuditDto))
            {
                return Create_AdminAuditDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminAuditListResponse))
            {
                return Create_AdminAuditListResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminDeviceDto))
            {
                return Create_AdminDeviceDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminDeviceListResponse))
            {
                return Create_AdminDeviceListResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminHubOfferDto))
            {
                return Create_AdminHubOfferDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminHubPullRequest))
            {
                return Create_AdminHubPullRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminHubUpdateResponse))
            {
                return Create_AdminHubUpdateResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminInviteCreatedResponse))
            {
                return Create_AdminInviteCreatedResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminInviteCreateRequest))
            {
                return Create_AdminInviteCreateRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminInviteDto))
            {
                return Create_AdminInviteDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminInviteListResponse))
            {
                return Create_AdminInviteListResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest))
            {
                return Create_AdminLoginRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse))
            {
                return Create_AdminLoginResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminMeResponse))
            {
                return Create_AdminMeResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminMfaRequest))
            {
                return Create_AdminMfaRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminOperatorCreateRequest))
            {
                return Create_AdminOperatorCreateRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminOperatorDto))
            {
                return Create_AdminOperatorDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminOperatorListResponse))
            {
                return Create_AdminOperatorListResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest))
            {
                return Create_AdminPasswordRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse))
            {
                return Create_AdminRecoverUserResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse))
            {
                return Create_AdminServerApplyResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminSettingsRequest))
            {
                return Create_AdminSettingsRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminSettingsResponse))
            {
                return Create_AdminSettingsResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminSetupRequest))
            {
                return Create_AdminSetupRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse))
            {
                return Create_AdminStatsResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminTotpBeginResponse))
            {
                return Create_AdminTotpBeginResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminTotpConfirmRequest))
            {
                return Create_AdminTotpConfirmRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminUpdateInfoResponse))
            {
                return Create_AdminUpdateInfoResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminUserDto))
            {
                return Create_AdminUserDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminUserListResponse))
            {
                return Create_AdminUserListResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminVaultDto))
            {
                return Create_AdminVaultDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AdminVaultListResponse))
            {
                return Create_AdminVaultListResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AuthChallengeMessage))
            {
                return Create_AuthChallengeMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AuthFailMessage))
            {
                return Create_AuthFailMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AuthHelloMessage))
            {
                return Create_AuthHelloMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AuthMfaNeededMessage))
            {
                return Create_AuthMfaNeededMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AuthOkMessage))
            {
                return Create_AuthOkMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.AuthResponseMessage))
            {
                return Create_AuthResponseMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.CatchupEvent))
            {
                return Create_CatchupEvent(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.Checkpoint))
            {
                return Create_Checkpoint(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.ClientExportAuditRequest))
            {
                return Create_ClientExportAuditRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.ClientReleaseManifest))
            {
                return Create_ClientReleaseManifest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.ClientUpdateAvailableMessage))
            {
                return Create_ClientUpdateAvailableMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.DekWrap))
            {
                return Create_DekWrap(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.DeviceInfo))
            {
                return Create_DeviceInfo(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage))
            {
                return Create_DeviceRevokeMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryResponse))
            {
                return Create_DirectoryResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto))
            {
                return Create_DirectoryUserDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryUsersResponse))
            {
                return Create_DirectoryUsersResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.EnrollRequest))
            {
                return Create_EnrollRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.EntraBindRequest))
            {
                return Create_EntraBindRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.EntraBindResponse))
            {
                return Create_EntraBindResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.ErrorMessage))
            {
                return Create_ErrorMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.FlowControlMessage))
            {
                return Create_FlowControlMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.HealthResponse))
            {
                return Create_HealthResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.IdlePolicy))
            {
                return Create_IdlePolicy(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.InviteRequest))
            {
                return Create_InviteRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.InviteResponse))
            {
                return Create_InviteResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.ItemHistoryPageMessage))
            {
                return Create_ItemHistoryPageMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.ItemHistoryQueryMessage))
            {
                return Create_ItemHistoryQueryMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.ItemHistoryVersion))
            {
                return Create_ItemHistoryVersion(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.Jwk))
            {
                return Create_Jwk(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.JwksResponse))
            {
                return Create_JwksResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.KdfParams))
            {
                return Create_KdfParams(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.LoginBeginRequest))
            {
                return Create_LoginBeginRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.LoginBeginResponse))
            {
                return Create_LoginBeginResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.MemberWrap))
            {
                return Create_MemberWrap(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.MfaAssertion))
            {
                return Create_MfaAssertion(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.MfaWebAuthnBeginMessage))
            {
                return Create_MfaWebAuthnBeginMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.MfaWebAuthnFailMessage))
            {
                return Create_MfaWebAuthnFailMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.MfaWebAuthnFinishMessage))
            {
                return Create_MfaWebAuthnFinishMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.MfaWebAuthnOkMessage))
            {
                return Create_MfaWebAuthnOkMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.OkResponse))
            {
                return Create_OkResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.PolicyPushMessage))
            {
                return Create_PolicyPushMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.PublishClientReleaseResponse))
            {
                return Create_PublishClientReleaseResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.RecoveryEscrowRequest))
            {
                return Create_RecoveryEscrowRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.RegisterRequest))
            {
                return Create_RegisterRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.RegisterResponse))
            {
                return Create_RegisterResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SessionProfileResponse))
            {
                return Create_SessionProfileResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SessionTokens))
            {
                return Create_SessionTokens(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncAckMessage))
            {
                return Create_SyncAckMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncCatchupMessage))
            {
                return Create_SyncCatchupMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncCompleteMessage))
            {
                return Create_SyncCompleteMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncConflict))
            {
                return Create_SyncConflict(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncHead))
            {
                return Create_SyncHead(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncOp))
            {
                return Create_SyncOp(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncPullMessage))
            {
                return Create_SyncPullMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.SyncPushMessage))
            {
                return Create_SyncPushMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.TokenRefreshRequest))
            {
                return Create_TokenRefreshRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.TotpBeginResponse))
            {
                return Create_TotpBeginResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.TotpConfirmRequest))
            {
                return Create_TotpConfirmRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.TotpConfirmResponse))
            {
                return Create_TotpConfirmResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.TotpResetRequest))
            {
                return Create_TotpResetRequest(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultCreateMessage))
            {
                return Create_VaultCreateMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultMemberDto))
            {
                return Create_VaultMemberDto(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultMembersResponse))
            {
                return Create_VaultMembersResponse(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage))
            {
                return Create_VaultMetaMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage))
            {
                return Create_VaultRevokeMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRotateAbortMessage))
            {
                return Create_VaultRotateAbortMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRotateBeginAck))
            {
                return Create_VaultRotateBeginAck(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRotateBeginMessage))
            {
                return Create_VaultRotateBeginMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRotateCommitMessage))
            {
                return Create_VaultRotateCommitMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRotateStageAck))
            {
                return Create_VaultRotateStageAck(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRotateStageMessage))
            {
                return Create_VaultRotateStageMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultRotateStageRow))
            {
                return Create_VaultRotateStageRow(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VaultShareMessage))
            {
                return Create_VaultShareMessage(options);
            }

            if (type == typeof(global::Melrera.Passwords.Protocol.Messages.VerifyEmailRequest))
            {
                return Create_VerifyEmailRequest(options);
            }

            if (type == typeof(global::VaultCursor))
            {
                return Create_VaultCursor(options);
            }

            if (type == typeof(global::Melrera.Passwords.Shared.HelpTopic))
            {
                return Create_HelpTopic(options);
            }

            if (type == typeof(global::Melrera.Passwords.Shared.IntegrationHelpDocument))
            {
                return Create_IntegrationHelpDocument(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.AdminAuditDto>))
            {
                return Create_ListAdminAuditDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.AdminDeviceDto>))
            {
                return Create_ListAdminDeviceDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.AdminInviteDto>))
            {
                return Create_ListAdminInviteDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.AdminOperatorDto>))
            {
                return Create_ListAdminOperatorDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.AdminUserDto>))
            {
                return Create_ListAdminUserDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.AdminVaultDto>))
            {
                return Create_ListAdminVaultDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.CatchupEvent>))
            {
                return Create_ListCatchupEvent(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.DekWrap>))
            {
                return Create_ListDekWrap(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto>))
            {
                return Create_ListDirectoryUserDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.ItemHistoryVersion>))
            {
                return Create_ListItemHistoryVersion(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.Jwk>))
            {
                return Create_ListJwk(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.MemberWrap>))
            {
                return Create_ListMemberWrap(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.SyncConflict>))
            {
                return Create_ListSyncConflict(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.SyncHead>))
            {
                return Create_ListSyncHead(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.SyncOp>))
            {
                return Create_ListSyncOp(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.VaultMemberDto>))
            {
                return Create_ListVaultMemberDto(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Protocol.Messages.VaultRotateStageRow>))
            {
                return Create_ListVaultRotateStageRow(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::VaultCursor>))
            {
                return Create_ListVaultCursor(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::Melrera.Passwords.Shared.HelpTopic>))
            {
                return Create_ListHelpTopic(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::System.Guid>))
            {
                return Create_ListGuid(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::System.String>))
            {
                return Create_ListString(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.Nullable<global::System.DateTimeOffset>))
            {
                return Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Guid>))
            {
                return Create_NullableGuid(options);
            }

            if (type == typeof(global::System.Int32))
            {
                return Create_Int32(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Int32>))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(global::System.Int64))
            {
                return Create_Int64(options);
            }

            if (type == typeof(global::System.Nullable<global::System.Int64>))
            {
                return Create_NullableInt64(options);
            }

            if (type == typeof(global::System.String))
            {
                return Create_String(options);
            }

            if (type == typeof(global::System.UInt32))
            {
                return Create_UInt32(options);
            }

            if (type == typeof(global::System.UInt64))
            {
                return Create_UInt64(options);
            }

            return null;
        }
    }
}
