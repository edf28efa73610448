/*
 * On Windows, replaces a file's access list with one that grants full access only to the current
 * user's SID and blocks inherited entries; on other systems it does nothing.
 * TryRestrictToCurrentUser is the entry point and swallows every failure, so callers never see an
 * error and the file keeps its inherited permissions. RestrictWindows builds the descriptor from
 * an SDDL string through advapi32 and releases it with LocalFree.
 */
using System.Runtime.InteropServices;

namespace Melrera.Passwords.Client.Store;

/// <summary>Windows-only hardening for per-user vault sidecars (best-effort).</summary>
internal static class SidecarAcl
{
    private const uint SddlRevision1 = 1;
    private const uint DaclSecurityInformation = 4;
    /// <summary>
    /// Combined with the DACL flag, this marks the new DACL as protected, so entries from the
    /// parent are not inherited.
    /// </summary>
    private const uint ProtectedDaclSecurityInformation = 0x80000000;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        string stringSecurityDescriptor,
        uint stringSDRevision,
        out IntPtr securityDescriptor,
        IntPtr securityDescriptorSize);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool SetFileSecurity(string fileName, uint securityInformation, IntPtr securityDescriptor);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr handle);

    public static void TryRestrictToCurrentUser(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            RestrictWindows(path);
        }
        catch
        {
            // Filesystem permissions remain inherited on failure.
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictWindows(string path)
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = identity.User;
        if (sid is null)
        {
            return;
        }

        // "D:" selects the DACL, "P" protects it from inheritance, and "(A;;FA;;;sid)" allows full
        // file access to that SID alone.
        var sddl = $"D:P(A;;FA;;;{sid.Value})";
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, SddlRevision1, out var securityDescriptor, IntPtr.Zero))
        {
            return;
        }

        try
        {
            // A false result is handled like any other failure: the file keeps its inherited
            // permissions.
            SetFileSecurity(path, DaclSecurityInformation | ProtectedDaclSecurityInformation, securityDescriptor);
        }
        finally
        {
            // The conversion call allocates the descriptor, so it must be released here even when
            // setting security fails.
            LocalFree(securityDescriptor);
        }
    }
}
