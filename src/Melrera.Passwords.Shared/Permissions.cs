/*
 * Maps vault roles to capability checks and to the lowercase wire strings read, write, admin and
 * owner, converting both ways; TryParse reports unknown text, while Parse and ToWire throw.
 */
using System;

namespace Melrera.Passwords.Shared;

public static class Permissions
{
    public const string Read = "read";
    public const string Write = "write";
    public const string Admin = "admin";
    public const string Owner = "owner";

    /// <summary>
    /// Every role can read, so the argument is ignored.
    /// </summary>
    public static bool CanRead(VaultRole role) => true;
    public static bool CanWrite(VaultRole role) => role is VaultRole.Owner or VaultRole.Admin or VaultRole.Write;
    public static bool CanManageMembers(VaultRole role) => role is VaultRole.Owner or VaultRole.Admin;
    public static bool CanRotateDek(VaultRole role) => role is VaultRole.Owner or VaultRole.Admin;
    public static bool CanDeleteVault(VaultRole role) => role == VaultRole.Owner;

    /// <summary>
    /// Throws for any value outside the four named roles, such as a cast integer.
    /// </summary>
    public static string ToWire(VaultRole role) => role switch
    {
        VaultRole.Read => Read,
        VaultRole.Write => Write,
        VaultRole.Admin => Admin,
        VaultRole.Owner => Owner,
        _ => throw new ArgumentOutOfRangeException(nameof(role)),
    };

    public static bool TryParse(string? value, out VaultRole role)
    {
        // Matching is exact and case-sensitive, so "Read" or null returns false.
        switch (value)
        {
            case Read: role = VaultRole.Read; return true;
            case Write: role = VaultRole.Write; return true;
            case Admin: role = VaultRole.Admin; return true;
            case Owner: role = VaultRole.Owner; return true;
            default:
                // On failure role is Read, the role the checks above grant the least.
                role = VaultRole.Read;
                return false;
        }
    }

    public static VaultRole Parse(string? value)
    {
        if (TryParse(value, out var role))
            return role;
        throw new ArgumentException($"Unknown vault role '{value}'.", nameof(value));
    }
}
