#nullable enable
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8601 // Possible null reference assignment
namespace Melrera.Passwords.Protocol
{
    partial class ProtocolJsonContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest> Create_AdminLoginRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest>
                {
                    ObjectCreator = static () => new global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AdminLoginRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AdminLoginRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest)obj).Email,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest)obj).Email = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest)obj).Password,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest)obj).Password = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Password",
                JsonPropertyName = null
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest)obj).Totp,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginRequest)obj).Totp = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Totp",
                JsonPropertyName = null
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for type "Melrera.Passwords.Protocol.Messages.AdminLoginResponse".
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse> AdminLoginResponse
        {
            get => _AdminLoginResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse> Create_AdminLoginResponse(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse>
                {
                    ObjectCreator = static () => new global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AdminLoginResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AdminLoginResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse)obj).Ok,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse)obj).Ok = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Ok",
                JsonPropertyName = null
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse)obj).MfaRequired,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse)obj).MfaRequired = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MfaRequired",
                JsonPropertyName = null
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Melrera.Passwords.Protocol.Messages.AdminMeResponse>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse)obj).Me,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminLoginResponse)obj).Me = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Me",
                JsonPropertyName = null
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for type "Melrera.Passwords.Protocol.Messages.AdminMeResponse".
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminMeResponse> AdminMeResponse
        {
            get => _AdminMeResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminMeResponse>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.AdminMeResponse));
        }
    }
}
#pragma warning restore CS0219 // Variable is assigned but its value is never used
#pragma warning restore CS8601 // Possible null reference assignment
#nullable restore
