/*
 * Holds one compile-time constant naming this shared module.
 */
namespace Melrera.Passwords.Shared;

public static class Module
{
    public const string Name = "Melrera.Passwords.Shared";
}
