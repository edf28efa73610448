/*
 * Manages two per-device files side by side: a JSON document holding a device id and a user id,
 * and an opaque wrap blob. The paths come either from the layout or from device.json and
 * device.wrap under a given directory. The JSON is rejected on both write and read if either id is
 * Guid.Empty. The wrap is only checked for being non-empty on write and is returned unchecked on
 * read.
 */
using System.IO;
using System.Text.Json;

namespace Melrera.Passwords.Client.Store;

public sealed class DeviceDocument
{
    public Guid DeviceId { get; set; }

    public Guid UserId { get; set; }
}

public sealed class DeviceSidecar
{
    public DeviceSidecar(UserStoreLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        JsonPath = layout.DeviceJsonPath;
        WrapPath = layout.DeviceWrapPath;
    }

    public DeviceSidecar(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        JsonPath = System.IO.Path.Combine(directory, "device.json");
        WrapPath = System.IO.Path.Combine(directory, "device.wrap");
    }

    public string JsonPath { get; }

    public string WrapPath { get; }

    public bool JsonExists() => File.Exists(JsonPath);

    public bool WrapExists() => File.Exists(WrapPath);

    public void WriteJson(DeviceDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Guid.Empty is also what a field missing from the JSON deserializes to, so this check
        // doubles as a presence check.
        if (document.DeviceId == Guid.Empty || document.UserId == Guid.Empty)
        {
            throw new InvalidDataException("device.json requires device_id and user_id.");
        }

        SidecarFile.WriteJson(JsonPath, document, StoreJsonContext.Default.DeviceDocument);
    }

    public DeviceDocument ReadJson()
    {
        var document = SidecarFile.ReadJson(JsonPath, StoreJsonContext.Default.DeviceDocument);
        if (document.DeviceId == Guid.Empty || document.UserId == Guid.Empty)
        {
            throw new InvalidDataException("device.json requires device_id and user_id.");
        }

        return document;
    }

    public void WriteWrap(ReadOnlySpan<byte> envelope)
    {
        if (envelope.IsEmpty)
        {
            throw new ArgumentException("device.wrap envelope is required.", nameof(envelope));
        }

        SidecarFile.WriteBytes(WrapPath, envelope);
    }

    /// <summary>
    /// No length or content check is applied. A missing file surfaces as the exception that
    /// File.ReadAllBytes throws.
    /// </summary>
    public byte[] ReadWrap() => SidecarFile.ReadBytes(WrapPath);

    public void DeleteJson() => SidecarFile.Delete(JsonPath);

    public void DeleteWrap() => SidecarFile.Delete(WrapPath);
}
