/*
 * Supplies System.Text.Json metadata and direct writers for a group of ConfigurationData types: a
 * filters container and its entries, a settings container and its entries, and a views object. For
 * each entry or container type, a public property lazily asks the context's Options for the type's
 * JsonTypeInfo and keeps it in a backing field. The matching Create_ method builds that info,
 * either around a converter registered at runtime or from a parameterless creator, a property
 * initializer and a serialize handler. The property initializers give getter and setter delegates
 * for the metadata path, while the serialize handlers write the same members straight to a
 * Utf8JsonWriter. Container handlers pass their entries list on to list handlers, so one call
 * writes the whole nested object.
 */
using ConfigurationData;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {

        /// <summary>
        /// Returns the member description for objectsUserFilters, whose only serialized member is
        /// its entries list. The options passed in are bound into the property info, so the list's
        /// converter and defaults come from that same options instance.
        /// </summary>
        private static JsonPropertyInfo[] objectsUserFiltersPropInit(JsonSerializerOptions options)
        {
            // Sized to exactly one because entries is the only member described. Adding a member
            // means enlarging this array and filling the new slot with its own info.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];
            // The generic argument must be the property's declared type, a List of
            // objectsUserFiltersEntry, because the getter and setter are typed on it and the
            // attribute lookup below searches for a property of exactly that type.
            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>>
            {
                // Converter, IgnoreCondition and NumberHandling are null, so the options' defaults
                // apply. JsonPropertyName is null, so the JSON key stays "entries". The setter
                // uses value!, so a JSON null for entries is stored as a null list rather than
                // being rejected at this point.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserFilters),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserFilters)obj).entries,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserFilters)obj).entries = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserFilters).GetProperty("entries", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo ties the description to these options; the slot index here
            // decides the member's position in the metadata order.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // The array is handed back whole; the caller treats its order as the member order.
            return properties;
        }

        /// <summary>
        /// Writes an objectsUserFilters as an object with one "entries" key, without consulting the
        /// per-property metadata above. The list value, including a null list, is left entirely to
        /// the list handler.
        /// </summary>
        private void objectsUserFiltersSerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsUserFilters? value)
        {
            // A null object becomes the JSON null literal and nothing else is written, which lets
            // list handlers call this on null elements.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The object is opened before the key, and WriteEndObject must follow the list handler
            // to close it, or the writer is left inside an unfinished object.
            writer.WriteStartObject();
            // Only the key is written here, so the list handler has to emit just the array value
            // that belongs to it.
            writer.WritePropertyName(PropName_entries);
            ListobjectsUserFiltersEntrySerializeHandler(writer, value.entries);
            writer.WriteEndObject();
        }


        /// <summary>
        /// Gives the type info for objectsUserFiltersEntry. The first read resolves it through
        /// Options.GetTypeInfo and stores it, and later reads return that stored instance without
        /// asking the options again.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsUserFiltersEntry> objectsUserFiltersEntry
        {
            // The cast holds because GetTypeInfo for this type returns an info typed on
            // objectsUserFiltersEntry.
            get => _objectsUserFiltersEntry ??= (JsonTypeInfo<global::ConfigurationData.objectsUserFiltersEntry>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsUserFiltersEntry));
        }

        /// <summary>
        /// Builds the entry's type info. If the options hold a converter for this type, the info
        /// from that converter is kept, and the creator, property initializer and handler below
        /// never take effect.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsUserFiltersEntry> Create_objectsUserFiltersEntry(JsonSerializerOptions options)
        {
            // The object metadata below is assembled only when no runtime converter is found.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsUserFiltersEntry>(options, out JsonTypeInfo<global::ConfigurationData.objectsUserFiltersEntry>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsUserFiltersEntry>
                {
                    // Reading creates each entry through its parameterless constructor and then
                    // fills members through the setters from objectsUserFiltersEntryPropInit. No
                    // parameterized constructor is used, so both constructor-parameter slots stay
                    // null. The initializer lambda ignores its argument and uses the options
                    // captured from this method.
                    ObjectCreator = static () => new global::ConfigurationData.objectsUserFiltersEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => objectsUserFiltersEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserFiltersEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsUserFiltersEntrySerializeHandler
                };
                // CreateObjectInfo joins the creator, lazy property initializer and direct handler
                // into one info bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsUserFiltersEntry>(options, objectInfo);
                // A null type-level NumberHandling leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches, so the info names this context as its resolver whether it came
            // from a runtime converter or from the object metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the two string members of objectsUserFiltersEntry, userident at index 0 and
        /// JSON at index 1. JSON is an ordinary string property, so any text it holds is written as
        /// an escaped JSON string, not embedded as nested JSON.
        /// </summary>
        private static JsonPropertyInfo[] objectsUserFiltersEntryPropInit(JsonSerializerOptions options)
        {
            // Two slots, one for each infoN built below.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            // The string argument matches the declared type of userident, which the attribute
            // lookup also checks.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserFiltersEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserFiltersEntry)obj).userident,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserFiltersEntry)obj).userident = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "userident",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserFiltersEntry).GetProperty("userident", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // userident is placed first, the same order the entry handler writes.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Same shape as info0. Because JsonPropertyName is null, the output key is literally
            // "JSON".
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserFiltersEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserFiltersEntry)obj).JSON,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserFiltersEntry)obj).JSON = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "JSON",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserFiltersEntry).GetProperty("JSON", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Filling index 1 completes the array; both slots must be set before it is returned.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            return properties;
        }

        /// <summary>
        /// Writes one entry directly, in the same order as the property array.
        /// Utf8JsonWriter.WriteString writes JSON null for a null string, so userident "u1" with a
        /// null JSON member gives {"userident":"u1","JSON":null}.
        /// </summary>
        private void objectsUserFiltersEntrySerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsUserFiltersEntry? value)
        {
            // A null entry in a list comes out as null instead of an object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The keys come from the shared PropName_ values, so the direct writer and the
            // metadata path must agree on the names.
            writer.WriteStartObject();
            // userident "u1" becomes the pair "userident":"u1".
            writer.WriteString(PropName_userident, value.userident);
            // A JSON value of {"a":1} is written as the escaped string "{\"a\":1}".
            writer.WriteString(PropName_JSON, value.JSON);
            writer.WriteEndObject();
        }


        /// <summary>
        /// Gives the type info for the objectsUserSettings container, fetched from Options on first
        /// read and then kept.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsUserSettings> objectsUserSettings
        {
            get => _objectsUserSettings ??= (JsonTypeInfo<global::ConfigurationData.objectsUserSettings>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsUserSettings));
        }

        /// <summary>
        /// Follows the same steps as Create_objectsUserFiltersEntry: a runtime converter from the
        /// options wins, and otherwise object metadata with a parameterless creator and the direct
        /// handler is built.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsUserSettings> Create_objectsUserSettings(JsonSerializerOptions options)
        {
            // With a runtime converter present, objectsUserSettingsPropInit and the handler below
            // are not used for this type.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsUserSettings>(options, out JsonTypeInfo<global::ConfigurationData.objectsUserSettings>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsUserSettings>
                {
                    // Reading fills the new instance through the entries setter from
                    // objectsUserSettingsPropInit.
                    ObjectCreator = static () => new global::ConfigurationData.objectsUserSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => objectsUserSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsUserSettingsSerializeHandler
                };
                // Binds the object metadata to the options passed in.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsUserSettings>(options, objectInfo);
                // Type-level number handling falls back to the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Assigned whichever branch produced the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the one-member description of objectsUserSettings, its entries list of settings
        /// entries.
        /// </summary>
        private static JsonPropertyInfo[] objectsUserSettingsPropInit(JsonSerializerOptions options)
        {
            // One slot, for entries alone.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];
            // Typed on the list of objectsUserSettingsEntry so the getter, setter and attribute
            // lookup agree on the member's type.
            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>>
            {
                // Defaults come from the options. The key stays "entries", the same key the
                // filters container uses, which is why both handlers can share PropName_entries.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserSettings),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserSettings)obj).entries,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserSettings)obj).entries = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettings).GetProperty("entries", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Stored at index 0, the only member.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Returned with entries as its only member.
            return properties;
        }

        /// <summary>
        /// Writes a settings container as an object with one "entries" key whose value comes from
        /// the settings list handler.
        /// </summary>
        private void objectsUserSettingsSerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsUserSettings? value)
        {
            // A null container is written as JSON null and nothing more.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The object opened here must be closed after the list is written.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_entries);
            // The list handler writes the array, or whatever it writes for a null list, as the
            // value of the "entries" key.
            ListobjectsUserSettingsEntrySerializeHandler(writer, value.entries);
            writer.WriteEndObject();
        }


        /// <summary>
        /// Gives the type info for objectsUserSettingsEntry, resolved through Options once and then
        /// reused.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsUserSettingsEntry> objectsUserSettingsEntry
        {
            get => _objectsUserSettingsEntry ??= (JsonTypeInfo<global::ConfigurationData.objectsUserSettingsEntry>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsUserSettingsEntry));
        }

        /// <summary>
        /// A runtime converter for the entry type takes over if present; otherwise object metadata
        /// with five string members is built.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsUserSettingsEntry> Create_objectsUserSettingsEntry(JsonSerializerOptions options)
        {
            // Only when this check fails is the object metadata below assembled.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsUserSettingsEntry>(options, out JsonTypeInfo<global::ConfigurationData.objectsUserSettingsEntry>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsUserSettingsEntry>
                {
                    // Entries are created empty and then filled one member at a time by the
                    // setters described in objectsUserSettingsEntryPropInit.
                    ObjectCreator = static () => new global::ConfigurationData.objectsUserSettingsEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => objectsUserSettingsEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettingsEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsUserSettingsEntrySerializeHandler
                };
                // Binds the metadata to the options captured by the initializer lambda.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsUserSettingsEntry>(options, objectInfo);
                // Number handling stays with the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // Marks this context as the resolver on either branch.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the five string members of a settings entry in the order userident, Views,
        /// Plans, Filters, KeyMap; the handler below writes the same order.
        /// </summary>
        private static JsonPropertyInfo[] objectsUserSettingsEntryPropInit(JsonSerializerOptions options)
        {
            // Five slots, one for each infoN; a new member needs both a slot here and a write in
            // the handler.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            // userident, at index 0.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserSettingsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).userident,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).userident = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "userident",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettingsEntry).GetProperty("userident", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 0 keeps userident as the first member, as in the filters entry.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Views is held as a string, so its content is written as a JSON string and not
            // expanded into an objectsUserViews object.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserSettingsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).Views,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).Views = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Views",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettingsEntry).GetProperty("Views", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Views at index 1.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Plans is a string member at index 2 and gets the options' defaults, since its
            // converter and ignore condition are null.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserSettingsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).Plans,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).Plans = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Plans",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettingsEntry).GetProperty("Plans", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Plans at index 2.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Filters is also a plain string, separate from the objectsUserFilters type described
            // above, and is written as a string value.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserSettingsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).Filters,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).Filters = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Filters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettingsEntry).GetProperty("Filters", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Filters at index 3.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // KeyMap is the last member, at index 4, also a string.
            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserSettingsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).KeyMap,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserSettingsEntry)obj).KeyMap = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KeyMap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserSettingsEntry).GetProperty("KeyMap", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // KeyMap at index 4 fills the final slot.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            return properties;
        }

        /// <summary>
        /// Writes one settings entry directly with five string pairs. For example, userident "u1",
        /// Views "v", a null Plans, Filters "f" and KeyMap "k" become
        /// {"userident":"u1","Views":"v","Plans":null,"Filters":"f","KeyMap":"k"}.
        /// </summary>
        private void objectsUserSettingsEntrySerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsUserSettingsEntry? value)
        {
            // A null entry becomes JSON null without keys.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The five writes must stay between start and end object for the output to stay a
            // single object.
            writer.WriteStartObject();
            writer.WriteString(PropName_userident, value.userident);
            writer.WriteString(PropName_Views, value.Views);
            writer.WriteString(PropName_Plans, value.Plans);
            writer.WriteString(PropName_Filters, value.Filters);
            // KeyMap is written last, matching its index in the property array.
            writer.WriteString(PropName_KeyMap, value.KeyMap);
            writer.WriteEndObject();
        }


        /// <summary>
        /// Gives the type info for objectsUserViews. The first read goes through
        /// Options.GetTypeInfo, and later reads return the stored instance.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsUserViews> objectsUserViews
        {
            get => _objectsUserViews ??= (JsonTypeInfo<global::ConfigurationData.objectsUserViews>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsUserViews));
        }

        /// <summary>
        /// Builds type info for objectsUserViews in the same way as the other types: a runtime
        /// converter is used as is, otherwise object metadata is assembled from
        /// objectsUserViewsPropInit and objectsUserViewsSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsUserViews> Create_objectsUserViews(JsonSerializerOptions options)
        {
            // The metadata path runs only when the options give no converter for objectsUserViews.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsUserViews>(options, out JsonTypeInfo<global::ConfigurationData.objectsUserViews>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsUserViews>
                {
                    // Reading starts from a parameterless objectsUserViews and then applies the
                    // member setters.
                    ObjectCreator = static () => new global::ConfigurationData.objectsUserViews(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => objectsUserViewsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserViews).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsUserViewsSerializeHandler
                };
                // The property initializer runs lazily with the options captured here, not when
                // this info is built.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsUserViews>(options, objectInfo);
                // A null value makes the type follow the options' number handling.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches so the info reports this context as its origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
