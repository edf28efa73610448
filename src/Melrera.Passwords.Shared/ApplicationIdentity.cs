using System.Security.Cryptography;
using System.Text;

namespace Melrera.Passwords.Shared;

/// <summary>
/// Canonicalisers v1. Each returns the <b>exact bytes</b> that feed <c>AppFp</c>.
/// </summary>
public static class ApplicationIdentity
{
    /// <summary>Web origin: <c>web:&lt;scheme&gt;://&lt;host&gt;[:&lt;port&gt;]</c>. No trailing slash.</summary>
    public static string Canonicalize(Uri webOrigin) => CanonicalizeWeb(webOrigin);

    /// <summary>Web origin from a string. Throws <see cref="ArgumentException"/> on a relative URL or empty
    /// host.</summary>
    public static string CanonicalizeWeb(string origin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(origin);
        // Relative or unparsable strings never reach the Uri overload, so callers get a single
        // error type.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) throw new ArgumentException("Web origin must be an absolute URI.", nameof(origin));
        return CanonicalizeWeb(u);
    }

    /// <summary>
    /// Web origin. Scheme and host are lower-cased. <b>Default ports are always omitted</b>: 80 for HTTP,
    /// 443 for HTTPS.
    /// </summary>
    public static string CanonicalizeWeb(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri) throw new ArgumentException("Web origin must be an absolute URI.", nameof(uri));
        var scheme = uri.Scheme.ToLowerInvariant();
        // IdnHost yields the punycode form, so Unicode and ASCII spellings of a host give the same
        // fingerprint.
        var host = uri.IdnHost.ToLowerInvariant();
        if (string.IsNullOrEmpty(host)) throw new ArgumentException("Web origin host is empty.", nameof(uri));
        // IdnHost drops the brackets of an IPv6 literal; they are put back so the port suffix
        // stays unambiguous.
        if (uri.HostNameType == UriHostNameType.IPv6) host = $"[{host}]";
        var isDefault = scheme == "https" && (uri.IsDefaultPort || uri.Port == 443)
                     || scheme == "http"  && (uri.IsDefaultPort || uri.Port == 80);
        return isDefault ? $"web:{scheme}://{host}" : $"web:{scheme}://{host}:{uri.Port}";
    }

    /// <summary>
    /// Windows process. <b>Unsigned fallback</b>: <c>win:path:&lt;sha256(lower-cased normalised path)&gt;</c>.
    /// Forward slashes are normalised to backslashes.
    /// </summary>
    public static string CanonicalizeWin32Unsigned(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Only case and slash direction are normalised; "C:/App/x.exe" and "c:\app\x.exe" match,
        // but relative segments or different drive forms do not.
        var norm = path.Replace('/', '\\').ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(norm));
        return "win:path:" + Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Windows process. <b>Signed preferred</b>:
    /// <c>win:pub:&lt;sha256(leaf cert DER)&gt;:&lt;PRODUCTNAME&gt;:&lt;EXENAME&gt;</c>
    /// — <c>PRODUCTNAME</c> and <c>EXENAME</c> are lower-cased.
    /// </summary>
    public static string CanonicalizeWin32Signed(ReadOnlySpan<byte> certDer, string productName, string exeName)
    {
        ArgumentNullException.ThrowIfNull(productName);
        ArgumentNullException.ThrowIfNull(exeName);
        // Without a certificate the signed form has nothing to bind to, so callers must use the
        // unsigned fallback instead.
        if (certDer.IsEmpty) throw new ArgumentException("Authenticode certificate DER is required.", nameof(certDer));
        var hash = SHA256.HashData(certDer);
        // Product and exe names are joined raw, so a colon inside either can make two different
        // triples produce the same string.
        return "win:pub:" + Convert.ToHexString(hash).ToLowerInvariant()
             + ":" + productName.ToLowerInvariant() + ":" + exeName.ToLowerInvariant();
    }

    /// <summary>Windows UWP/MSIX: <c>uwp:&lt;lower-cased package family name&gt;</c>.</summary>
    public static string CanonicalizeUwp(string packageFamilyName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageFamilyName);
        return "uwp:" + packageFamilyName.ToLowerInvariant();
    }
}
