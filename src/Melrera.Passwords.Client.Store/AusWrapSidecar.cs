/*
 * Stores a single JSON document at one path that holds KDF settings, a salt, two envelopes and a
 * keybag envelope, and checks each byte array's exact length in both directions. The constructors
 * only fix the path. Write validates and then serializes through SidecarFile, and Read
 * deserializes and then validates. A file with a wrong-length field therefore raises
 * InvalidDataException whether it is being saved or loaded.
 */
using System.IO;
using System.Text.Json;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Store;

public sealed class AusWrapDocument
{
    public StoreKdfParams Kdf { get; set; } = new();

    /// <summary>
    /// System.Text.Json writes byte arrays as base64 strings. This is the only property here that
    /// is given an explicit JSON name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("salt_b64")]
    public byte[] Salt { get; set; } = Array.Empty<byte>();

    public byte[] AusWrapPw { get; set; } = Array.Empty<byte>();

    public byte[] AusWrapRk { get; set; } = Array.Empty<byte>();

    public byte[] Keybag { get; set; } = Array.Empty<byte>();
}

public sealed class AusWrapSidecar
{
    public AusWrapSidecar(UserStoreLayout layout)
        : this((layout ?? throw new ArgumentNullException(nameof(layout))).AusWrapPath)
    {
    }

    public AusWrapSidecar(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        Path = path;
    }

    public string Path { get; }

    public bool Exists() => File.Exists(Path);

    public void Write(AusWrapDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Validate(document);
        SidecarFile.WriteJson(Path, document, StoreJsonContext.Default.AusWrapDocument);
    }

    public AusWrapDocument Read()
    {
        var document = SidecarFile.ReadJson(Path, StoreJsonContext.Default.AusWrapDocument);
        Validate(document);
        return document;
    }

    public void Delete() => SidecarFile.Delete(Path);

    /// <summary>
    /// Empty arrays are the property defaults, so a field missing from the JSON fails its length
    /// check here instead of passing through.
    /// </summary>
    private static void Validate(AusWrapDocument document)
    {
        if (document.Salt.Length != KeyHierarchy.SaltSize)
        {
            throw new InvalidDataException("aus.wrap salt must be 16 bytes.");
        }

        if (document.AusWrapPw.Length != KeyHierarchy.AusWrapEnvelopeLength)
        {
            throw new InvalidDataException("aus.wrap password envelope must be 256 bytes.");
        }

        if (document.AusWrapRk.Length != KeyHierarchy.AusWrapEnvelopeLength)
        {
            throw new InvalidDataException("aus.wrap recovery envelope must be 256 bytes.");
        }

        if (document.Keybag.Length != KeyHierarchy.KeybagEnvelopeLength)
        {
            throw new InvalidDataException("aus.wrap keybag envelope must be 512 bytes.");
        }
    }
}
