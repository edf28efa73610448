namespace Melrera.Passwords.Shared;

/// <summary>Normalizes an org server URL so the browser extension and Windows client use the exact same origin.</summary>
public static class OrgServerUrl
{
    /// <summary>
    /// Appended to the authority when building the sync URL.
    /// </summary>
    public const string WebSocketPath = "/v1/ws";
    public const string AdminPath = "/admin";

    /// <summary>
    /// Accepts <c>https://</c> (preferred). Plain <c>http://</c> is allowed only for this device (loopback), not for normal org hosts.
    /// Returns an origin with no trailing slash, e.g. <c>https://vault.example</c>.
    /// </summary>
    public static bool TryNormalize(string? input, out string origin, out string error)
    {
        // The out values are set to empty before any return, so callers never read unassigned
        // data.
        origin = "";
        error = "";
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Enter an https:// org server URL.";
            return false;
        }

        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri))
        {
            error = "Enter an https:// org server URL.";
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            error = "Do not include a username or password in the server URL.";
            return false;
        }

        // wss and ws are accepted as input and mapped back to https and http below. Any other
        // scheme is rejected.
        bool? httpsScheme = uri.Scheme switch
        {
            "https" or "wss" => true,
            "http" or "ws" => false,
            _ => null,
        };

        if (httpsScheme is null)
        {
            error = "Use https:// (or wss://) for the org server.";
            return false;
        }

        if (!httpsScheme.Value && !IsLoopback(uri))
        {
            error = "Use https:// except when the server is on this PC (localhost).";
            return false;
        }

        if (string.IsNullOrWhiteSpace(uri.IdnHost) && string.IsNullOrWhiteSpace(uri.Host))
        {
            error = "Enter a host name, for example https://vault.example.";
            return false;
        }

        var builder = new UriBuilder
        {
            Scheme = httpsScheme.Value ? "https" : "http",
            Host = string.IsNullOrWhiteSpace(uri.IdnHost) ? uri.Host : uri.IdnHost,
            Port = uri.IsDefaultPort ? -1 : uri.Port,
            Path = "",
            Query = "",
            Fragment = "",
        };
        origin = builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }

    /// <summary>Converts a normalized org origin to a sync WebSocket service origin.</summary>
    public static string ToWebSocketUrl(string origin)
    {
        // Normalizes again so any accepted form works as input. Invalid input gives "", not an
        // exception.
        if (!TryNormalize(origin, out var normalized, out _))
            return "";
        var uri = new Uri(normalized);
        return (uri.Scheme == "https" ? "wss" : "ws") + "://" + uri.Authority + WebSocketPath;
    }

    /// <summary>Web app location for this org (same host as sync).</summary>
    public static string ToAdminUrl(string origin)
    {
        if (!TryNormalize(origin, out var normalized, out _))
            return "";
        // Invalid input gives "" instead of a bare "/admin".
        return normalized + AdminPath;
    }

    /// <summary>
    /// Uri.IsLoopback handles most cases; the string checks also match these host spellings. Throws
    /// on a null uri.
    /// </summary>
    public static bool IsLoopback(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (uri.IsLoopback)
            return true;
        var host = uri.Host;
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "[::1]", StringComparison.OrdinalIgnoreCase);
    }
}
