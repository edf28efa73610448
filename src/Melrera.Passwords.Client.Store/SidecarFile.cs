/*
 * Provides the shared file I/O for every sidecar. It writes raw bytes or source-generated JSON to
 * a path, creating the directory if needed, and then restricts the file to the current user on a
 * best-effort basis. Reads return bytes or a non-null deserialized object, and Delete does nothing
 * when the file is absent.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Melrera.Passwords.Client.Store;

internal static class SidecarFile
{
    public static void WriteBytes(string path, ReadOnlySpan<byte> contents)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllBytes(path, contents.ToArray());
        // Runs after the write so that the file exists; any failure inside is ignored.
        SidecarAcl.TryRestrictToCurrentUser(path);
    }

    public static byte[] ReadBytes(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return File.ReadAllBytes(path);
    }

    public static void WriteJson<T>(string path, T value, JsonTypeInfo<T> typeInfo)
    {
        ArgumentNullException.ThrowIfNull(value);
        WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, typeInfo));
    }

    public static T ReadJson<T>(string path, JsonTypeInfo<T> typeInfo)
    {
        var value = JsonSerializer.Deserialize(ReadBytes(path), typeInfo);
        // A JSON literal null deserializes to null, which is turned into InvalidDataException so
        // callers never receive null.
        return value ?? throw new InvalidDataException($"Sidecar '{path}' deserialized to null.");
    }

    public static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
