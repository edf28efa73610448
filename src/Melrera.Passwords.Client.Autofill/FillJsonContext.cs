using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrera.Passwords.Client.Autofill
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(FillEnvelope))]
    [JsonSerializable(typeof(FillMatchDto))]
    [JsonSerializable(typeof(List<FillMatchDto>))]
    internal partial class FillJsonContext : JsonSerializerContext
    {
    }
}
