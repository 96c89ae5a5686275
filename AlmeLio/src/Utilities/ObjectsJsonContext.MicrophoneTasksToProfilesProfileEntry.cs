/*
 * Supplies System.Text.Json contracts for the microphone-task and profile configuration types, so
 * they can be read and written without discovering members by reflection. Each Create_ method
 * first gives way to a runtime custom converter found in the options. Otherwise it builds object
 * metadata from a parameterless constructor, a lazily run property initializer and a direct-write
 * serialize handler. The PropInit methods describe each member's getter, setter, declared type and
 * JSON name. The serialize handlers nest through list handlers for the entries collections, and
 * the public typed properties cache each resolved JsonTypeInfo after the first lookup through
 * Options.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using static AlmeLio.Utilities.ConfigurationData;

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {

        #region Type info properties

        /// <summary>
        /// Builds the contract for the task container. A converter supplied at runtime wins;
        /// otherwise the object metadata assembled here is used.
        /// </summary>
        private JsonTypeInfo<objectsMicrophoneTasks> Create_objectsMicrophoneTasks(JsonSerializerOptions options)
        {
            // When the options carry a converter for this type, the call returns true and that
            // converter's info is used as is, so nothing in the block below applies to it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<objectsMicrophoneTasks>(options, out JsonTypeInfo<objectsMicrophoneTasks>? jsonTypeInfo))
            {
                // With no parameterized creator, deserialization calls the parameterless
                // constructor first and then assigns each property through its setter. The
                // attribute provider factory reflects over that same constructor only when
                // attribute data is actually requested.
                JsonObjectInfoValues<objectsMicrophoneTasks> objectInfo = new JsonObjectInfoValues<objectsMicrophoneTasks>
                {
                    ObjectCreator = () => new global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasks(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsMicrophoneTasksPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasks).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsMicrophoneTasksSerializeHandler,
                };
                // Property metadata is not built here: PropertyMetadataInitializer ignores its
                // argument and calls objectsMicrophoneTasksPropInit with the captured options when
                // the library first needs the member list.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves the options-wide number handling in force for this
                // type.
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }
            // Runs on both branches, so the returned info is tied to this context whether it came
            // from a converter or from the metadata above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns one JsonPropertyInfo per serialized member. The array length must equal the
        /// number of slots filled below, which is one here.
        /// </summary>
        private static JsonPropertyInfo[] objectsMicrophoneTasksPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            // Describes the entries list as a public, non-virtual property with no custom
            // converter. Because JsonPropertyName is null, the JSON name derives from PropertyName
            // and any naming policy in the options. The setter's null-forgiving operator only
            // silences the compiler, so a JSON null is stored as a null list.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry>?> info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasks),
                Converter = null,
                Getter = static obj => ((global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasks)obj).entries,
                Setter = static (obj, value) => ((global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasks)obj).entries = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasks).GetProperty("entries", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(List<global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo binds the description to the options; the slot index fixes this
            // member's position in the returned metadata.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }
        /// <summary>
        /// Writes the container straight to the writer when the library takes the fast path: a JSON
        /// null for a null value, or an object with a single entries key whose value the list
        /// handler produces.
        /// </summary>
        private void objectsMicrophoneTasksSerializeHandler(Utf8JsonWriter writer, global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasks? value)
        {
            // A null container becomes a bare JSON null rather than an empty object, so the caller
            // still receives exactly one JSON value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The key comes from the PropName_entries field, which objectsProfilesSerializeHandler
            // also uses, so both containers write the same key text.
            writer.WritePropertyName(PropName_entries);
            // The property name is already pending, so the list handler must write exactly one
            // complete value (an array or null); a validating Utf8JsonWriter throws if the object
            // ends with a name but no value.
            ListobjectsMicrophoneTasksEntrySerializeHandler(writer, value.entries);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Resolves the entry contract on first read by asking Options for it and casting the
        /// result. The ??= keeps that result in the backing field, so later reads skip the lookup.
        /// </summary>
        public JsonTypeInfo<objectsMicrophoneTasksEntry> objectsMicrophoneTasksEntry =>
            _objectsMicrophoneTasksEntry ??= (JsonTypeInfo<objectsMicrophoneTasksEntry>)Options.GetTypeInfo(typeof(objectsMicrophoneTasksEntry));

        /// <summary>
        /// Follows the same pattern as the task container, differing only in the target type, the
        /// property initializer and the serialize handler.
        /// </summary>
        private JsonTypeInfo<objectsMicrophoneTasksEntry> Create_objectsMicrophoneTasksEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<objectsMicrophoneTasksEntry>(options, out JsonTypeInfo<objectsMicrophoneTasksEntry>? jsonTypeInfo))
            {
                JsonObjectInfoValues<objectsMicrophoneTasksEntry> objectInfo = new JsonObjectInfoValues<objectsMicrophoneTasksEntry>
                {
                    ObjectCreator = () => new global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsMicrophoneTasksEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsMicrophoneTasksEntrySerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// A task entry exposes one serialized member, its name string, so the array has a single
        /// slot.
        /// </summary>
        private static JsonPropertyInfo[] objectsMicrophoneTasksEntryPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            // Describes name as a public string property. JSON null passes through the
            // null-forgiving setter and is stored as null.
            JsonPropertyInfoValues<string?> info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry),
                Converter = null,
                Getter = static obj => ((global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry)obj).name,
                Setter = static (obj, value) => ((global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry)obj).name = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "name",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry).GetProperty("name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }
        /// <summary>
        /// Writes a task entry as a one-key object. A null entry inside a list becomes a JSON null
        /// element at the same position.
        /// </summary>
        private void objectsMicrophoneTasksEntrySerializeHandler(Utf8JsonWriter writer, global::AlmeLio.Utilities.ConfigurationData.objectsMicrophoneTasksEntry? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Utf8JsonWriter.WriteString writes a JSON null when the string is null, so an unset
            // name still yields a valid key-value pair.
            writer.WriteString(PropName_name, value.name);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the profile-container contract in the same way as the entry property: the first
        /// read resolves it through Options and later reads return the stored field.
        /// </summary>
        public JsonTypeInfo<objectsProfiles> objectsProfiles =>
            _objectsProfiles ??= (JsonTypeInfo<objectsProfiles>)Options.GetTypeInfo(typeof(objectsProfiles));

        /// <summary>
        /// Builds the profile container's contract, mirroring the task container but typed for a
        /// list of profiles.
        /// </summary>
        private JsonTypeInfo<objectsProfiles> Create_objectsProfiles(JsonSerializerOptions options)
        {
            // A runtime converter for the profile container replaces this whole description,
            // including its serialize handler.
            if (!TryGetTypeInfoForRuntimeCustomConverter<objectsProfiles>(options, out JsonTypeInfo<objectsProfiles>? jsonTypeInfo))
            {
                JsonObjectInfoValues<objectsProfiles> objectInfo = new JsonObjectInfoValues<objectsProfiles>
                {
                    ObjectCreator = () => new global::AlmeLio.Utilities.ConfigurationData.objectsProfiles(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsProfilesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfiles).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsProfilesSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The profile container has one member, its entries list of profiles.
        /// </summary>
        private static JsonPropertyInfo[] objectsProfilesPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            // The member is also called entries here but is typed as a list of profiles; the
            // attribute provider looks it up by that exact name and list type.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile>?> info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfiles),
                Converter = null,
                Getter = static obj => ((global::AlmeLio.Utilities.ConfigurationData.objectsProfiles)obj).entries,
                Setter = static (obj, value) => ((global::AlmeLio.Utilities.ConfigurationData.objectsProfiles)obj).entries = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfiles).GetProperty("entries", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(List<global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }
        /// <summary>
        /// Writes the profile container as an object with one entries key, delegating the array to
        /// ListobjectsProfilesProfileSerializeHandler, or writes JSON null for a null container.
        /// </summary>
        private void objectsProfilesSerializeHandler(Utf8JsonWriter writer, global::AlmeLio.Utilities.ConfigurationData.objectsProfiles? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Uses the same shared key field as the task container, so changing PropName_entries
            // renames the key in both outputs.
            writer.WritePropertyName(PropName_entries);
            ListobjectsProfilesProfileSerializeHandler(writer, value.entries);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazily resolves and stores the single-profile contract; the cast assumes Options returns
        /// info typed for objectsProfilesProfile.
        /// </summary>
        public JsonTypeInfo<objectsProfilesProfile> objectsProfilesProfile =>
            _objectsProfilesProfile ??= (JsonTypeInfo<objectsProfilesProfile>)Options.GetTypeInfo(typeof(objectsProfilesProfile));

        /// <summary>
        /// Builds the contract for one profile. This is the only type here with two members, so its
        /// initializer and handler differ from the single-member pattern.
        /// </summary>
        private JsonTypeInfo<objectsProfilesProfile> Create_objectsProfilesProfile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<objectsProfilesProfile>(options, out JsonTypeInfo<objectsProfilesProfile>? jsonTypeInfo))
            {
                JsonObjectInfoValues<objectsProfilesProfile> objectInfo = new JsonObjectInfoValues<objectsProfilesProfile>
                {
                    ObjectCreator = () => new global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsProfilesProfilePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsProfilesProfileSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the two profile members in a fixed order: the entry list in slot 0 and name in
        /// slot 1.
        /// </summary>
        private static JsonPropertyInfo[] objectsProfilesProfilePropInit(JsonSerializerOptions options)
        {
            // The size is two because both info0 and info1 are stored below; adding a member means
            // growing this array and filling the new slot.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            // The list member is named entry (singular) on the profile, unlike the entries lists
            // on the containers, and holds profile entries.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfileEntry>?> info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfileEntry>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile),
                Converter = null,
                Getter = static obj => ((global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile)obj).entry,
                Setter = static (obj, value) => ((global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile)obj).entry = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "entry",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile).GetProperty("entry", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(List<global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfileEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Describes the profile's name string; a JSON null is stored as null through the
            // null-forgiving setter.
            JsonPropertyInfoValues<string?> info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile),
                Converter = null,
                Getter = static obj => ((global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile)obj).name,
                Setter = static (obj, value) => ((global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile)obj).name = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "name",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile).GetProperty("name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Slot order follows the declaration order above; the serialize handler writes the two
            // members in that same order.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }
        /// <summary>
        /// Writes a profile as an object whose first key holds the entry array and whose second key
        /// holds the name. For example, a profile with two entries and a null name produces a
        /// two-element array followed by a JSON null for the name.
        /// </summary>
        private void objectsProfilesProfileSerializeHandler(Utf8JsonWriter writer, global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfile? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The entry list is written first, so the list handler must finish its whole value
            // before the name key is written.
            writer.WritePropertyName(PropName_entry);
            ListobjectsProfilesProfileEntrySerializeHandler(writer, value.entry);
            // Completes the second member; if the name is null, WriteString emits a JSON null
            // instead of skipping the key.
            writer.WriteString(PropName_name, value.name);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Caches the profile-entry contract after the first resolution through Options, like the
        /// other typed properties.
        /// </summary>
        public JsonTypeInfo<objectsProfilesProfileEntry> objectsProfilesProfileEntry =>
            _objectsProfilesProfileEntry ??= (JsonTypeInfo<objectsProfilesProfileEntry>)Options.GetTypeInfo(typeof(objectsProfilesProfileEntry));

        /// <summary>
        /// Builds the contract for a single profile entry in the same converter-first,
        /// metadata-second pattern as the other types.
        /// </summary>
        private JsonTypeInfo<objectsProfilesProfileEntry> Create_objectsProfilesProfileEntry(JsonSerializerOptions options)
        {
            // A converter registered in the options for profile entries takes over here, and the
            // metadata block is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<objectsProfilesProfileEntry>(options, out JsonTypeInfo<objectsProfilesProfileEntry>? jsonTypeInfo))
            {
                JsonObjectInfoValues<objectsProfilesProfileEntry> objectInfo = new JsonObjectInfoValues<objectsProfilesProfileEntry>
                {
                    ObjectCreator = () => new global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfileEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsProfilesProfileEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::AlmeLio.Utilities.ConfigurationData.objectsProfilesProfileEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsProfilesProfileEntrySerializeHandler,
                };
                // Property metadata for profile entries is created only when first needed, through
                // the initializer lambda that captures these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Leaves number handling to the options, as every other type here does.
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }
            // Marks this context as the resolver of origin for the returned info on both branches,
            // matching the other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        #endregion
    }
}
