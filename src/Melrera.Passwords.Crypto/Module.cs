/*
 * Exposes the module's name as a public string constant.
 */
namespace Melrera.Passwords.Crypto;

public static class Module
{
    public const string Name = "Melrera.Passwords.Crypto";
}
