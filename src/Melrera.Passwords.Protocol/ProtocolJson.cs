using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Melrera.Passwords.Protocol;

/// <summary>
/// Message payloads as UTF-8 JSON, through the source-generated metadata of
/// <see cref="ProtocolJsonContext"/> (pass e.g. <c>ProtocolJsonContext.Default.SyncOp</c>).
/// </summary>
public static class ProtocolJson
{
    public static byte[] Serialize<T>(T value, JsonTypeInfo<T> typeInfo)
        => JsonSerializer.SerializeToUtf8Bytes(value, typeInfo);

    public static string SerializeToString<T>(T value, JsonTypeInfo<T> typeInfo)
        => JsonSerializer.Serialize(value, typeInfo);

    /// <summary>
    /// Malformed JSON throws JsonException; a JSON null throws ProtocolException (PROTO).
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8Json, JsonTypeInfo<T> typeInfo)
        => JsonSerializer.Deserialize(utf8Json, typeInfo)
           ?? throw new ProtocolException(ErrorCodes.Proto, $"null {typeof(T).Name} payload.");
}
