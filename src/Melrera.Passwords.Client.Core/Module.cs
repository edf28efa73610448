/*
 * Holds the module's name as a compile-time string constant.
 */
namespace Melrera.Passwords.Client.Core;

public static class Module
{
    public const string Name = "Melrera.Passwords.Client.Core";
}
