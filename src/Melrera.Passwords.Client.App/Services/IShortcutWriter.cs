namespace Melrera.Passwords.Client.App.Services;

/// <summary>Writes a shell shortcut to a target with a working directory.</summary>
internal interface IShortcutWriter
{
    /// <summary>
    /// linkPath names the shortcut file; targetPath is what it launches.
    /// </summary>
    void Write(string linkPath, string targetPath, string workingDirectory);
}
