namespace Melrera.Passwords.Shared;

/// <summary>
/// Client versions as the protocol carries them. A packed version is a uint: major in the top
/// byte, minor in the next, patch in the low 16 bits, so packed values compare like versions.
/// </summary>
public static class ProtocolCompatibility
{
    /// <summary>The oldest client the protocol accepts: 1.0.0.</summary>
    public const uint MinClientVersion = 1u << 24;

    /// <summary>This build's version, major.minor.build (see <see cref="ProductInfo.Version"/>).</summary>
    public static string CurrentClientVersionString => ProductInfo.Version;

    /// <summary>For example 0x01020003 gives "1.2.3".</summary>
    public static string Uint32ToVersion(uint version)
        => $"{version >> 24}.{(version >> 16) & 0xFF}.{version & 0xFFFF}";

    /// <summary>Client colour theme names as the server stores them.</summary>
    public static class ClientColorThemes
    {
        public const string Graphite = "graphite";
    }
}
