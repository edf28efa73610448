/*
 * Names the wire strings that a SYNC_CATCHUP event's Kind may carry.
 */
namespace Melrera.Passwords.Protocol.Messages;

/// <summary>CatchupEvent.Kind wire values (docs/sync.md#catch-up), carried by SYNC_CATCHUP.</summary>
public static class CatchupEventKinds
{
    /// <summary>
    /// ItemPut and ItemDelete match SyncOpKinds' strings, so a pushed op comes back in catch-up
    /// under the same kind.
    /// </summary>
    public const string ItemPut = "item_put";
    public const string ItemDelete = "item_delete";
    public const string DekWrap = "dek_wrap";
    public const string Rotated = "rotated";
    public const string Shared = "shared";
    public const string Revoked = "revoked";
    public const string Created = "created";
}
