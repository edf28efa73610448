using System.Text;

namespace Melrera.Passwords.Shared;

/// <summary>
/// The exact bytes behind the server's detached release-manifest signature.
/// </summary>
public static class ClientReleaseSigning
{
    public static byte[] ManifestBytes(string version, ReadOnlySpan<byte> sha256, bool mandatory, string minVersion)
    {
        // Field order, the "|" separators and lower-case hex must match the signer byte for byte.
        // Only version is trimmed, and minVersion is used exactly as given.
        var line = "melrera/v1/client-release|" + version.Trim() + "|" + Convert.ToHexString(sha256).ToLowerInvariant()
                 + "|" + (mandatory ? "1" : "0") + "|" + minVersion;
        return Encoding.UTF8.GetBytes(line);
    }
}
