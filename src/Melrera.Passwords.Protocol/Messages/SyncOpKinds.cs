namespace Melrera.Passwords.Protocol.Messages;

/// <summary>SyncOp.Kind wire values (docs/sync.md#push), carried by SYNC_PUSH.</summary>
public static class SyncOpKinds
{
    /// <summary>
    /// Must stay equal to the matching CatchupEventKinds strings.
    /// </summary>
    public const string ItemPut = "item_put";
    public const string ItemDelete = "item_delete";
    public const string VaultCreate = "vault_create";
}
