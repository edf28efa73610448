/*
 * Supplies fixed product identifiers plus version helpers. Version reads the running application's
 * version. TryNormalizeReleaseVersion pulls a major.minor.patch string out of free text such as an
 * installer file name. Compare and IsNewer order two version strings numerically. Extraction runs
 * through TryReadVersion and TryReadInt, while comparison uses the looser Parse, which tolerates
 * missing or non-numeric parts.
 */
using System.Reflection;

namespace Melrera.Passwords.Shared;

public static class ProductInfo
{
    public const string Name = "SecurePassword";
    public const string Manufacturer = "Melrera Technology";
    public const string Domain = "vault-portal.example";
    public const string Origin = $"https://{Domain}";
    public const string NativeMessagingHost = "com.melrera.passwords";
    public const string ChromeExtensionId = "YOUR_CHROME_EXTENSION_ID";
    public const string FirefoxExtensionId = "melrera-passwords@example.com";

    public static string Version
    {
        get
        {
            // Prefers the informational version and drops build metadata after '+', so
            // "1.4.2+abc123" returns "1.4.2".
            var informational = Assembly.GetEntryAssembly()?
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                var metadataIndex = informational.IndexOf('+');
                return metadataIndex < 0 ? informational : informational[..metadataIndex];
            }

            // Falls back to the assembly version's first three parts, or "0.0.0" when there is no
            // entry assembly.
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            return version is null
                ? "0.0.0"
                : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public static bool IsNewer(string candidate, string current)
        => Compare(candidate, current) > 0;

    public static bool TryNormalizeReleaseVersion(string? value, out string version)
    {
        version = "";
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var text = value.Trim();
        // Strips an .msi extension, so "SecurePassword-2.5.1.msi" ends up yielding "2.5.1".
        if (text.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            text = text[..^4];

        string? found = null;
        // Every match overwrites found, so the last version in the text wins: "v1.0 build 3.4"
        // gives "3.4.0". A digit that starts no valid version is skipped one character at a time.
        for (var i = 0; i < text.Length; i++)
        {
            if (!char.IsAsciiDigit(text[i]))
                continue;
            if (!TryReadVersion(text, i, out var candidate, out var end))
                continue;
            found = candidate;
            // Jumps past the consumed text; the loop's increment then lands on the first character
            // after the match.
            i = end - 1;
        }

        if (found is null)
            return false;
        version = found;
        return true;
    }

    public static int Compare(string? left, string? right)
    {
        var a = Parse(left);
        var b = Parse(right);
        // Prerelease and metadata suffixes are ignored, so "1.2.3-beta" compares equal to "1.2.3";
        // null or blank counts as 0.0.0.
        var major = a.major.CompareTo(b.major);
        if (major != 0) return major;
        var minor = a.minor.CompareTo(b.minor);
        if (minor != 0) return minor;
        return a.patch.CompareTo(b.patch);
    }

    private static bool TryReadVersion(string text, int start, out string version, out int end)
    {
        version = "";
        end = start;
        var index = start;
        // Requires digits, a dot and more digits; the patch is optional and defaults to 0.
        if (!TryReadInt(text, ref index, out var major) || index >= text.Length || text[index] != '.')
            return false;
        index++;
        if (!TryReadInt(text, ref index, out var minor))
            return false;

        var patch = 0;
        if (index < text.Length && text[index] == '.')
        {
            // Reads the patch on a copy of the index so a trailing dot without digits stays
            // unconsumed: "2.5." yields "2.5.0" with end at that dot.
            var save = index + 1;
            if (TryReadInt(text, ref save, out var candidatePatch))
            {
                patch = candidatePatch;
                index = save;
            }
        }

        // All-zero matches such as "0.0" are rejected, and the caller keeps scanning.
        if (major == 0 && minor == 0 && patch == 0)
            return false;

        version = $"{major}.{minor}.{patch}";
        end = index;
        return true;
    }

    private static bool TryReadInt(string text, ref int index, out int value)
    {
        value = 0;
        if (index >= text.Length || !char.IsAsciiDigit(text[index]))
            return false;
        var start = index;
        // The index moves past the whole digit run even when int.TryParse then fails, for example
        // on a value above int.MaxValue.
        while (index < text.Length && char.IsAsciiDigit(text[index]))
            index++;
        return int.TryParse(text.AsSpan(start, index - start), out value);
    }

    private static (int major, int minor, int patch) Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (0, 0, 0);

        var text = value.Trim().AsSpan();
        var metadata = text.IndexOf('+');
        if (metadata >= 0)
            text = text[..metadata];
        var pre = text.IndexOf('-');
        if (pre >= 0)
            text = text[..pre];

        // Parts that are missing or not integers become 0, so "2.x" parses as (2, 0, 0).
        var parts = text.ToString().Split('.');
        return (
            parts.Length > 0 && int.TryParse(parts[0], out var major) ? major : 0,
            parts.Length > 1 && int.TryParse(parts[1], out var minor) ? minor : 0,
            parts.Length > 2 && int.TryParse(parts[2], out var patch) ? patch : 0
        );
    }
}
