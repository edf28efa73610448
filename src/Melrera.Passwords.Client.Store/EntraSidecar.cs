/*
 * Stores one JSON document at a single path that describes a key reference (ksp and key name), a
 * wrapped value and a blob, together with device, oid, tid and client ids. Write validates before
 * serializing, and Read validates after deserializing, both through SidecarFile. An incomplete
 * file therefore raises InvalidDataException instead of returning default values.
 * ProtectionVersion is stored but never checked.
 */
using System.IO;
using System.Text.Json;

namespace Melrera.Passwords.Client.Store;

public sealed class EntraSidecarDocument
{
    public Guid DeviceId { get; set; }

    public Guid Oid { get; set; }

    public Guid Tid { get; set; }

    public int ProtectionVersion { get; set; }

    public string Ksp { get; set; } = "";

    public string NgcKeyName { get; set; } = "";

    public byte[] WrappedCk { get; set; } = Array.Empty<byte>();

    public byte[] Blob { get; set; } = Array.Empty<byte>();

    public string ClientId { get; set; } = "";
}

public sealed class EntraSidecar
{
    public EntraSidecar(UserStoreLayout layout)
        : this((layout ?? throw new ArgumentNullException(nameof(layout))).EntraPath)
    {
    }

    public EntraSidecar(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = path;
    }

    public string Path { get; }

    public bool Exists() => File.Exists(Path);

    public void Write(EntraSidecarDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Validate(document);
        SidecarFile.WriteJson(Path, document, StoreJsonContext.Default.EntraSidecarDocument);
    }

    public EntraSidecarDocument Read()
    {
        var document = SidecarFile.ReadJson(Path, StoreJsonContext.Default.EntraSidecarDocument);
        Validate(document);
        return document;
    }

    public void Delete() => SidecarFile.Delete(Path);

    private static void Validate(EntraSidecarDocument document)
    {
        // The comparison is exact and case-sensitive, so "PCP" is rejected, as is the empty string
        // left by a missing field.
        var kspValid = document.Ksp is "passport" or "pcp";
        if (!kspValid)
        {
            throw new InvalidDataException("entra.wrap ksp must be passport or pcp.");
        }

        if (string.IsNullOrWhiteSpace(document.NgcKeyName))
        {
            throw new InvalidDataException("entra.wrap ngc_key_name is required.");
        }

        // Empty arrays are the property defaults, so an absent or empty field in the JSON fails
        // here.
        if (document.WrappedCk.Length == 0 || document.Blob.Length == 0)
        {
            throw new InvalidDataException("entra.wrap wrapped_ck and blob are required.");
        }

        // All three ids must be set; any one of them equal to Guid.Empty rejects the whole
        // document.
        if (document.DeviceId == Guid.Empty || document.Oid == Guid.Empty || document.Tid == Guid.Empty)
        {
            throw new InvalidDataException("entra.wrap device_id, oid, and tid are required.");
        }

        if (string.IsNullOrWhiteSpace(document.ClientId))
        {
            throw new InvalidDataException("entra.wrap client_id is required.");
        }
    }
}
