/*
 * Serializes a camera detector configuration, its zone map container and the container's entries,
 * and registers a camera dewarp type, all through System.Text.Json metadata on this context. Each
 * public type-info property caches what Options.GetTypeInfo returns for its type. Each Create_
 * method builds object metadata for one type from three parts: a parameterless creator used when
 * reading, a lazily run property initializer describing the settable properties, and a serialize
 * handler that writes the object straight to a Utf8JsonWriter. The write path nests: the detector
 * handler calls the zonemaps handler, which passes the entries list to a list handler, and each
 * entry is written as three strings. Every Create_ method records this context as the originating
 * resolver before it returns.
 */
#nullable enable
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CA1507 // Use nameof to express symbol names
#pragma warning disable IDE0300 // Simplify collection initialization
#pragma warning disable IDE0004, IDE1006
namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Writes a detector as one JSON object. Its members appear in the fixed order of the
        /// statements below, and their names come from the PropName_ fields. Booleans and numbers
        /// are written as JSON literals. Strings go through WriteString, which writes JSON null for
        /// a null string, so a null string member is still present in the output. Reordering the
        /// statements changes only the member order. Removing one drops that member from the
        /// output.
        /// </summary>
        private void objectsCameraDetectorSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraDetector value)
        {
            // A null detector is written as the single JSON literal null and the method returns. A
            // caller that has already written a property name therefore still gets exactly one
            // value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            global::System.Text.Json.JsonSerializerOptions options = this.Options;
            writer.WriteStartObject();
            // Utf8JsonWriter needs exactly one value after WritePropertyName, and the zonemaps
            // handler on the next line supplies it: an object, or null when zonemaps is null. The
            // two calls must stay together and in this order.
            writer.WritePropertyName(PropName_zonemaps);
            this.objectsCameraDetectorZonemapsSerializeHandler(writer, value.zonemaps);
            writer.WriteNumber(PropName_reolinkChannel, value.reolinkChannel);
            writer.WriteNumber(PropName_reolinkInterval, value.reolinkInterval);
            writer.WriteNumber(PropName_reolinkMode, value.reolinkMode);
            writer.WriteBoolean(PropName_reolinkSSL, value.reolinkSSL);
            writer.WriteBoolean(PropName_hikvisionSSL, value.hikvisionSSL);
            writer.WriteNumber(PropName_hikvisionSensitivity, value.hikvisionSensitivity);
            writer.WriteNumber(PropName_hikvisionPort, value.hikvisionPort);
            writer.WriteNumber(PropName_hikvisionChannel, value.hikvisionChannel);
            writer.WriteNumber(PropName_onvifMotionTimeout, value.onvifMotionTimeout);
            writer.WriteBoolean(PropName_ftpsnapshots, value.ftpsnapshots);
            writer.WriteNumber(PropName_checkCorners, value.checkCorners);
            writer.WriteNumber(PropName_motiontimeout, value.motiontimeout);
            writer.WriteBoolean(PropName_usesnapshoturi, value.usesnapshoturi);
            writer.WriteString(PropName_zonemap, value.zonemap);
            // This follows the same pairing as zonemaps. The list handler must write one value, an
            // array or null, directly after this name, or the writer is left expecting a value.
            writer.WritePropertyName(PropName_zonenames);
            this.ListStringSerializeHandler(writer, value.zonenames);
            writer.WriteString(PropName_zonemapid, value.zonemapid);
            writer.WriteString(PropName_zonematch, value.zonematch);
            writer.WriteBoolean(PropName_alertonfailure, value.alertonfailure);
            writer.WriteString(PropName_type, value.type);
            writer.WriteNumber(PropName_calibrationdelay, value.calibrationdelay);
            writer.WriteNumber(PropName_maxsensitivity, value.maxsensitivity);
            writer.WriteNumber(PropName_minsensitivity, value.minsensitivity);
            writer.WriteNumber(PropName_movementintervalnew, value.movementintervalnew);
            writer.WriteNumber(PropName_nomovementintervalnew, value.nomovementintervalnew);
            writer.WriteString(PropName_color, value.color);
            writer.WriteBoolean(PropName_recordondetect, value.recordondetect);
            writer.WriteBoolean(PropName_recordonalert, value.recordonalert);
            writer.WriteNumber(PropName_recordmode, value.recordmode);
            writer.WriteNumber(PropName_processinterval, value.processinterval);
            writer.WriteNumber(PropName_trackinterval, value.trackinterval);
            writer.WriteNumber(PropName_autooff, value.autooff);
            writer.WriteNumber(PropName_gain, value.gain);
            writer.WriteBoolean(PropName_highlight, value.highlight);
            writer.WriteBoolean(PropName_blur, value.blur);
            writer.WriteBoolean(PropName_grayscale, value.grayscale);
            writer.WriteNumber(PropName_mintravel, value.mintravel);
            writer.WriteNumber(PropName_mintime, value.mintime);
            writer.WriteNumber(PropName_minobjectwidth, value.minobjectwidth);
            writer.WriteNumber(PropName_maxobjectwidth, value.maxobjectwidth);
            writer.WriteNumber(PropName_minobjectheight, value.minobjectheight);
            writer.WriteNumber(PropName_maxobjectheight, value.maxobjectheight);
            writer.WriteNumber(PropName_threshold, value.threshold);
            writer.WriteString(PropName_tripwires, value.tripwires);
            writer.WriteNumber(PropName_wirecountmode, value.wirecountmode);
            writer.WriteNumber(PropName_wirealertmode, value.wirealertmode);
            writer.WriteString(PropName_haarcascade, value.haarcascade);
            writer.WriteBoolean(PropName_usegpu, value.usegpu);
            writer.WriteNumber(PropName_speedmax, value.speedmax);
            writer.WriteNumber(PropName_speedmin, value.speedmin);
            writer.WriteNumber(PropName_distancex, value.distancex);
            writer.WriteNumber(PropName_distancey, value.distancey);
            writer.WriteString(PropName_speedunit, value.speedunit);
            writer.WriteNumber(PropName_framesizeindex, value.framesizeindex);
            writer.WriteBoolean(PropName_count, value.count);
            writer.WriteNumber(PropName_alertcount, value.alertcount);
            writer.WriteNumber(PropName_alertcondition, value.alertcondition);
            writer.WriteNumber(PropName_minpersonconfidence, value.minpersonconfidence);
            writer.WriteBoolean(PropName_ainorepeat, value.ainorepeat);
            writer.WriteNumber(PropName_confidence, value.confidence);
            writer.WriteString(PropName_findobject, value.findobject);
            writer.WriteBoolean(PropName_aicrop, value.aicrop);
            writer.WriteString(PropName_aimaskzonemap, value.aimaskzonemap);
            writer.WriteNumber(PropName_aiinterval, value.aiinterval);
            writer.WriteString(PropName_aiident, value.aiident);
            writer.WriteBoolean(PropName_aifilteronfailure, value.aifilteronfailure);
            writer.WriteBoolean(PropName_aisnapshots, value.aisnapshots);
            writer.WriteBoolean(PropName_aisnapshotslabel, value.aisnapshotslabel);
            writer.WriteBoolean(PropName_useai, value.useai);
            writer.WriteBoolean(PropName_enabled, value.enabled);
            writer.WriteBoolean(PropName_heatmap, value.heatmap);
            writer.WriteNumber(PropName_minPixelStability, value.minPixelStability);
            writer.WriteBoolean(PropName_useHistory, value.useHistory);
            writer.WriteNumber(PropName_maxPixelStability, value.maxPixelStability);
            writer.WriteBoolean(PropName_parallelProcess, value.parallelProcess);
            writer.WriteString(PropName_backgroundSubtractor, value.backgroundSubtractor);
            writer.WriteNumber(PropName_trackingTimeout, value.trackingTimeout);
            writer.WriteNumber(PropName_movementTimeout, value.movementTimeout);
            writer.WriteString(PropName_tracker, value.tracker);
            writer.WriteNumber(PropName_maxObjects, value.maxObjects);
            writer.WriteBoolean(PropName_tripRepeat, value.tripRepeat);
            // Closes the object opened by WriteStartObject at the top of the method. Leaving it
            // out would leave the writer inside an unfinished object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns type info for the zone map container. On the first read, Options.GetTypeInfo
        /// resolves it and ??= stores the result in the backing field, so later reads skip the
        /// lookup. If two threads make the first read at the same time, both may resolve it, and
        /// the last write is the one kept.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemaps> objectsCameraDetectorZonemaps
        {
            get => this._objectsCameraDetectorZonemaps ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemaps>)this.Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraDetectorZonemaps));
        }

        /// <summary>
        /// Builds metadata for the zonemaps type, bound to the given options. If
        /// TryGetTypeInfoForRuntimeCustomConverter returns true, the type info it yields is used as
        /// it is. Otherwise object metadata is assembled from the values below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemaps> Create_objectsCameraDetectorZonemaps(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraDetectorZonemaps>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemaps> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraDetectorZonemaps> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraDetectorZonemaps>
                {
                    // When reading, the serializer creates an instance with the parameterless
                    // constructor and then fills it through the setters described by
                    // objectsCameraDetectorZonemapsPropInit, so the type has to keep a
                    // parameterless constructor. The property initializer is a delegate and runs
                    // only when property metadata is requested. SerializeHandler points the write
                    // path at objectsCameraDetectorZonemapsSerializeHandler.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraDetectorZonemaps(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraDetectorZonemapsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetectorZonemaps).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = this.objectsCameraDetectorZonemapsSerializeHandler
                };

                // CreateObjectInfo combines the values above into type info for these options.
                // Setting NumberHandling to null on the next line leaves no type-level override,
                // so any number handling comes from the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraDetectorZonemaps>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the origin of the type info on both branches, including the
            // case where the info came from TryGetTypeInfoForRuntimeCustomConverter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the one property of the zonemaps type, entries. The array length of 1 has to
        /// match the number of slots filled below.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraDetectorZonemapsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>?> __entries_Info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>?>
            {
                // The getter and setter cast the untyped object to the zonemaps type, so they
                // apply only to instances of that type. The setter's null-forgiving operator lets
                // a JSON null store a null list. JsonPropertyName is null, so the JSON name is
                // based on the member name "entries". The attribute factory finds that property by
                // name and by its List type through reflection.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetectorZonemaps),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetectorZonemaps)obj).entries,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetectorZonemaps)obj).entries = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetectorZonemaps).GetProperty("entries", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Turns the description into a JsonPropertyInfo bound to the options and stores it in
            // slot 0, the only slot.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, __entries_Info);

            return properties;
        }

        /// <summary>
        /// Writes the container as an object with the single member entries; a null container is
        /// written as the JSON literal null. The name comes from PropName_entries, the same way the
        /// detector's members get their names.
        /// </summary>
        private void objectsCameraDetectorZonemapsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraDetectorZonemaps value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            global::System.Text.Json.JsonSerializerOptions options = this.Options;
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_entries);
            // The list is read into a local and passed on unchanged, including null. How null and
            // each element are written is left to
            // ListobjectsCameraDetectorZonemapsEntrySerializeHandler.
            global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>? __value_entries = value.entries;
            this.ListobjectsCameraDetectorZonemapsEntrySerializeHandler(writer, __value_entries);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns type info for a single zone map entry. It is cached in its backing field on the
        /// first read, following the same pattern as the container property above.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemapsEntry> objectsCameraDetectorZonemapsEntry
        {
            get => this._objectsCameraDetectorZonemapsEntry ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>)this.Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry));
        }

        /// <summary>
        /// Builds metadata for a zone map entry in the same way as for the container. Type info
        /// from TryGetTypeInfoForRuntimeCustomConverter takes precedence; otherwise it is assembled
        /// from the creator, the property initializer and the serialize handler below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemapsEntry> Create_objectsCameraDetectorZonemapsEntry(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetectorZonemapsEntry> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraDetectorZonemapsEntry> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>
                {
                    // An entry is created with its parameterless constructor and then filled
                    // through the three string setters from
                    // objectsCameraDetectorZonemapsEntryPropInit. Writing goes through
                    // objectsCameraDetectorZonemapsEntrySerializeHandler.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraDetectorZonemapsEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraDetectorZonemapsEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = this.objectsCameraDetectorZonemapsEntrySerializeHandler
                };

                // Combines the values into entry type info. With NumberHandling null, the options
                // decide number handling, although the entry has no numeric members.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver behind the entry metadata on either branch.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the entry's three string properties, map, name and id, in slots 0, 1 and 2.
        /// The array size of 3 must equal the number of slots filled.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraDetectorZonemapsEntryPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> __map_Info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                // The three descriptions follow one pattern, so a renamed property needs changes
                // in three places: the getter and setter, PropertyName, and the name string passed
                // to GetProperty in AttributeProviderFactory. If the string and the property drift
                // apart, the reflection lookup finds nothing.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetectorZonemapsEntry)obj).map,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetectorZonemapsEntry)obj).map = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "map",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry).GetProperty("map", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 0 holds map. Slot order determines where each property sits in the array
            // returned to the library.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, __map_Info);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> __name_Info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetectorZonemapsEntry)obj).name,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetectorZonemapsEntry)obj).name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry).GetProperty("name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 1 holds name, built the same way as map.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, __name_Info);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> __id_Info = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraDetectorZonemapsEntry)obj).id,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraDetectorZonemapsEntry)obj).id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetectorZonemapsEntry).GetProperty("id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 2 holds id, which completes the three slots allocated above.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, __id_Info);

            return properties;
        }

        /// <summary>
        /// Writes an entry as an object with the members map, name and id, in that order. A null
        /// string is written as JSON null rather than skipped, so every non-null entry produces all
        /// three members. A null entry is written as the literal null.
        /// </summary>
        private void objectsCameraDetectorZonemapsEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraDetectorZonemapsEntry value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            global::System.Text.Json.JsonSerializerOptions options = this.Options;
            writer.WriteStartObject();
            writer.WriteString(PropName_map, value.map);
            writer.WriteString(PropName_name, value.name);
            writer.WriteString(PropName_id, value.id);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns type info for the camera dewarp type. It is resolved through Options.GetTypeInfo
        /// on the first read and cached by ??= in its backing field.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDewarp> objectsCameraDewarp
        {
            get => this._objectsCameraDewarp ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDewarp>)this.Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraDewarp));
        }

        /// <summary>
        /// Builds metadata for the dewarp type using the same steps as the zone map types. Type
        /// info from TryGetTypeInfoForRuntimeCustomConverter is preferred; otherwise it is built
        /// from a parameterless creator, objectsCameraDewarpPropInit and
        /// objectsCameraDewarpSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDewarp> Create_objectsCameraDewarp(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraDewarp>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDewarp> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraDewarp> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraDewarp>
                {
                    // Reading creates a dewarp instance with its parameterless constructor. The
                    // property descriptions come from objectsCameraDewarpPropInit only when they
                    // are requested, and writing is routed to objectsCameraDewarpSerializeHandler.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraDewarp(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraDewarpPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDewarp).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = this.objectsCameraDewarpSerializeHandler
                };

                // Combines the values into dewarp type info. A null NumberHandling leaves number
                // handling to the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraDewarp>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the origin of the dewarp metadata, whichever branch produced
            // it, and returns it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CA1507 // Use nameof to express symbol names
#pragma warning restore IDE0300 // Simplify collection initialization
#pragma warning restore IDE0004, IDE1006
