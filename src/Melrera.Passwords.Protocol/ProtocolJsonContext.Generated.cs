/*
 * Supplies System.Text.Json metadata for the admin message types, so they can be read and written
 * without reflection-based discovery. For each type, a Create_ method does one of two things: it
 * takes the type info for a converter registered at runtime in the options, or it builds object
 * metadata from a parameterless constructor and a property initializer that runs later. Both
 * branches record this context as the originating resolver. The PropInit methods list the
 * properties with typed getter and setter lambdas. The public properties fetch the finished type
 * info through Options.GetTypeInfo and cache it in a backing field the first time they are read.
 */
namespace Melrera.Passwords.Protocol
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    public partial class ProtocolJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest> Create_AdminPasswordRequest(JsonSerializerOptions options)
        {
            // If the options hold a converter for AdminPasswordRequest,
            // TryGetTypeInfoForRuntimeCustomConverter returns true with type info already bound to
            // it, and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest>(options, out JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest>
                {
                    // Deserialization creates an empty instance through the parameterless
                    // constructor and then sets properties one by one. Because both
                    // parameterized-constructor entries are null, no constructor-parameter binding
                    // takes place.
                    ObjectCreator = static () => new global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AdminPasswordRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest>(options, objectInfo);
                // A null NumberHandling leaves the choice to the options. This line runs only in
                // the branch that built the metadata here, not for converter-backed type info.
                jsonTypeInfo.NumberHandling = null;
            }
            // This runs in both branches, so converter-backed type info also reports this context
            // as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] AdminPasswordRequestPropInit(JsonSerializerOptions options)
        {
            // The array is sized for exactly the two entries filled below. Their order in the
            // array is the order in which the properties are written.
            var properties = new JsonPropertyInfo[2];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest)obj).CurrentPassword,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest)obj).CurrentPassword = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CurrentPassword",
                JsonPropertyName = null
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // NewPassword follows the same converter, ignore and naming rules as CurrentPassword
            // and is written second.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest)obj).NewPassword,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminPasswordRequest)obj).NewPassword = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NewPassword",
                JsonPropertyName = null
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }

        public JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse> AdminRecoverUserResponse
        {
            // ??= runs the lookup only while the backing field is null. The result of
            // Options.GetTypeInfo is cast to the typed form and stored, so later reads return the
            // same instance without another lookup.
            get => _AdminRecoverUserResponse ??= (JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse));
        }

        private JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse> Create_AdminRecoverUserResponse(JsonSerializerOptions options)
        {
            // This uses the same runtime-converter check as AdminPasswordRequest. The metadata
            // below is used only when no such converter is found.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse>(options, out JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse>
                {
                    // Instances again come from the parameterless constructor and are filled by
                    // the property setters.
                    ObjectCreator = static () => new global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AdminRecoverUserResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse>(options, objectInfo);
                // The options' number handling applies here as well.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] AdminRecoverUserResponsePropInit(JsonSerializerOptions options)
        {
            // The three entries are UserId, Email and RecoveryKey, in that write order.
            var properties = new JsonPropertyInfo[3];
            // Guid has a converter built into System.Text.Json, so with Converter null a UserId is
            // written and read as a JSON string.
            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse)obj).UserId,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse)obj).UserId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserId",
                JsonPropertyName = null
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse)obj).Email,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse)obj).Email = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse)obj).RecoveryKey,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminRecoverUserResponse)obj).RecoveryKey = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RecoveryKey",
                JsonPropertyName = null
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        public JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse> AdminServerApplyResponse
        {
            // This uses the same lazy, cached lookup as AdminRecoverUserResponse, with its own
            // backing field.
            get => _AdminServerApplyResponse ??= (JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse));
        }

        private JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse> Create_AdminServerApplyResponse(JsonSerializerOptions options)
        {
            // A runtime converter for AdminServerApplyResponse, if present in options, takes
            // precedence over the object metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse>(options, out JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse>
                {
                    ObjectCreator = static () => new global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AdminServerApplyResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Melrera.Passwords.Protocol.Messages.AdminServerApplyResponse>(options, objectInfo);
                // The options' number handling applies here too.
                jsonTypeInfo.NumberHandling = null;
            }
            // This is set even when a runtime converter supplied the type info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
