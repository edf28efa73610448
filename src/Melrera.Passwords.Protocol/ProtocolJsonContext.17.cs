/*
 * Describes to System.Text.Json how to read and write the twelve public properties of
 * AdminStatsResponse, and gives cached access to the serializer metadata for
 * AdminTotpBeginResponse. AdminStatsResponsePropInit builds one property descriptor per member and
 * binds each one to the JsonSerializerOptions it receives, so naming policy, number handling and
 * ignore rules come from those options. The AdminTotpBeginResponse accessor does not build
 * metadata itself. It asks the context's Options for it on first use and keeps the result.
 * Nullable annotations are off for the file, so the string members carry no null annotations.
 */
#nullable disable
#pragma warning disable CS0618 // Type or member is obsolete

namespace Melrera.Passwords.Protocol
{
    public partial class ProtocolJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the property list for AdminStatsResponse in a fixed order: nine int counters
        /// (indexes 0 to 8), then three strings (9 to 11). Every descriptor is created against the
        /// same options argument. Descriptors made for one options instance should therefore not be
        /// mixed into metadata for another.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AdminStatsResponsePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 12 must equal the number of descriptors stored below. If a property is
            // added without enlarging the array, the write to the new index throws
            // IndexOutOfRangeException; if the array is enlarged without a new assignment, the
            // extra slot stays null.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            // Each int member uses the same settings. A null Converter means the int converter is
            // taken from the options. A null IgnoreCondition means the options'
            // DefaultIgnoreCondition decides whether the value is skipped; under
            // WhenWritingDefault, a Users value of 0 would be left out. A default NumberHandling
            // defers to the options, so "5" as a JSON string is accepted only if the options allow
            // reading numbers from strings.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Users,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Users = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Users",
                JsonPropertyName = null
            };

            // CreatePropertyInfo turns the plain values into a JsonPropertyInfo tied to options.
            // Storing it at index 0 makes Users the first member the serializer sees.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).DisabledUsers,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).DisabledUsers = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DisabledUsers",
                JsonPropertyName = null
            };

            // DisabledUsers goes in slot 1 and follows the same int rules as Users, including the
            // naming-policy mapping of its key.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Devices,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Devices = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Devices",
                JsonPropertyName = null
            };

            // Slot 2 holds Devices. Like every int member here, a missing key on read leaves the
            // property at whatever value the AdminStatsResponse instance already had.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).ActiveSessions,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).ActiveSessions = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ActiveSessions",
                JsonPropertyName = null
            };

            // Slot 3 holds ActiveSessions, still with options-driven number handling and ignore
            // rules.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).PersonalVaults,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).PersonalVaults = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PersonalVaults",
                JsonPropertyName = null
            };

            // Slot 4 holds PersonalVaults.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).TeamVaults,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).TeamVaults = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TeamVaults",
                JsonPropertyName = null
            };

            // Slot 5 holds TeamVaults. It is a separate counter from PersonalVaults; no total is
            // computed here.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).PendingInvites,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).PendingInvites = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PendingInvites",
                JsonPropertyName = null
            };

            // Slot 6 holds PendingInvites.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).PendingRotations,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).PendingRotations = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PendingRotations",
                JsonPropertyName = null
            };

            // Slot 7 holds PendingRotations.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).AuditEvents,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).AuditEvents = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AuditEvents",
                JsonPropertyName = null
            };

            // Slot 8 holds AuditEvents, the last int member. The string members start at the next
            // index.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // From here the members are strings. A null string is written as JSON null unless the
            // options' ignore condition drops nulls, and a JSON null on read is passed to the
            // setter as null.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Version,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Version = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Version",
                JsonPropertyName = null
            };

            // Slot 9 holds Version. It is serialized as an ordinary string, with no parsing or
            // format check.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Database,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Database = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Database",
                JsonPropertyName = null
            };

            // Slot 10 holds Database, again a plain string with options-driven naming and null
            // handling.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

            // Product is the last descriptor. Its index, 11, is the highest the 12-element array
            // allows.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse),
                Converter = null,
                Getter = static obj => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Product,
                Setter = static (obj, value) => ((global::Melrera.Passwords.Protocol.Messages.AdminStatsResponse)obj).Product = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Product",
                JsonPropertyName = null
            };

            // After this store every slot from 0 to 11 is filled, so the returned array has no
            // null entries.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            // The array is returned as is. The caller receives the descriptors in the slot order
            // set above.
            return properties;
        }

        /// <summary>
        /// Lazily resolves and caches the metadata for AdminTotpBeginResponse. The first read calls
        /// Options.GetTypeInfo and casts the non-generic result to the generic JsonTypeInfo; later
        /// reads return the cached field. The ??= operator is not atomic, so two threads reading at
        /// the same time may both call GetTypeInfo, and the field keeps whichever result is stored
        /// last.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminTotpBeginResponse> AdminTotpBeginResponse
        {
            get => _AdminTotpBeginResponse ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Melrera.Passwords.Protocol.Messages.AdminTotpBeginResponse>)Options.GetTypeInfo(typeof(global::Melrera.Passwords.Protocol.Messages.AdminTotpBeginResponse));
        }
    }
}
