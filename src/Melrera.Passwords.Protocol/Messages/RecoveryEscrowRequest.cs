/*
 * Pairs a user ID with recovery escrow bytes, which default to empty rather than null.
 */
using System;

namespace Melrera.Passwords.Protocol.Messages;

public sealed class RecoveryEscrowRequest
{
    public Guid UserId { get; set; }
    public byte[] RecoveryEscrow { get; set; } = Array.Empty<byte>();
}
