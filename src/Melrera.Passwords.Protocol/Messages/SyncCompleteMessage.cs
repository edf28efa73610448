/*
 * Control message reporting a vault's revision plus an optional list of item heads.
 */
using Melrera.Passwords.Protocol;

namespace Melrera.Passwords.Protocol.Messages;

public sealed class SyncCompleteMessage : IControlMessage
{
    public Guid VaultId { get; set; }
    public ulong Revision { get; set; }
    public List<SyncHead>? Heads { get; set; }
    /// <summary>
    /// Nothing here derives this flag from Heads, so readers must check both.
    /// </summary>
    public bool HeadsOmitted { get; set; }
}
