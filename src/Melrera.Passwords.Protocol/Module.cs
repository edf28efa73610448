/*
 * Exposes the protocol assembly's name as one compile-time constant.
 */
namespace Melrera.Passwords.Protocol;

public static class Module
{
    public const string Name = "Melrera.Passwords.Protocol";
}
