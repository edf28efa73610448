using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// A vault the signed-in member can open, as a dropdown entry: the personal vault (Id == Guid.Empty,
/// "personal") or one team vault (Id == the team vault id, "team") — the single vault list.
/// </summary>
public sealed class VaultChoice
{
    public VaultChoice(Guid vaultId, string name, string kind, string role = "owner")
    {
        VaultId = vaultId;
        Name = name;
        Kind = kind;
        // A null or empty role becomes "owner", so a personal vault built without a role still
        // reads as owner.
        Role = string.IsNullOrEmpty(role) ? "owner" : role;
    }

    public Guid VaultId { get; }

    public string Name { get; }

    /// <summary>"personal" or "team".</summary>
    public string Kind { get; }

    /// <summary>The member's effective <see cref="VaultRole"/> on this vault ("owner" for personal).</summary>
    public string Role { get; }

    /// <summary>Vault-dropdown label: the plain name, with a clear "(team)" suffix on team entries.</summary>
    public string Label => Kind == "team" ? Name + " (team)" : Name;

    /// <summary>
    /// Returning the label lets a plain combo box without a template show the same "(team)" suffix.
    /// </summary>
    public override string ToString() => Label;
}
