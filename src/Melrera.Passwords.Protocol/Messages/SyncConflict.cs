/*
 * Control message describing one encrypted item field, with its nonce and the revision observed
 * for that item.
 */
namespace Melrera.Passwords.Protocol.Messages;

public sealed class SyncConflict : IControlMessage
{
    public Guid ItemId { get; set; }
    public string FieldName { get; set; }
    public byte[] Ciphertext { get; set; }
    public byte[] Nonce { get; set; }
    public ulong ObservedRevision { get; set; }
}
