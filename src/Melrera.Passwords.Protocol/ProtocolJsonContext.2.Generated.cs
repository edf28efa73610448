/*
 * Supplies System.Text.Json source-generated contract metadata for two protocol messages: the
 * member list of VaultMetaMessage and the full type info for VaultRevokeMessage. The public
 * VaultRevokeMessage property resolves its type info through Options, which calls back into this
 * context and reaches Create_VaultRevokeMessage. That method either adopts a converter registered
 * on the options at runtime or describes the type as an object whose members come from
 * VaultRevokeMessagePropInit. Member arrays are built lazily through PropertyMetadataInitializer
 * callbacks, the first time the serializer needs the members.
 */
#nullable disable


namespace Melrera.Passwords.Protocol
{
    public partial class ProtocolJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
#pragma warning disable CS0618 // 'JsonTypeInfo' is obsolete: 'JsonTypeInfo emulation layer'
        /// <summary>
        /// Builds one property descriptor per serialized member of VaultMetaMessage. The getter and
        /// setter lambdas cast the incoming object to VaultMetaMessage, so passing any other type
        /// throws InvalidCastException. The same options flow into every descriptor, so converters
        /// and naming policy all come from that one options instance.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] VaultMetaMessagePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length of 7 must match the number of slots filled below; a slot left unassigned
            // would stay null in the returned array.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            // With Converter null, the converter for Guid is taken from the options. With
            // JsonPropertyName null, the JSON name is derived from PropertyName and the options'
            // naming policy, so "VaultId" may be written as "vaultId" under a camel-case policy.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(
                options,
                new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
                {
                    // These flags describe a plain public, non-virtual property that needs no
                    // JsonInclude and is not an extension-data bucket; they must agree with how
                    // the member is actually declared on the message.
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage),
                    Converter = null,
                    Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).VaultId,
                    Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).VaultId = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "VaultId",
                    JsonPropertyName = null
                });
            // With NumberHandling null, the type-level and options-level setting applies, so
            // Revision is read and written as a JSON number unless the options allow reading
            // numbers from strings.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong>(
                options,
                new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage),
                    Converter = null,
                    Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Revision,
                    Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Revision = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Revision",
                    JsonPropertyName = null
                });
            // With IgnoreCondition null, the options' DefaultIgnoreCondition decides whether a
            // null Reason is omitted or written as JSON null.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage),
                    Converter = null,
                    Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Reason,
                    Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Reason = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Reason",
                    JsonPropertyName = null
                });
            // Epoch is a 32-bit signed int, so reading a JSON number outside the int range fails
            // deserialization rather than wrapping.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
                options,
                new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage),
                    Converter = null,
                    Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Epoch,
                    Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Epoch = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Epoch",
                    JsonPropertyName = null
                });
            // RotationId is a nullable Guid. When absent it is written as JSON null unless the
            // options' ignore condition drops null values, and a JSON null reads back as no value.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(
                options,
                new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage),
                    Converter = null,
                    Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).RotationId,
                    Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).RotationId = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "RotationId",
                    JsonPropertyName = null
                });
            // Wrap is a byte array, which the default System.Text.Json converter writes as a
            // Base64 string and reads back from one.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte[]>(
                options,
                new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte[]>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage),
                    Converter = null,
                    Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Wrap,
                    Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Wrap = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Wrap",
                    JsonPropertyName = null
                });
            // Role follows the same naming and null rules as Reason.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage),
                    Converter = null,
                    Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Role,
                    Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.VaultMetaMessage)obj).Role = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Role",
                    JsonPropertyName = null
                });

            // Unless order attributes say otherwise, the serializer writes members in this array's
            // order.
            return properties;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage> VaultRevokeMessage
        {
            // ??= caches the first resolved instance in the backing field. Concurrent first calls
            // may each resolve one, and the last one stored is kept. The cast assumes Options
            // returns the generic type info for exactly this type.
            get => _VaultRevokeMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage));
        }

        /// <summary>
        /// Called with the options being resolved. It returns a type info whose OriginatingResolver
        /// is this context in both branches.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage> Create_VaultRevokeMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a converter for VaultRevokeMessage added at runtime, this
            // returns type info wrapping that converter and skips the object description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage> jsonTypeInfo))
            {
                // Describes the message as a plain object: it is created empty and then filled
                // through property setters, with no constructor parameters and no fast-path
                // serialize handler.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage>
                {
                    // Deserialization needs the public parameterless constructor; the members are
                    // assigned afterwards through the setters.
                    ObjectCreator = static () => new global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VaultRevokeMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Melrera.Passwords.Protocol.Messages.VaultRevokeMessage>(options, objectInfo);
                // Null number handling defers to the options, as the member descriptors do.
                jsonTypeInfo.NumberHandling = null;
            }

            // Recording this context as the originating resolver marks the type info as produced
            // here, including when it wraps a runtime converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
#pragma warning restore CS0618 // 'JsonTypeInfo' is obsolete: 'JsonTypeInfo emulation layer'
    }
}
