/*
 * Holds the two wire strings for a vault's kind: personal or team.
 */
namespace Melrera.Passwords.Protocol.Messages;

/// <summary>VaultCreate.Kind wire values (docs/sync.md#vault-access).</summary>
public static class VaultKinds
{
    public const string Personal = "personal";
    public const string Team = "team";
}
