using System.IO;
using System.Text.Json;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Loads and saves <see cref="ClientSettingsDocument"/> as <c>settings.json</c> under the store root
/// (by default <see cref="UserStoreLayout.DefaultRoot"/>), and turns the org policy into Entra
/// options.
/// </summary>
public static class ClientSettings
{
    public const string FileName = "settings.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public static string PathFor(string? root = null)
        => Path.Combine(string.IsNullOrWhiteSpace(root) ? UserStoreLayout.DefaultRoot : root, FileName);

    /// <summary>A missing or unreadable file gives a fresh document with every choice unset.</summary>
    public static ClientSettingsDocument Load(string? root = null)
    {
        try
        {
            return JsonSerializer.Deserialize<ClientSettingsDocument>(File.ReadAllText(PathFor(root)), Json)
                ?? new ClientSettingsDocument();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ClientSettingsDocument();
        }
    }

    public static void Save(ClientSettingsDocument document, string? root = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var path = PathFor(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(document, Json));
    }

    /// <summary>Takes the org policy from the server's help document: registration mode, Entra and escrow key.</summary>
    public static void ApplyHelp(ClientSettingsDocument document, IntegrationHelpDocument help)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(help);
        document.RegistrationMode = IntegrationHelp.NormalizeMode(help.RegistrationMode);
        document.EntraTenantId = help.EntraTenantId;
        document.EntraClientId = help.EntraClientId;
        document.AllowEntraUnlock = help.AllowEntraUnlock;
        document.EscrowPublicKey = help.EscrowPublicKey;
    }

    /// <summary>
    /// Null unless the org configured Entra for the client: a GUID tenant and a client id. Sign-in
    /// windows are owned by the app's window.
    /// </summary>
    public static EntraClientOptions? ToEntraOptions(ClientSettingsDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!Guid.TryParse(document.EntraTenantId, out var tenant) || string.IsNullOrWhiteSpace(document.EntraClientId))
            return null;
        return new EntraClientOptions
        {
            ClientId = document.EntraClientId.Trim(),
            TenantId = tenant,
            ParentWindow = WpfOwnerWindow.TryGetHandle,
            AllowUnlock = document.AllowEntraUnlockEnabled,
        };
    }

    /// <summary>
    /// Fetches the configured server's <c>/v1/help</c> and stores its org policy. Waits at most the
    /// probe's timeout; false when no server is set, it can't be reached or it sends no help.
    /// </summary>
    public static bool TryRefreshFromServer(string? root = null)
    {
        var document = Load(root);
        if (string.IsNullOrWhiteSpace(document.ServerUrl))
            return false;
        try
        {
            var result = Task.Run(() => HttpOrgServerProbe.Instance.ProbeAsync(document.ServerUrl)).GetAwaiter().GetResult();
            if (result.Help is null)
                return false;
            ApplyHelp(document, result.Help);
            Save(document, root);
            return true;
        }
        catch (Exception)
        {
            // Offline start: the stored policy stays in force.
            return false;
        }
    }
}
