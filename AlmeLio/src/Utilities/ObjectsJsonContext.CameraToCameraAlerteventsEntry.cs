/*
 * Supplies System.Text.Json metadata and direct writers for a camera configuration object, its
 * alert-event container, the entries in that container, and the camera alerts type. Each typed
 * public property caches its type info in a field on first use, obtaining it through
 * Options.GetTypeInfo, which resolves back into this context's Create_ method for that type. Each
 * Create_ method either adopts a custom converter registered on the options or builds object
 * metadata from a creator, a deferred property-list initializer and a serialize handler. The
 * serialize handlers write straight to a Utf8JsonWriter, nesting by calling the handler of each
 * child type, and they take their property names from PropName_ fields shared across the partial
 * class.
 */
namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one camera as a JSON object: first each nested settings section, then the scalar
        /// fields, always in this fixed order. Each nested section is a property name followed by a
        /// call into that section's own handler, so each child handler must write exactly one JSON
        /// value (an object or null) to complete the pair.
        /// </summary>
        private void objectsCameraSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCamera value)
        {
            // A null camera becomes a JSON null value rather than an empty object, so the caller
            // still gets a complete value after the property name it already wrote.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // The name must come before the child handler runs, because the child writes only a
            // value. Two names in a row with no value between them leave the writer in an invalid
            // state, which a validating Utf8JsonWriter rejects.
            writer.WritePropertyName(PropName_settings);
            objectsCameraSettingsSerializeHandler(writer, value.settings);
            writer.WritePropertyName(PropName_dewarp);
            objectsCameraDewarpSerializeHandler(writer, value.dewarp);
            writer.WritePropertyName(PropName_gpu);
            objectsCameraGpuSerializeHandler(writer, value.gpu);
            writer.WritePropertyName(PropName_gpuNew);
            objectsCameraGpuNewSerializeHandler(writer, value.gpuNew);
            writer.WritePropertyName(PropName_ftp);
            objectsCameraFtpSerializeHandler(writer, value.ftp);
            writer.WritePropertyName(PropName_savelocal);
            objectsCameraSavelocalSerializeHandler(writer, value.savelocal);
            writer.WritePropertyName(PropName_tagging);
            objectsCameraTaggingSerializeHandler(writer, value.tagging);
            writer.WritePropertyName(PropName_detector);
            objectsCameraDetectorSerializeHandler(writer, value.detector);
            writer.WritePropertyName(PropName_lpr);
            objectsCameraLprSerializeHandler(writer, value.lpr);
            writer.WritePropertyName(PropName_face);
            objectsCameraFaceSerializeHandler(writer, value.face);
            writer.WritePropertyName(PropName_objectdetect);
            objectsCameraObjectdetectSerializeHandler(writer, value.objectdetect);
            writer.WritePropertyName(PropName_analytics);
            objectsCameraAnalyticsSerializeHandler(writer, value.analytics);
            writer.WritePropertyName(PropName_openai);
            objectsCameraOpenaiSerializeHandler(writer, value.openai);
            writer.WritePropertyName(PropName_recorder);
            objectsCameraRecorderSerializeHandler(writer, value.recorder);
            writer.WritePropertyName(PropName_alerts);
            objectsCameraAlertsSerializeHandler(writer, value.alerts);
            // The alertevents handler is defined below in this file: it writes null for a missing
            // container, otherwise an object holding the entries list.
            writer.WritePropertyName(PropName_alertevents);
            objectsCameraAlerteventsSerializeHandler(writer, value.alertevents);
            writer.WritePropertyName(PropName_tasks);
            objectsCameraTasksSerializeHandler(writer, value.tasks);
            writer.WritePropertyName(PropName_ptzschedule);
            objectsCameraPtzscheduleSerializeHandler(writer, value.ptzschedule);
            writer.WritePropertyName(PropName_ptzpatrol);
            objectsCameraPtzpatrolSerializeHandler(writer, value.ptzpatrol);
            // From here on, values are written inline with no helper calls; numbers and booleans
            // can be written directly as JSON literals.
            writer.WriteNumber(PropName_id, value.id);
            // WriteString writes a JSON null when the string is null, so a camera with no name
            // still produces the property, with a null value.
            writer.WriteString(PropName_name, value.name);
            writer.WriteString(PropName_notes, value.notes);
            writer.WriteString(PropName_description, value.description);
            writer.WriteString(PropName_directory, value.directory);
            // The three orientation flags are written as JSON true/false literals next to the
            // string rotateMode and numeric flipmode, with no check that they agree.
            writer.WriteBoolean(PropName_flipx, value.flipx);
            writer.WriteBoolean(PropName_flipy, value.flipy);
            writer.WriteBoolean(PropName_rotate90, value.rotate90);
            writer.WriteString(PropName_rotateMode, value.rotateMode);
            writer.WriteNumber(PropName_flipmode, value.flipmode);
            writer.WriteNumber(PropName_spin, value.spin);
            // Position and size are written as four separate numbers rather than as a nested
            // object, so a reader must look for them at the top level of the camera object.
            writer.WriteNumber(PropName_x, value.x);
            writer.WriteNumber(PropName_y, value.y);
            writer.WriteNumber(PropName_width, value.width);
            writer.WriteNumber(PropName_height, value.height);
            writer.WriteString(PropName_resolution, value.resolution);
            writer.WriteNumber(PropName_ptzprovider, value.ptzprovider);
            writer.WriteNumber(PropName_ptz, value.ptz);
            writer.WriteNumber(PropName_ptzentryindex, value.ptzentryindex);
            writer.WriteNumber(PropName_newrecordingcount, value.newrecordingcount);
            writer.WriteNumber(PropName_locationIndex, value.locationIndex);
            writer.WriteNumber(PropName_alertGroupIndex, value.alertGroupIndex);
            // Closes the object opened above; every return path after WriteStartObject must reach
            // this call, or the writer is left with an unclosed object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// The first read calls Options.GetTypeInfo, which resolves through this context into
        /// Create_objectsCameraAlertevents; the ??= stores the result so later reads skip the
        /// lookup. The cast holds because the resolver returns the typed info for the exact type
        /// requested.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlertevents> objectsCameraAlertevents
        {
            get => _objectsCameraAlertevents ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlertevents>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraAlertevents));
        }

        /// <summary>
        /// Builds the metadata the serializer uses to read and write the alert-event container. If
        /// TryGetTypeInfoForRuntimeCustomConverter finds a converter for this type on the options,
        /// that result is kept and the object description below is skipped, so a registered
        /// converter overrides this metadata.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlertevents> Create_objectsCameraAlertevents(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraAlertevents>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlertevents> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAlertevents> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAlertevents>
                {
                    // Reading JSON first creates an empty instance with the parameterless
                    // constructor, then assigns each property through the setters declared in the
                    // property initializer; leaving the parameterized creator null means no
                    // constructor-argument binding takes place.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraAlertevents(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraAlerteventsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlertevents).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsCameraAlerteventsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraAlertevents>(options, objectInfo);
                // Default number handling means numbers under this type are neither read from nor
                // written as quoted strings unless something else overrides it.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both paths, so even converter-backed info records this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the single entries property. The array length must equal the number of infos
        /// filled in, because an unfilled slot would stay null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraAlerteventsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAlertevents),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsCameraAlertevents)obj).entries,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAlertevents)obj).entries = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlertevents).GetProperty("entries", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes the container as an object with a single entries property and no other members;
        /// the list itself is written by the list handler defined elsewhere in the class.
        /// </summary>
        private void objectsCameraAlerteventsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraAlertevents value)
        {
            // A missing container is written as null, which gives the camera handler its required
            // single value after the alertevents name.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_entries);
            ListobjectsCameraAlerteventsEntrySerializeHandler(writer, value.entries);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Same caching pattern as the container property above: the first read resolves through
        /// Create_objectsCameraAlerteventsEntry and later reads use the stored field.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerteventsEntry> objectsCameraAlerteventsEntry
        {
            get => _objectsCameraAlerteventsEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerteventsEntry>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraAlerteventsEntry));
        }

        /// <summary>
        /// Entries follow the same path as the container: a converter found on the options wins,
        /// otherwise object metadata is built with a parameterless creator and the handler below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerteventsEntry> Create_objectsCameraAlerteventsEntry(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraAlerteventsEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerteventsEntry> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAlerteventsEntry> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAlerteventsEntry>
                {
                    // Each entry read from JSON starts as a fresh instance with all five strings
                    // at whatever the constructor leaves them, and only properties present in the
                    // input are then assigned.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraAlerteventsEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraAlerteventsEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlerteventsEntry).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsCameraAlerteventsEntrySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraAlerteventsEntry>(options, objectInfo);
                // As with the container, number handling is left at its default because every
                // member of an entry is a string.
                jsonTypeInfo.NumberHandling = default;
            }

            // Ties the entry metadata to this context on both paths, so resolution of related
            // types goes back through the same resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraAlerteventsEntryPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Five slots, filled as type, then param1 to param4 at indices 0 to 4. This order
            // matches the order the handler below writes, so both paths produce the same property
            // order.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAlerteventsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).type,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).type = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlerteventsEntry).GetProperty("type", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo binds each description to the given options, so per-property
            // settings left null or default here pick up the option-wide behavior.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAlerteventsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param1,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param1 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "param1",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlerteventsEntry).GetProperty("param1", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAlerteventsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param2,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param2 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "param2",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlerteventsEntry).GetProperty("param2", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // If a slot were skipped when entries are added or removed, the array would keep a
            // null at that index; each index from 0 to 4 is assigned exactly once.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAlerteventsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param3,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param3 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "param3",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlerteventsEntry).GetProperty("param3", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAlerteventsEntry),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param4,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAlerteventsEntry)obj).param4 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "param4",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlerteventsEntry).GetProperty("param4", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // The last slot, index 4, completes the array of five declared at the top of the
            // method.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            return properties;
        }

        /// <summary>
        /// Writes one entry as an object with five string properties in fixed order. For example,
        /// an entry with type set and all four params null produces one string value followed by
        /// four JSON nulls, since WriteString writes null for a null string.
        /// </summary>
        private void objectsCameraAlerteventsEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraAlerteventsEntry value)
        {
            // A null entry inside the list is written as a JSON null element rather than being
            // dropped, so list length is kept on output.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_type, value.type);
            writer.WriteString(PropName_param1, value.param1);
            writer.WriteString(PropName_param2, value.param2);
            writer.WriteString(PropName_param3, value.param3);
            writer.WriteString(PropName_param4, value.param4);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Same caching pattern for the camera alerts type: the first read resolves through
        /// Create_objectsCameraAlerts, later reads return the stored field.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerts> objectsCameraAlerts
        {
            get => _objectsCameraAlerts ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerts>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraAlerts));
        }

        /// <summary>
        /// Follows the same order as the other Create_ methods: check for a runtime converter,
        /// otherwise describe the object, then mark this context as the originating resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerts> Create_objectsCameraAlerts(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraAlerts>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAlerts> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAlerts> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAlerts>
                {
                    // Deserialization of alerts also depends on a parameterless constructor, and
                    // the property list comes from objectsCameraAlertsPropInit, which is declared
                    // elsewhere in the class.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraAlerts(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraAlertsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAlerts).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsCameraAlertsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraAlerts>(options, objectInfo);
                // Default number handling again: numbers under alerts are not quoted or unquoted
                // by this metadata.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            // The caller, reached through Options.GetTypeInfo, stores this result; the typed
            // property above then caches it in its field.
            return jsonTypeInfo;
        }
    }
}
