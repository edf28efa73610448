/*
 * Declares the one compile-time JSON context through which the protocol library's socket messages,
 * REST bodies and operator-console types are serialized, with a single set of options applied to
 * every listed type. Callers hand this context, or one of its generated type-info properties, to
 * JsonSerializer, so type metadata comes from build-time code instead of reflection. Because the
 * options are fixed here, changing naming or null handling changes the wire format of every
 * registered type at once, on both ends of any exchange that uses this context. The class body is
 * empty because the source generator completes the partial declaration.
 */
using System.Text.Json.Serialization;

using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

/// <summary>
/// Source-generated JSON metadata for the protocol library. Required when
/// PublishAot=true: reflection-based serialization is trim-incompatible, so
/// every protocol type that crosses the wire has to be enumerated here for the
/// generator to emit per-type (de)serializer code at build time.
///
/// New message types added later MUST be registered here too, or
/// JsonSerializer.Serialize<T> will throw NotSupportedException under Native AOT.
/// </summary>

namespace Melrera.Passwords.Protocol
{
	// SnakeCaseLower writes a property such as DeviceId as "device_id" and, since matching stays
	// case-sensitive by default, expects exactly that spelling on read. WhenWritingNull drops
	// null-valued properties from output, so the reader sees them as absent and keeps the member's
	// default. Skip ignores incoming JSON properties that have no matching member instead of
	// throwing, so a peer that sends extra fields does not break deserialization. Metadata mode
	// emits JsonTypeInfo usable for both reading and writing, whereas the fast-path Serialization
	// mode can only write.
	[JsonSourceGenerationOptions(
		PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
		GenerationMode = JsonSourceGenerationMode.Metadata)]
	[JsonSerializable(typeof(VaultCursor))]

	// auth framing
	[JsonSerializable(typeof(AuthHelloMessage))]
	[JsonSerializable(typeof(AuthChallengeMessage))]
	[JsonSerializable(typeof(AuthResponseMessage))]
	[JsonSerializable(typeof(AuthMfaNeededMessage))]
	[JsonSerializable(typeof(MfaAssertion))]
	[JsonSerializable(typeof(AuthOkMessage))]
	[JsonSerializable(typeof(IdlePolicy))]
	[JsonSerializable(typeof(DekWrap))]
	[JsonSerializable(typeof(AuthFailMessage))]

	// sync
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

	// per-entity version history
	[JsonSerializable(typeof(ItemHistoryQueryMessage))]
	[JsonSerializable(typeof(ItemHistoryPageMessage))]
	[JsonSerializable(typeof(ItemHistoryVersion))]

	// vault metadata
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

	// control
	[JsonSerializable(typeof(FlowControlMessage))]
	[JsonSerializable(typeof(ErrorMessage))]
	[JsonSerializable(typeof(DeviceRevokeMessage))]
	[JsonSerializable(typeof(PolicyPushMessage))]

	// client-update flow
	[JsonSerializable(typeof(ClientUpdateAvailableMessage))]
	[JsonSerializable(typeof(ClientReleaseManifest))]
	[JsonSerializable(typeof(PublishClientReleaseResponse))]

	// webauthn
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

	// Integration help / graph-schema document. Lives in the shared assembly, but
	// is serialized with this context, so it has to be registered here or AOT
	// JSON serialization throws at runtime.
	[JsonSerializable(typeof(IntegrationHelpDocument))]
	[JsonSerializable(typeof(HelpTopic))]

	// JWKS — public JSON Web Key Set. Register both the wrapper and the leaf.
	[JsonSerializable(typeof(Jwk))]
	[JsonSerializable(typeof(JwksResponse))]

	// audit export
	[JsonSerializable(typeof(ClientExportAuditRequest))]

	// Operator console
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
	public partial class ProtocolJsonContext : JsonSerializerContext { }
}
