/*
 * Supplies System.Text.Json metadata for two message types so they can be serialized without
 * reflection. The initializer for VaultRotateStageRow builds seven getter/setter pairs. The
 * VaultShareMessage property caches a type info fetched through the options.
 * Create_VaultShareMessage builds that info and defers its property list to
 * VaultShareMessagePropInit until the serializer first needs it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable disable

namespace Melrera.Passwords.Protocol
{
    public partial class ProtocolJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Array positions fix the order in which these properties are written. Each entry reads
        /// and writes its member directly through a static lambda, so a renamed or retyped member
        /// must be changed here as well.
        /// </summary>
        private static JsonPropertyInfo[] VaultRotateStageRowPropInit(JsonSerializerOptions options)
        {
            // The size must match the slots assigned below: seven entries, indices 0 through 6.
            var properties = new JsonPropertyInfo[7];
            properties[0] = JsonMetadataServices.CreatePropertyInfo<System.Guid>(options, new() { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(Messages.VaultRotateStageRow), Converter = null, Getter = static obj => ((Messages.VaultRotateStageRow)obj).VersionId, Setter = static (obj, value) => ((Messages.VaultRotateStageRow)obj).VersionId = value, IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "VersionId", JsonPropertyName = null });
            properties[1] = JsonMetadataServices.CreatePropertyInfo<System.Guid>(options, new() { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(Messages.VaultRotateStageRow), Converter = null, Getter = static obj => ((Messages.VaultRotateStageRow)obj).ItemId, Setter = static (obj, value) => ((Messages.VaultRotateStageRow)obj).ItemId = value, IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "ItemId", JsonPropertyName = null });
            // The nullable Guid lets ParentVersionId be absent. With IgnoreCondition left at
            // default it follows the options' ignore setting, so a null value is written as JSON
            // null unless the options say otherwise.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<System.Nullable<System.Guid>>(options, new() { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(Messages.VaultRotateStageRow), Converter = null, Getter = static obj => ((Messages.VaultRotateStageRow)obj).ParentVersionId, Setter = static (obj, value) => ((Messages.VaultRotateStageRow)obj).ParentVersionId = value, IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "ParentVersionId", JsonPropertyName = null });
            // The three byte array members use the default converter from the options, which
            // encodes each one as a Base64 string in JSON.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, new() { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(Messages.VaultRotateStageRow), Converter = null, Getter = static obj => ((Messages.VaultRotateStageRow)obj).AppFingerprint, Setter = static (obj, value) => ((Messages.VaultRotateStageRow)obj).AppFingerprint = value, IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "AppFingerprint", JsonPropertyName = null });
            properties[4] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, new() { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(Messages.VaultRotateStageRow), Converter = null, Getter = static obj => ((Messages.VaultRotateStageRow)obj).AccountKey, Setter = static (obj, value) => ((Messages.VaultRotateStageRow)obj).AccountKey = value, IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "AccountKey", JsonPropertyName = null });
            properties[5] = JsonMetadataServices.CreatePropertyInfo<byte[]>(options, new() { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(Messages.VaultRotateStageRow), Converter = null, Getter = static obj => ((Messages.VaultRotateStageRow)obj).Envelope, Setter = static (obj, value) => ((Messages.VaultRotateStageRow)obj).Envelope = value, IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "Envelope", JsonPropertyName = null });
            // JsonPropertyName is null on every entry, so each JSON name is the PropertyName after
            // any naming policy set in the options.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<bool>(options, new() { IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(Messages.VaultRotateStageRow), Converter = null, Getter = static obj => ((Messages.VaultRotateStageRow)obj).Deleted, Setter = static (obj, value) => ((Messages.VaultRotateStageRow)obj).Deleted = value, IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "Deleted", JsonPropertyName = null });
            return properties;
        }

        /// <summary>
        /// The ??= keeps the first result, so later reads skip the lookup through the options.
        /// </summary>
        public JsonTypeInfo<Messages.VaultShareMessage> VaultShareMessage
            => _VaultShareMessage ??= (JsonTypeInfo<Messages.VaultShareMessage>)Options.GetTypeInfo(typeof(Messages.VaultShareMessage));

        private JsonTypeInfo<Messages.VaultShareMessage> Create_VaultShareMessage(JsonSerializerOptions options)
        {
            // When the options hold a custom converter for VaultShareMessage, that converter's
            // type info is used and the object metadata below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Messages.VaultShareMessage>(options, out JsonTypeInfo<Messages.VaultShareMessage> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<Messages.VaultShareMessage>
                {
                    ObjectCreator = static () => new Messages.VaultShareMessage(),
                    PropertyMetadataInitializer = _ => VaultShareMessagePropInit(options),
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Records this context as the resolver that produced the info, whichever branch
            // created it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
