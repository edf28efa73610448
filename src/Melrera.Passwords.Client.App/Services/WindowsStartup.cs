using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Optional launch-at-sign-in, never forced. HKCU\...\Run is registered as the signed-in user.
/// A pre-rename "Melrera Passwords" value is removed whenever the entry is written or cleared.
/// </summary>
public interface IWindowsStartup
{
    void Apply(bool enabled);
}

internal sealed class RegistryWindowsStartup : IWindowsStartup
{
    public static readonly RegistryWindowsStartup Instance = new();

    public const string ValueName = "SecurePassword";
    public const string LegacyValueName = "Melrera Passwords";
    public const string Argument = "--autostart";
    public const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Matches the exact argument, ignoring case.
    /// </summary>
    public static bool IsAutostart(IEnumerable<string> args)
        => args.Any(a => string.Equals(a, Argument, StringComparison.OrdinalIgnoreCase));

    /// <summary>The Run-key value: the client exe, quoted, marked as an autostart launch.</summary>
    public static string Command(string exePath) => $"\"{exePath}\" {Argument}";

    /// <summary>Registers or removes the per-user Run entry; registering is a no-op where there is no exe path.</summary>
    public void Apply(bool enabled)
    {
        try
        {
            // CreateSubKey opens the Run key, creating it if it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(RunSubKey, writable: true);
            if (key == null)
                return;
            if (!enabled)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
                return;
            }
            var exePath = Environment.ProcessPath;
            // Without a process path, existing entries, including the legacy one, are left
            // untouched.
            if (string.IsNullOrWhiteSpace(exePath))
                return;
            key.SetValue(ValueName, Command(exePath), RegistryValueKind.String);
            // The legacy value is removed only after the new value was written; if SetValue
            // throws, it stays.
            key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
        }
        catch (Exception)
        {
            // Startup registration is best-effort; never let it fail the settings save.
        }
    }
}
