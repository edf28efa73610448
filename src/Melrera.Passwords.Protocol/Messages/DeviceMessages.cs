/*
 * Payloads for revoking one device by id and for pushing a policy as JSON, with an optional
 * expected version and signature.
 */
namespace Melrera.Passwords.Protocol.Messages;

public sealed class DeviceRevokeMessage { public required Guid DeviceId { get; init; } }

public sealed class PolicyPushMessage
{
    public long? ExpectedPolicyVersion { get; set; }
    public required string PolicyJson { get; init; }
    public byte[]? PolicySig { get; set; }
}
