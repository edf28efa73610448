#pragma warning disable CS8618, CS9113

namespace Melrera.Passwords.Protocol
{
    public partial class ProtocolJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage> Create_DeviceRevokeMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage>
                {
                    ObjectCreator = () => new global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DeviceRevokeMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DeviceRevokeMessagePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage)obj).DeviceId,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.DeviceRevokeMessage)obj).DeviceId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceId",
                JsonPropertyName = null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            return properties;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryResponse> DirectoryResponse => _DirectoryResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryResponse>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryResponse));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryResponse> Create_DirectoryResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.DirectoryResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryResponse> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.DirectoryResponse>
                {
                    ObjectCreator = () => new global::Melrera.Passwords.Protocol.Messages.DirectoryResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DirectoryResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DirectoryResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).Found,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).Found = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Found",
                JsonPropertyName = null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).UserId,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).UserId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserId",
                JsonPropertyName = null
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).IdX25519Pk,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).IdX25519Pk = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdX25519Pk",
                JsonPropertyName = null
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte[]?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).IdEd25519Pk,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.DirectoryResponse)obj).IdEd25519Pk = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IdEd25519Pk",
                JsonPropertyName = null
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte[]?>(options, info3);

            return properties;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto> DirectoryUserDto => _DirectoryUserDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto> Create_DirectoryUserDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto>
                {
                    ObjectCreator = () => new global::Melrera.Passwords.Protocol.Messages.DirectoryUserDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DirectoryUserDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
