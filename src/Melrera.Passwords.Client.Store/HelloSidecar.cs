/*
 * Keeps a JSON document at one path with the same key-reference fields as the Entra sidecar, plus
 * a device id, an optional canary hash and optional KDF settings. It follows the same pattern:
 * validate then write, read then validate, with SidecarFile handling I/O and permissions. Unlike
 * the Entra document, it needs no oid, tid or client id.
 */
using System.IO;
using System.Text.Json;

namespace Melrera.Passwords.Client.Store;

public sealed class HelloSidecarDocument
{
    /// <summary>
    /// Nullable and never validated, so a document without this field reads back with null.
    /// </summary>
    public byte[]? CanaryPkHash { get; set; }

    public Guid DeviceId { get; set; }

    /// <summary>
    /// Also optional; a null Kdf passes Validate and is returned as null.
    /// </summary>
    public StoreKdfParams? Kdf { get; set; }

    public int ProtectionVersion { get; set; }

    public string Ksp { get; set; } = "";

    public string NgcKeyName { get; set; } = "";

    public byte[] WrappedCk { get; set; } = Array.Empty<byte>();

    public byte[] Blob { get; set; } = Array.Empty<byte>();
}

public sealed class HelloSidecar
{
    public HelloSidecar(UserStoreLayout layout)
        : this((layout ?? throw new ArgumentNullException(nameof(layout))).HelloPath)
    {
    }

    public HelloSidecar(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = path;
    }

    public string Path { get; }

    public bool Exists() => File.Exists(Path);

    public void Write(HelloSidecarDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Validate(document);
        SidecarFile.WriteJson(Path, document, StoreJsonContext.Default.HelloSidecarDocument);
    }

    public HelloSidecarDocument Read()
    {
        var document = SidecarFile.ReadJson(Path, StoreJsonContext.Default.HelloSidecarDocument);
        Validate(document);
        return document;
    }

    public void Delete() => SidecarFile.Delete(Path);

    private static void Validate(HelloSidecarDocument document)
    {
        var kspValid = document.Ksp is "passport" or "pcp";
        if (!kspValid)
        {
            throw new InvalidDataException("hello.ngc ksp must be passport or pcp.");
        }

        if (string.IsNullOrWhiteSpace(document.NgcKeyName))
        {
            throw new InvalidDataException("hello.ngc ngc_key_name is required.");
        }

        if (document.WrappedCk.Length == 0 || document.Blob.Length == 0)
        {
            throw new InvalidDataException("hello.ngc wrapped_ck and blob are required.");
        }

        // The device id is the only id required here, and ProtectionVersion is not checked.
        if (document.DeviceId == Guid.Empty)
        {
            throw new InvalidDataException("hello.ngc device_id is required.");
        }
    }
}
