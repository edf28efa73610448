/*
 * Exposes the store module's name as a single string constant.
 */
namespace Melrera.Passwords.Client.Store
{
    /// <summary>Module marker.</summary>
    public static class Module
    {
        public const string Name = "Melrera.Passwords.Client.Store";
    }
}
