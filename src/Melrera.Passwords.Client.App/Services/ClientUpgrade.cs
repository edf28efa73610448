namespace Melrera.Passwords.Client.App.Services;

/// <summary>Where this client is installed, for shortcuts and updates.</summary>
internal static class ClientUpgrade
{
    /// <summary>The running client executable; null when the process path is unknown.</summary>
    public static string? InstallExePath() => Environment.ProcessPath;
}
