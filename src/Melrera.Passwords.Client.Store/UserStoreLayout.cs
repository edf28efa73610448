using System.IO;

namespace Melrera.Passwords.Client.Store;

/// <summary>
/// Where one user's local store lives: a folder named after the user id under the store root,
/// holding the encrypted database and the sidecar files.
/// </summary>
public sealed class UserStoreLayout
{
    public UserStoreLayout(Guid userId, string root)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        UserId = userId;
        UserDirectory = Path.Combine(root, userId.ToString());
    }

    /// <summary>%LOCALAPPDATA%\MelreraPasswords on Windows.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelreraPasswords");

    public Guid UserId { get; }

    public string UserDirectory { get; }

    public string DatabasePath => Path.Combine(UserDirectory, "vault.db");

    public string DeviceJsonPath => Path.Combine(UserDirectory, "device.json");

    public string DeviceWrapPath => Path.Combine(UserDirectory, "device.wrap");

    public string AusWrapPath => Path.Combine(UserDirectory, "aus.wrap");

    public string HelloPath => Path.Combine(UserDirectory, "hello.ngc");

    public string EntraPath => Path.Combine(UserDirectory, "entra.wrap");
}
