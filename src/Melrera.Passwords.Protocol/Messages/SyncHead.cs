/*
 * Pairs an item ID with a revision; required makes object initializers set both.
 */
namespace Melrera.Passwords.Protocol.Messages;

public sealed class SyncHead
{
    public required Guid ItemId { get; set; }
    public required ulong Revision { get; set; }
}
