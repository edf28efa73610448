/*
 * Builds the setup-help model that tells a Windows client how to reach this org server, and
 * renders it as HTML. CreateProbe fills only the registration mode, its hint, the Entra
 * identifiers and an escrow key, and leaves ServerUrl, WebsocketUrl and Topics at their defaults.
 * Create instead normalises a public base URL, derives the WebSocket URL from it and builds the
 * topic list. ToHtml and ToPublicHtml produce markup and pass every inserted value through
 * HtmlEncode. Every mode-dependent method first runs the mode through NormalizeMode, so null,
 * blank or unknown modes all behave as "invite".
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrera.Passwords.Shared;

/// <summary>Static help for connecting the Windows client to this org server (no secrets).</summary>
public static class IntegrationHelp
{
    /// <summary>
    /// CreateProbe and Create both use this as the document title. ToHtml then shows it in both the
    /// page title and the h1.
    /// </summary>
    public const string Title = "Set up SecurePassword";

    /// <summary>
    /// Builds a document with no server URL and no topics, so ToHtml on its result shows only the
    /// heading lines and the registration hint. With no arguments the mode is "invite" and Entra
    /// unlock is allowed.
    /// </summary>
    public static IntegrationHelpDocument CreateProbe(
        string? registrationMode = null,
        string? entraTenantId = null,
        string? entraClientId = null,
        bool allowEntraUnlock = true,
        byte[]? escrowPublicKey = null)
    {
        // The mode is normalised once and used for both the stored mode and its hint, so the two
        // always agree.
        var mode = NormalizeMode(registrationMode);
        // The escrow key is kept only when it is exactly 32 bytes. A null key, or a key of 31 or
        // 33 bytes, leaves EscrowPublicKey null. Blank Entra identifiers become null rather than
        // empty strings.
        return new IntegrationHelpDocument
        {
            Title = Title,
            Product = "SecurePassword",
            Version = ProductInfo.Version,
            RegistrationMode = mode,
            RegistrationHint = RegistrationHint(mode),
            EntraTenantId = NullIfEmpty(entraTenantId),
            EntraClientId = NullIfEmpty(entraClientId),
            AllowEntraUnlock = allowEntraUnlock,
            EscrowPublicKey = escrowPublicKey is { Length: 32 } ? escrowPublicKey : null,
        };
    }

    /// <summary>
    /// A non-blank value is trimmed, so "  abc " becomes "abc". An empty string, an all-whitespace
    /// string and null all become null.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Small landing page when clients call the server root by mistake.</summary>
    public static string ToPublicHtml()
    {
        // The text is fixed, but it is still encoded, so the landing page follows the same
        // escaping as ToHtml.
        var title = HtmlEncode("SecurePassword");
        // In a $$ raw string, double braces are the interpolation holes. The single braces of the
        // inline CSS therefore stay literal text.
        return
            $$"""
            <!DOCTYPE html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><link rel="icon" href="/favicon.ico" sizes="any"><link rel="icon" href="/favicon.svg" type="image/svg+xml"><link rel="apple-touch-icon" href="/apple-touch-icon.png"><title>{{title}}</title><style>body{font-family:Segoe UI,system-ui,sans-serif;max-width:28rem;margin:12vh auto;padding:0 1.25rem;color:#1b1b1b;line-height:1.45;text-align:center}h1{color:#2b7cb0;font-size:1.7rem;margin-bottom:0.35rem}p{opacity:0.9}a.btn{display:inline-block;margin-top:1.25rem;background:#2b7cb0;color:#fff;text-decoration:none;padding:0.6rem 1.1rem;border-radius:6px}a.btn:hover{background:#246a96}</style></head><body><h1>{{title}}</h1><p>Self-hosted password manager.</p><p><a class="btn" href="/admin">Admin sign in</a></p></body></html>
            """;
    }

    /// <summary>Builds help content; <paramref name="publicBaseUrl"/> is the browser origin of this org server.</summary>
    public static IntegrationHelpDocument Create(string? publicBaseUrl = null, string? registrationMode = null)
    {
        // Null here means there is no usable origin. WebsocketUrl then stays null, ToHtml omits
        // both URL lines, and Topics uses its fallback origin in the step text.
        string? serverUrl = null;
        // The blank check runs first, so OrgServerUrl.TryNormalize is never called with a blank
        // value. Its error output is discarded: a rejected URL just leaves the document without a
        // server URL.
        if (!string.IsNullOrWhiteSpace(publicBaseUrl) &&
            OrgServerUrl.TryNormalize(publicBaseUrl, out var normalized, out _))
        {
            serverUrl = normalized;
        }

        // The mode is normalised before use, so the stored mode, the hint and the first-account
        // topic all see the same value.
        var mode = NormalizeMode(registrationMode);
        // Unlike CreateProbe, this leaves the Entra fields and EscrowPublicKey at their defaults.
        // AllowEntraUnlock therefore stays true from its property initialiser.
        return new IntegrationHelpDocument
        {
            Title = Title,
            Product = "SecurePassword",
            Version = ProductInfo.Version,
            ServerUrl = serverUrl,
            WebsocketUrl = serverUrl is null ? null : OrgServerUrl.ToWebSocketUrl(serverUrl),
            RegistrationMode = mode,
            RegistrationHint = RegistrationHint(mode),
            Topics = Topics(serverUrl, mode),
        };
    }

    /// <summary>
    /// Renders the help document as a full HTML page. Every value taken from the document is
    /// escaped with HtmlEncode before it goes into markup.
    /// </summary>
    public static string ToHtml(IntegrationHelpDocument document)
    {
        // A null document throws ArgumentNullException. Null fields inside the document are
        // handled by the blank checks and by HtmlEncode instead.
        ArgumentNullException.ThrowIfNull(document);
        // Topics are rendered in list order. Each becomes a section with a heading, a summary
        // paragraph and an ordered list with one item per step. An empty Topics list yields no
        // sections.
        var sections = new StringBuilder();
        foreach (var topic in document.Topics)
        {
            // The topic Id becomes the section's id attribute, so it is encoded too. HtmlEncode
            // escapes double quotes, so an Id cannot close the attribute early.
            sections.Append("<section id=\"").Append(HtmlEncode(topic.Id)).Append("\">");
            sections.Append("<h2>").Append(HtmlEncode(topic.Title)).Append("</h2>");
            sections.Append("<p>").Append(HtmlEncode(topic.Summary)).Append("</p><ol>");
            // Each step is escaped on its own. Characters such as backslashes and arrows pass
            // through unchanged; only the five HTML special characters are altered.
            foreach (var step in topic.Steps)
                sections.Append("<li>").Append(HtmlEncode(step)).Append("</li>");
            sections.Append("</ol></section>");
        }

        // Each optional line is an empty string when its value is null or whitespace. A probe
        // document therefore renders with no server or WebSocket line.
        var serverLine = string.IsNullOrWhiteSpace(document.ServerUrl)
            ? ""
            : $"<p class=\"meta\">Org server: <code>{HtmlEncode(document.ServerUrl)}</code></p>";
        var wsLine = string.IsNullOrWhiteSpace(document.WebsocketUrl)
            ? ""
            : $"<p class=\"meta\">Sync WebSocket: <code>{HtmlEncode(document.WebsocketUrl)}</code></p>";
        var regLine = string.IsNullOrWhiteSpace(document.RegistrationHint)
            ? ""
            : $"<p class=\"hint\">{HtmlEncode(document.RegistrationHint)}</p>";

        // Only the prebuilt lines and the sections are inserted without encoding, because their
        // contents were already encoded above. Every document field placed directly in this
        // template is wrapped in HtmlEncode.
        return
            $$"""
            <!DOCTYPE html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1"><link rel="icon" href="/favicon.ico" sizes="any"><link rel="icon" href="/favicon.svg" type="image/svg+xml"><link rel="apple-touch-icon" href="/apple-touch-icon.png"><title>{{HtmlEncode(document.Title)}}</title><style>body{font-family:Segoe UI,system-ui,sans-serif;max-width:40rem;margin:2rem auto;padding:0 1.25rem;color:#1b1b1b;line-height:1.45}h1{color:#2b7cb0;font-size:1.6rem}h2{font-size:1.15rem;margin-top:1.75rem}code{background:#f3f6f8;padding:0.1rem 0.35rem;border-radius:3px}.meta{opacity:0.85}.hint{background:#eef6fb;border-left:4px solid #2b7cb0;padding:0.75rem 1rem}ol{padding-left:1.25rem}li{margin:0.35rem 0}</style></head><body><h1>{{HtmlEncode(document.Title)}}</h1><p>{{HtmlEncode(document.Product)}} {{HtmlEncode(document.Version)}} — self-hosted password manager. This page is safe to open in a browser; it never shows vault secrets.</p>{{serverLine}}{{wsLine}}{{regLine}}{{sections}}</body></html>
            """;
    }

    /// <summary>
    /// The mode goes through NormalizeMode first, so " OPEN " gets the "open" text. Both "invite"
    /// and any unrecognised mode fall to the default arm's invite-only text.
    /// </summary>
    public static string RegistrationHint(string? registrationMode) =>
        NormalizeMode(registrationMode) switch
        {
            "open" =>
                "This server allows new accounts. After you save the org URL in the Windows client, register with your work email.",
            "closed" =>
                "Registration is closed. No new vaults can be created until an administrator changes the registration mode.",
            "entra_only" =>
                "Save this server URL, then Sign in with Microsoft. Anyone in this org’s Entra tenant can create a vault. No invite.",
            "entra_group" =>
                "Save this server URL, then Sign in with Microsoft. Only people in this org’s Entra group can create a vault. No invite.",
            "invite_entra" =>
                "An administrator emails a download link. Install the Windows client and sign in with Microsoft using that work email. No invite token.",
            _ =>
                "This server is invite-only. Ask a team owner for an invite token, then open the Windows client and save this org URL. An invite token is only used when Microsoft sign-in is not.",
        };

    /// <summary>
    /// True only for the normalised "invite" mode, which includes null and unknown input.
    /// "invite_entra" is a separate mode and returns false.
    /// </summary>
    public static bool RequiresInvite(string? registrationMode) =>
        NormalizeMode(registrationMode) == "invite";

    /// <summary>
    /// True for the three Entra modes. "open", "closed", and anything that normalises to "invite"
    /// return false.
    /// </summary>
    public static bool RequiresMicrosoft(string? registrationMode)
    {
        var mode = NormalizeMode(registrationMode);
        return mode is "entra_only" or "invite_entra" or "entra_group";
    }

    /// <summary>
    /// False only for "closed". Every other mode, including "open" and the Entra modes, counts as
    /// accepting invites, so this is broader than RequiresInvite.
    /// </summary>
    public static bool AcceptsInvites(string? registrationMode) =>
        NormalizeMode(registrationMode) != "closed";

    /// <summary>
    /// Maps any input to one of six known modes. For example, null becomes "invite", " Entra_Group
    /// " becomes "entra_group", and "sso" falls back to "invite".
    /// </summary>
    public static string NormalizeMode(string? registrationMode)
    {
        // A null mode is replaced with "invite" before Trim is called, so a null argument never
        // throws.
        var mode = (registrationMode ?? "invite").Trim().ToLowerInvariant();
        return mode is "open" or "closed" or "entra_only" or "entra_group" or "invite" or "invite_entra"
            ? mode
            : "invite";
    }

    /// <summary>
    /// Builds the nine help topics in the order ToHtml renders them. Only two parts vary: the
    /// origin appears in the connect-client steps, and the mode's hint is the first first-account
    /// step. All other text is fixed.
    /// </summary>
    private static List<HelpTopic> Topics(string? origin, string mode)
    {
        // With no normalised origin, the step text still shows a complete example URL instead of
        // an empty string.
        var server = origin ?? "https://vault.example";
        // The collection expression creates a new list and new HelpTopic objects on every call. A
        // caller can change the returned topics without affecting later documents.
        return
        [
            new HelpTopic
            {
                // Each Id becomes the HTML id of its section in ToHtml, so Ids must stay unique
                // across topics for the page anchors to be distinct.
                Id = "connect-client",
                Title = "Connect the Windows client",
                Summary =
                    "Each PC needs the signed client MSI and this org’s server URL. The vault on the PC stays encrypted even if the server is offline.",
                Steps =
                [
                    $"Install the Windows client from {server}/install (no admin sign-in) or from your IT portal. Use the machine-wide installer (Program Files) so elevated Windows logon dialogs can be filled.",
                    $"Open SecurePassword. On first run, paste the org server URL: {server}",
                    "Click Save server URL (it also tests the connection). If this org uses Microsoft, sign in with Microsoft — no invite token. An invite token is only required when Microsoft is not used.",
                    "Leave the URL as https:// (the client converts it to a wss:// sync connection for you).",
                ],
            },
            new HelpTopic
            {
                Id = "first-account",
                Title = "Create or join an account",
                Summary =
                    "The org server never receives your master password. The first vault on a PC is created when you register or restore this device.",
                Steps =
                [
                    RegistrationHint(mode),
                    "Choose a master password of at least 12 characters (15 or more is recommended) that you do not use anywhere else. It unlocks the local vault when the network is down.",
                    "Optional: enable Windows Hello on this PC, and Sign in with Microsoft if your org uses Entra ID.",
                    "Save the recovery key when it is shown. It unlocks this PC if Hello or Microsoft sign-in is missing. Org admins can also reveal an escrowed copy from Admin → Users (audited).",
                ],
            },
            new HelpTopic
            {
                Id = "save-and-fill",
                Title = "Save and fill a username and password",
                Summary =
                    "Capture from the login window, then fill or copy back. Websites need the SecurePassword browser extension.",
                Steps =
                [
                    "Unlock SecurePassword and click + New.",
                    "Open the website or Windows app login. For Chrome, Edge, or Firefox, install the SecurePassword extension first.",
                    "Click Identify on screen, then click the username box and the password box in the other window.",
                    "If a field is missed, click Capture username or Capture password and click that box only. You can still type values by hand.",
                    "Click Save. Websites are stored as https://… so the extension fills that exact site. Windows apps are linked to the program (.exe). Generate, next to the password, creates a random password. The one-time code box takes a base32 secret or an otpauth link and shows the current code.",
                    "To sign in later on a website: click the shield in the username or password box, pick the login if several match that exact site, and confirm the desktop overlay. On a Windows app, click the password box and choose Fill. Copy username / Copy password still paste.",
                    "On the vault list, each login has Copy user and Copy password. The clipboard clears after 30 seconds.",
                    "Move on a login chooses another folder or another vault you can write. A folder move keeps that login's history. A vault move copies the current login and removes it from the original vault.",
                    "Use Search this vault (Ctrl+F) to find logins in the selected vault and folder by title, username, URL, notes, tags, or custom fields.",
                ],
            },
            new HelpTopic
            {
                Id = "browser-fill",
                Title = "Fill websites (Chrome, Edge, Firefox)",
                Summary =
                    "Websites are filled only by the browser extension. The Windows overlay never types into Chrome, Edge, Firefox, or WebView2.",
                Steps =
                [
                    "Keep SecurePassword running (tray icon). The machine-wide install registers the native messaging host for Chrome, Edge, and Firefox.",
                    "Install the SecurePassword extension. On a PC joined to Active Directory, run the SecurePassword Browser Extension installer, then close and reopen Chrome or Edge. Otherwise open the extensions page, turn on Developer mode, choose Load unpacked, and select the Browser\\chrome folder in the SecurePassword install folder (C:\\Program Files\\MelreraPasswords\\Browser\\chrome). Firefox uses Browser\\firefox in that same folder.",
                    "New entry → Identify on screen, then click the username box and the password box on the site (extension required). That origin is what the extension fills.",
                    "Unlock the vault and open the site. A shield appears in the username or password box when a saved login matches that exact origin. Click the shield. One login fills immediately; several open a list so you can pick the username. Confirm the desktop overlay and the extension enters the username and password. Ctrl+Shift+U does the same, and so does the toolbar popup and the right-click menu Fill username and password.",
                    "Submit the login form, or press Enter in the password box, and SecurePassword asks on this PC before it saves or updates that login. Generate on the entry, or Generate password in the extension, creates the password here and asks once before saving. A one-time code can be stored on the entry and filled with Fill one-time code after the desktop confirm.",
                    "If the extension says the native host is missing, repair the client MSI or run the native host with --register as Administrator. The step-by-step install is in Add the Chrome or Edge extension.",
                ],
            },
            new HelpTopic
            {
                Id = "chrome-extension",
                Title = "Add the Chrome or Edge extension",
                Summary =
                    "On a PC joined to Active Directory, the SecurePassword Browser Extension installer adds the extension to Chrome and Edge. Load unpacked remains available. The password stays on this PC until you confirm the desktop window.",
                Steps =
                [
                    "Install the machine-wide SecurePassword client and unlock the vault once. That registers the native host com.melrera.passwords.",
                    "In the Windows app, choose the puzzle icon on the vault header, or Open extension folder on this page. File Explorer opens the Chrome and Edge folder.",
                    "Run the SecurePassword Browser Extension installer. On a PC joined to Active Directory it adds the extension to Chrome and Edge. Close and reopen the browser. If the extension does not appear, continue with Load unpacked below.",
                    "Open Chrome and go to chrome://extensions.",
                    "Turn on Developer mode.",
                    "Click Load unpacked.",
                    "Select the folder C:\\Program Files\\MelreraPasswords\\Browser\\chrome.",
                    "The extension id is EXTENSION_ID_PLACEHOLDER. Pin SecurePassword from the extensions menu so the toolbar button stays visible.",
                    "In Microsoft Edge, open edge://extensions, turn on Developer mode, click Load unpacked, and select the same folder.",
                    "In Firefox, open about:debugging#/runtime/this-firefox, click Load Temporary Add-on, and select manifest.json in C:\\Program Files\\MelreraPasswords\\Browser\\firefox. The id is melrera-passwords@example.com. Load it again after Firefox restarts.",
                    "Unlock SecurePassword and open a site that has a saved login. A shield appears in the username or password box when that exact origin matches.",
                    "Click the shield, press Ctrl+Shift+U, or open the toolbar popup. One login fills after you confirm the desktop window. Several logins open a list.",
                    "Right-click a field for Fill username and password, Fill username, Fill password, or Fill one-time code. The one-time code is entered only after the desktop confirm.",
                    "To save a login from the page, submit the form or press Enter in the password box. SecurePassword asks on the desktop before it writes the login. Clicking the password box does not save it.",
                    "Generate password in the toolbar popup, or Generate on the entry, creates a password on this PC, asks once, and saves the login. Use Copy on the entry to read a generated password.",
                    "If the extension says the native host is missing, click reload on chrome://extensions. If it is still missing, repair the client install or run the native host with --register as Administrator.",
                ],
            },
            new HelpTopic
            {
                Id = "windows-fill",
                Title = "Fill Windows apps",
                Summary =
                    "Native Win32, WPF, and WinUI logon dialogs use a click-to-confirm overlay. Elevated (UAC) dialogs need the signed Program Files install.",
                Steps =
                [
                    "The MSI adds Start Menu and desktop shortcuts. Closing the window hides it in the tray; Exit from the tray icon quits.",
                    "The client starts with Windows and stays in the tray so it can see password fields. Open Settings to turn off Start with Windows.",
                    "New entry or Edit on a saved login. Identify on screen, then click the app username and password boxes. That stores the .exe so fill can put username and password in those fields. History on a login shows earlier versions and can restore one.",
                    "Focus a desktop app username or password field. Confirm the overlay — the client never fills a browser that way.",
                    "If the overlay is annoying, turn off Watch Windows login fields in Settings. Browser fill still uses the extension.",
                    "For UAC / High integrity dialogs, confirm the app is installed under Program Files and Authenticode-signed (uiAccess).",
                    "Unmatched apps: copy from the vault window instead of expecting autofill.",
                ],
            },
            new HelpTopic
            {
                Id = "unlock",
                Title = "Unlock this PC",
                Summary = "Unlock is local. The org server is not required to read or fill saved items.",
                Steps =
                [
                    "Master password: always available for the vault on this device.",
                    "Windows Hello: enable it after the first password unlock on a TPM PC. Hello is bound to this device.",
                    "Microsoft Entra ID: Sign in with Microsoft after your admin binds Entra. A device wrap still lives on this PC.",
                    "Ctrl+Alt+L or idle lock (default 5 minutes) locks the vault. Unlock again to keep filling.",
                ],
            },
            new HelpTopic
            {
                Id = "updates",
                Title = "Updates",
                Summary =
                    "Client updates come from your org server. The org web app can update itself from Melrera Hub.",
                Steps =
                [
                    "Keep the org server URL saved. The client checks that server for a newer signed MSI.",
                    "The client downloads an update in the background. The update service installs it when you choose Relaunch, without an administrator prompt. Your local vault stays in %LOCALAPPDATA%\\MelreraPasswords\\.",
                    "On the org host, Admin → Updates → Update this web app pulls the signed server package from Melrera Hub and replaces the running files (config and keys stay). First install still uses the server MSI.",
                ],
            },
            new HelpTopic
            {
                Id = "import-export",
                Title = "Import and export KeePass / Password Safe",
                Summary =
                    "Move existing vaults in on this PC. The org server never sees the XML or the passwords — import writes sealed items into your local vault, then syncs ciphertext.",
                Steps =
                [
                    "KeePass: File → Export → KeePass XML (2.x). Do not leave field values protected. .kdbx files are not opened directly.",
                    "Password Safe: File → Export To → XML. .psafe3 files are not opened directly. CSV from either tool also works.",
                    "Unlock SecurePassword, click Import, and choose the XML or CSV. KeePass groups become folders; custom fields, tags, expiry dates, and one-time secrets are kept. Entries land in the selected vault and sync when the org server is reachable.",
                    "Export writes an encrypted .rbpx file (Argon2id + XChaCha20-Poly1305). Choose a passphrase of at least 12 characters. Cleartext XML is not written.",
                ],
            },
        ];
    }

    /// <summary>
    /// Escapes the five characters that are special in HTML text and in quoted attributes. Null or
    /// empty input returns an empty string, so optional fields can be passed in directly.
    /// </summary>
    internal static string HtmlEncode(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "";
        // Ampersands must be replaced first; otherwise the entities produced by the later
        // replacements would be escaped again. Example: a<b & 'c' becomes a&lt;b &amp;
        // &#39;c&#39;.
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&#39;", StringComparison.Ordinal);
    }
}
