/*
 * Serialization support for three configuration types: a profile entry, a PTZ schedule entry and a
 * schedule. System.Text.Json uses it to read and write them through fixed metadata and direct
 * writers. Each public property caches a JsonTypeInfo that it fetches from Options.GetTypeInfo.
 * Each Create_ method builds that metadata unless a runtime custom converter takes over. A
 * PropInit method lists per-property getters and setters, and a SerializeHandler writes the object
 * token by token with Utf8JsonWriter. Nested lists are handed off to List...SerializeHandler
 * methods, and JSON keys come from the shared PropName_ fields.
 */
#pragma warning disable CS8618, CS9113 // Non-nullable field is uninitialized. Consider declaring as nullable.

namespace AlmeLio.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {

        /// <summary>
        /// Writes a profile entry directly to the writer without consulting property metadata, so
        /// the order of the calls below is the key order in the output JSON. Adding a property to
        /// the type means adding a write here as well, or the property will not appear in fast-path
        /// output.
        /// </summary>
        private void objectsProfilesProfileEntrySerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsProfilesProfileEntry value)
        {
            // A null profile becomes a JSON null token instead of an empty object, which keeps the
            // writer balanced when the profile sits inside an array or another object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Only the key is written here; the list handler then writes the value for
            // ptz_schedule, so the two calls must stay adjacent.
            writer.WritePropertyName(PropName_ptz_schedule);
            ListobjectsProfilesProfilePTZScheduleEntrySerializeHandler(writer, value.ptz_schedule);
            // WriteNumber always emits a JSON number token, so number-handling settings on the
            // options (such as writing numbers as strings) do not reach these fields on this path.
            writer.WriteNumber(PropName_objecttypeid, value.objecttypeid);
            writer.WriteNumber(PropName_objectid, value.objectid);
            writer.WriteNumber(PropName_recordmode, value.recordmode);
            // Each flag is written as a JSON true or false literal, with no omission when the
            // value is false.
            writer.WriteBoolean(PropName_enabled, value.enabled);
            writer.WriteBoolean(PropName_photos_enabled, value.photos_enabled);
            writer.WriteBoolean(PropName_ftp_enabled, value.ftp_enabled);
            writer.WriteBoolean(PropName_timelapse_enabled, value.timelapse_enabled);
            writer.WriteBoolean(PropName_face_enabled, value.face_enabled);
            writer.WriteBoolean(PropName_object_enabled, value.object_enabled);
            writer.WriteBoolean(PropName_aiscene_enabled, value.aiscene_enabled);
            writer.WriteBoolean(PropName_ftp_photos_enabled, value.ftp_photos_enabled);
            writer.WriteBoolean(PropName_lpr_enabled, value.lpr_enabled);
            writer.WriteBoolean(PropName_detector_enabled, value.detector_enabled);
            writer.WriteBoolean(PropName_cloud_enabled, value.cloud_enabled);
            writer.WriteBoolean(PropName_cloud_photos_enabled, value.cloud_photos_enabled);
            writer.WriteBoolean(PropName_plugin_enabled, value.plugin_enabled);
            writer.WriteBoolean(PropName_forced_record, value.forced_record);
            writer.WriteBoolean(PropName_alerts_enabled, value.alerts_enabled);
            // Utf8JsonWriter.WriteString writes JSON null when the string is null, so
            // detector_type, action_config and objectdetect_model_endpoint keep their keys even
            // when unset.
            writer.WriteString(PropName_detector_type, value.detector_type);
            writer.WriteNumber(PropName_detector_min_sensitivity, value.detector_min_sensitivity);
            writer.WriteNumber(PropName_detector_max_sensitivity, value.detector_max_sensitivity);
            writer.WriteNumber(PropName_detector_gain, value.detector_gain);
            writer.WriteString(PropName_action_config, value.action_config);
            writer.WriteBoolean(PropName_push_enabled, value.push_enabled);
            writer.WriteBoolean(PropName_messaging_enabled, value.messaging_enabled);
            writer.WriteNumber(PropName_minimum_interval, value.minimum_interval);
            writer.WriteString(PropName_objectdetect_model_endpoint, value.objectdetect_model_endpoint);
            writer.WriteNumber(PropName_objectdetect_confidence, value.objectdetect_confidence);

            // Closes the object opened above; every non-null path must reach this call, or the
            // writer's depth tracking fails on the next write.
            writer.WriteEndObject();
        }

        /// <summary>
        /// The backing field stays null until the first read. After that the same JsonTypeInfo
        /// instance is returned without asking the options again.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry> objectsProfilesProfilePTZScheduleEntry
        {
            get => _objectsProfilesProfilePTZScheduleEntry ??= (JsonTypeInfo<global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry));
        }

        /// <summary>
        /// Builds the PTZ schedule entry metadata. When the options hold a custom converter for
        /// this type, TryGetTypeInfoForRuntimeCustomConverter supplies the type info and none of
        /// the object metadata below is created.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry> Create_objectsProfilesProfilePTZScheduleEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry>(options, out JsonTypeInfo<global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry> jsonTypeInfo))
            {
                // The parameterless-constructor creator is what deserialization uses, and it sets
                // properties afterwards through the setters from PropInit. Property metadata is
                // supplied through a callback, so the PropInit array is built only when the
                // metadata is first needed.
                JsonObjectInfoValues<global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry> objectInfo = new()
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsProfilesProfilePTZScheduleEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsProfilesProfilePTZScheduleEntrySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null leaves number handling to whatever the options specify instead of
                // overriding it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so even a converter-backed type info records this context as
            // the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns one JsonPropertyInfo per serialized member: two here, id then active. The array
        /// length must match the number of slots filled, or a null entry is left behind.
        /// </summary>
        private static JsonPropertyInfo[] objectsProfilesProfilePTZScheduleEntryPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            // The getter and setter cast the untyped object to the entry type. The value! in the
            // setter only silences nullability warnings and does not stop a null string from being
            // assigned.
            JsonPropertyInfoValues<string> propertyInfo0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry)obj).id,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry)obj).id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry).GetProperty("id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The AttributeProviderFactory above finds the id property by reflection using its
            // name and type. A rename or type change on the class must be mirrored there, or the
            // lookup fails.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo0);

            // Describes the boolean active member in the same way, with a plain bool getter and
            // setter and no custom converter.
            JsonPropertyInfoValues<bool> propertyInfo1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry)obj).active,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry)obj).active = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "active",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry).GetProperty("active", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The index fixes this property's position in the metadata; active follows id.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo1);

            // The array is handed back to the property-metadata callback that is set in
            // Create_objectsProfilesProfilePTZScheduleEntry.
            return properties;
        }
        /// <summary>
        /// Writes a PTZ schedule entry as a two-key object, id and active; a null id comes out as
        /// JSON null. It is the same method assigned as SerializeHandler above, so metadata-driven
        /// and fast-path output agree on member names.
        /// </summary>
        private void objectsProfilesProfilePTZScheduleEntrySerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The key order written here (id, then active) matches the index order in
            // objectsProfilesProfilePTZScheduleEntryPropInit.
            writer.WriteString(PropName_id, value.id);
            writer.WriteBoolean(PropName_active, value.active);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached accessor for the schedule type info, filled on first access from
        /// Options.GetTypeInfo.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsSchedule> objectsSchedule
        {
            get => _objectsSchedule ??= (JsonTypeInfo<global::ConfigurationData.objectsSchedule>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsSchedule));
        }

        /// <summary>
        /// Follows the same steps as the PTZ entry: a runtime custom converter for objectsSchedule
        /// wins, and otherwise object metadata is built from the parameterless constructor and
        /// objectsSchedulePropInit.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsSchedule> Create_objectsSchedule(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsSchedule>(options, out JsonTypeInfo<global::ConfigurationData.objectsSchedule> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ConfigurationData.objectsSchedule> objectInfo = new()
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsSchedule(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsSchedulePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsSchedule).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsScheduleSerializeHandler
                };

                // CreateObjectInfo combines the options with the values above; the property
                // callback has not run yet at this point.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The schedule exposes a single member, entries, so the array has exactly one slot.
        /// </summary>
        private static JsonPropertyInfo[] objectsSchedulePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            // Declared as List of objectsScheduleEntry, so element metadata is resolved separately
            // through the objectsScheduleEntry type info when the list is read or written via
            // metadata.
            JsonPropertyInfoValues<List<global::ConfigurationData.objectsScheduleEntry>> propertyInfo0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsSchedule),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsSchedule)obj).entries,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsSchedule)obj).entries = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsSchedule).GetProperty("entries", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(List<global::ConfigurationData.objectsScheduleEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Storing at index 0 fills the only slot; the returned array is complete.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, propertyInfo0);

            return properties;
        }
        /// <summary>
        /// Writes a schedule as an object with one entries key; a null schedule becomes JSON null.
        /// </summary>
        private void objectsScheduleSerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsSchedule value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The key is written first and ListobjectsScheduleEntrySerializeHandler supplies the
            // value, keeping the writer inside the open object.
            writer.WritePropertyName(PropName_entries);
            ListobjectsScheduleEntrySerializeHandler(writer, value.entries);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached accessor for the schedule entry type info, used for the elements of
        /// objectsSchedule.entries.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsScheduleEntry> objectsScheduleEntry
        {
            get => _objectsScheduleEntry ??= (JsonTypeInfo<global::ConfigurationData.objectsScheduleEntry>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsScheduleEntry));
        }

        /// <summary>
        /// Builds schedule entry metadata in the same way as the other Create_ methods, with its
        /// own PropInit and SerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsScheduleEntry> Create_objectsScheduleEntry(JsonSerializerOptions options)
        {
            // If a converter registered on the options handles objectsScheduleEntry, that
            // converter decides the format and the handler named below is not used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsScheduleEntry>(options, out JsonTypeInfo<global::ConfigurationData.objectsScheduleEntry> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ConfigurationData.objectsScheduleEntry> objectInfo = new()
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsScheduleEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsScheduleEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsScheduleEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsScheduleEntrySerializeHandler
                };

                // Number handling is cleared on the next line for the same reason as in the other
                // types: the options' setting applies.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Recorded on every path so the resulting type info is tied back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
