/*
 * Supplies System.Text.Json metadata for objectsCameraSettingsPelco, objectsCameraSettingsPip and
 * objectsCameraSettingsStoragemanagement inside ObjectsJsonContext, so their members are read and
 * written through typed lambdas instead of reflection. A public JsonTypeInfo property resolves
 * each type once through Options.GetTypeInfo and keeps the result. A Create_ method builds that
 * metadata: it uses a custom converter registered on the options if one exists, and otherwise
 * describes the object by its parameterless constructor, a PropInit method and a direct-write
 * serialize handler. Each PropInit array and its serialize handler list the same members in the
 * same order, so a member change must be made in both.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using AlmeLio.Utilities;
namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Returns nine entries for objectsCameraSettingsPelco, one per member, each built from a
        /// JsonPropertyInfoValues description and bound to the supplied options. The array order,
        /// comport first and supportspresets last, is the order used when serialization works from
        /// metadata instead of the handler below. It matches that handler's write order.
        /// </summary>
        private static JsonPropertyInfo[] objectsCameraSettingsPelcoPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of slots filled below. A shorter array throws
            // IndexOutOfRangeException at the first assignment past its end, and a longer one
            // leaves a null slot.
            var properties = new JsonPropertyInfo[9];

            // Describes comport as a public, non-virtual string property. Getter and Setter are
            // static lambdas that cast the boxed object to objectsCameraSettingsPelco and access
            // the member directly, so no reflection runs per read or write. The null-forgiving
            // mark on value only silences a nullable warning and adds no check. Converter,
            // IgnoreCondition and NumberHandling are null, so the options decide those.
            // JsonPropertyName null means no explicit JSON name override.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).comport,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).comport = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "comport",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("comport", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // AttributeProviderFactory above looks the PropertyInfo up by name only when
            // attributes are requested, and yields null if no declared property of that name and
            // type exists. CreatePropertyInfo ties this description to the options, and slot 0
            // must stay in step with the first write in
            // objectsCameraSettingsPelcoSerializeHandler.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // baudrate is an int. Because NumberHandling is null, the options' number handling
            // decides whether a quoted value such as "12" is accepted; under default options only
            // a bare JSON number reads.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).baudrate,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).baudrate = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "baudrate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("baudrate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
            // databit has the same shape as baudrate. The null-forgiving mark on an int setter has
            // no effect, since an int cannot be null.
            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).databit,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).databit = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "databit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("databit", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            // stopbit is declared as a string, not a number, so the JSON must carry it as a
            // string. Under default options a bare number for this member fails to convert.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).stopbit,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).stopbit = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "stopbit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("stopbit", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            // parity is also a string. The handler writes it with WriteString, so a null value is
            // emitted as JSON null.
            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).parity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).parity = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "parity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("parity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            // address is an int with no range applied here; any int value, including a negative
            // one, passes through unchanged in both directions.
            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).address,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).address = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "address",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("address", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);
            // minspeed is an int. Nothing here relates it to maxspeed, so a minspeed greater than
            // maxspeed is read and written as it stands.
            var info6 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).minspeed,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).minspeed = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "minspeed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("minspeed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);
            // maxspeed is an int and follows the same pattern; its slot index is 7.
            var info7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).maxspeed,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).maxspeed = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "maxspeed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("maxspeed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info7);
            // supportspresets is a bool. Only JSON true or false convert; under default options a
            // string such as "true" or a number fails.
            var info8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPelco),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).supportspresets,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPelco)obj).supportspresets = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "supportspresets",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPelco).GetProperty("supportspresets", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // This is the last slot, index 8, so all nine slots are now filled.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);
            // Each call builds new JsonPropertyInfo objects and nothing is cached here. Reuse
            // depends on the caller keeping the returned array.
            return properties;
        }
        /// <summary>
        /// Writes an objectsCameraSettingsPelco straight to the Utf8JsonWriter, using the PropName_
        /// fields as keys and skipping per-property metadata. Every member is written
        /// unconditionally, so none is left out for being null or default. Options such as number
        /// handling are not consulted on this path.
        /// </summary>
        private void objectsCameraSettingsPelcoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraSettingsPelco? value)
        {
            // A null instance becomes the JSON null literal, and the method returns before opening
            // an object, so no empty braces are written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes the key followed by JSON null when comport is null, rather than
            // throwing.
            writer.WriteString(PropName_comport, value.comport);
            // Ints go out as bare JSON numbers. For example, a baudrate of 5 is written as 5, not
            // "5", regardless of the options' NumberHandling.
            writer.WriteNumber(PropName_baudrate, value.baudrate);
            writer.WriteNumber(PropName_databit, value.databit);
            // stopbit and parity go through WriteString, matching their string declarations in the
            // property metadata above.
            writer.WriteString(PropName_stopbit, value.stopbit);
            writer.WriteString(PropName_parity, value.parity);
            writer.WriteNumber(PropName_address, value.address);
            writer.WriteNumber(PropName_minspeed, value.minspeed);
            writer.WriteNumber(PropName_maxspeed, value.maxspeed);
            // This is the final member. WriteEndObject closes the object opened by
            // WriteStartObject, and the two must stay paired, or the writer throws
            // InvalidOperationException when validation is on (its default).
            writer.WriteBoolean(PropName_supportspresets, value.supportspresets);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Entry point for objectsCameraSettingsPip metadata. The first read asks
        /// Options.GetTypeInfo, which goes through the options' resolver, and stores the result;
        /// later reads return the stored instance. The cast assumes the resolver returns the typed
        /// JsonTypeInfo, and any other runtime type would throw InvalidCastException.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsPip> objectsCameraSettingsPip
        {
            get => _objectsCameraSettingsPip ??= (JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsPip>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraSettingsPip));
        }

        /// <summary>
        /// Builds the JsonTypeInfo for objectsCameraSettingsPip from the given options, through one
        /// of two paths that both end with this context marked as the source.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsPip> Create_objectsCameraSettingsPip(JsonSerializerOptions options)
        {
            // When the options carry a custom converter for this type,
            // TryGetTypeInfoForRuntimeCustomConverter wraps that converter in type info. The
            // object description below is then skipped, so neither
            // objectsCameraSettingsPipPropInit nor the serialize handler is used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraSettingsPip>(options, out JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsPip> jsonTypeInfo))
            {
                // Deserialization creates the instance with the parameterless constructor and then
                // sets members one at a time. Both parameterized-constructor entries are null, so
                // no JSON values are bound as constructor arguments. PropertyMetadataInitializer
                // ignores its own argument and calls PropInit with the options captured from this
                // method. The handler is an instance method, so it is bound to this context.
                JsonObjectInfoValues<global::ConfigurationData.objectsCameraSettingsPip> objectInfo = new()
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraSettingsPip(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraSettingsPipPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPip).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = objectsCameraSettingsPipSerializeHandler
                };

                // CreateObjectInfo combines the description with the options into the typed info
                // returned below.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraSettingsPip>(options, objectInfo);
                // A null type-level NumberHandling adds no override, so the options' setting
                // applies to this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches, so converter-based and object-based info alike record this
            // context as their originating resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns three entries for objectsCameraSettingsPip, in the order enabled, opacity,
        /// config. This is the same order objectsCameraSettingsPipSerializeHandler writes them.
        /// </summary>
        private static JsonPropertyInfo[] objectsCameraSettingsPipPropInit(JsonSerializerOptions options)
        {
            // The size must stay equal to the number of slots filled below, for the same reason as
            // the nine-slot array above.
            var properties = new JsonPropertyInfo[3];

            // enabled is a bool read through a static cast lambda. Only JSON true or false convert
            // under default options.
            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPip),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPip)obj).enabled,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPip)obj).enabled = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPip).GetProperty("enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 0 pairs with the first WriteBoolean call in the handler.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
            // opacity is an int with no range enforced here. A value such as -5 or 1000 is stored
            // and written unchanged.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPip),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPip)obj).opacity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPip)obj).opacity = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "opacity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPip).GetProperty("opacity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 1 pairs with the handler's WriteNumber call.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);
            // config is a string. The null-forgiving mark on value adds no null check.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraSettingsPip),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraSettingsPip)obj).config,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSettingsPip)obj).config = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "config",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsPip).GetProperty("config", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // This fills the last of the three slots, index 2.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            return properties;
        }
        /// <summary>
        /// Writes an objectsCameraSettingsPip directly. For example, with enabled true, opacity 50
        /// and config null, it writes an object containing true, then 50, then null, under the
        /// PropName_enabled, PropName_opacity and PropName_config keys in that order.
        /// </summary>
        private void objectsCameraSettingsPipSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraSettingsPip? value)
        {
            // A null instance yields the JSON null literal and returns before WriteStartObject, so
            // no object is opened.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // All three members are written unconditionally, with no skipping of defaults or
            // nulls.
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_enabled, value.enabled);
            writer.WriteNumber(PropName_opacity, value.opacity);
            // WriteString emits JSON null for a null config instead of throwing.
            writer.WriteString(PropName_config, value.config);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Entry point for objectsCameraSettingsStoragemanagement metadata, using the same
        /// resolve-once pattern as objectsCameraSettingsPip. The first read goes through
        /// Options.GetTypeInfo and later reads reuse the stored value.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsStoragemanagement> objectsCameraSettingsStoragemanagement
        {
            get => _objectsCameraSettingsStoragemanagement ??= (JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsStoragemanagement>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraSettingsStoragemanagement));
        }

        /// <summary>
        /// Follows the same two-branch construction as Create_objectsCameraSettingsPip. It
        /// delegates member metadata to objectsCameraSettingsStoragemanagementPropInit and direct
        /// writes to objectsCameraSettingsStoragemanagementSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsStoragemanagement> Create_objectsCameraSettingsStoragemanagement(JsonSerializerOptions options)
        {
            // A custom converter registered for this type on the options takes precedence, and the
            // object description is then never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraSettingsStoragemanagement>(options, out JsonTypeInfo<global::ConfigurationData.objectsCameraSettingsStoragemanagement> jsonTypeInfo))
            {
                // The instance is created with its parameterless constructor and filled member by
                // member, since no parameterized constructor data is supplied.
                JsonObjectInfoValues<global::ConfigurationData.objectsCameraSettingsStoragemanagement> objectInfo = new()
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraSettingsStoragemanagement(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraSettingsStoragemanagementPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettingsStoragemanagement).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = objectsCameraSettingsStoragemanagementSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraSettingsStoragemanagement>(options, objectInfo);
                // A null type-level NumberHandling leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the originating resolver on either path before the info is
            // returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
