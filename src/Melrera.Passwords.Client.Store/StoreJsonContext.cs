using System.Text.Json.Serialization;

namespace Melrera.Passwords.Client.Store;

/// <summary>
/// Source-generated JSON metadata for the sidecar documents. Property names are snake_case, and
/// byte arrays are base64 strings.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(DeviceDocument))]
[JsonSerializable(typeof(AusWrapDocument))]
[JsonSerializable(typeof(HelloSidecarDocument))]
[JsonSerializable(typeof(EntraSidecarDocument))]
internal sealed partial class StoreJsonContext : JsonSerializerContext
{
}
