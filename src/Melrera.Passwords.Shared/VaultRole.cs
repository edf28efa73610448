/*
 * Declares four vault roles, numbered 0 through 3 in declaration order.
 */
namespace Melrera.Passwords.Shared;

public enum VaultRole
{
    Read,
    Write,
    Admin,
    Owner
}
