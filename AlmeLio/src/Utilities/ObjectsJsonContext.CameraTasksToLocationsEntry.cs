/*
 * Lets System.Text.Json read and write the camera-task list, the camera tagging settings and the
 * location list without reflecting over their members at run time. For each type, a public
 * property looks up its JsonTypeInfo through Options once and keeps it in a field. A Create_
 * builder makes the object metadata, which holds a parameterless creator, a lazy property list
 * from the matching PropInit method, and a SerializeHandler that writes the object straight to a
 * Utf8JsonWriter. The two wrapper types each carry one entries list, which is written through a
 * per-list handler.
 */
namespace AlmeLio.Utilities;

internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Lazily resolves the metadata for objectsCameraTasks from Options and caches it in
    /// _objectsCameraTasks, so later reads skip the lookup. The ?? check is not locked: two threads
    /// reading it for the first time may both call GetTypeInfo, and whichever assignment happens
    /// last is the one kept.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraTasks> objectsCameraTasks
    {
        get => _objectsCameraTasks ?? (_objectsCameraTasks = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraTasks>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraTasks)));
    }

    /// <summary>
    /// Builds the metadata for objectsCameraTasks from the given options, unless a runtime custom
    /// converter takes the type over; either way the result is stamped with this context as its
    /// resolver.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraTasks> Create_objectsCameraTasks(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When this returns true, jsonTypeInfo already wraps a converter chosen at run time, and
        // all of the member-by-member metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraTasks>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraTasks> jsonTypeInfo))
        {
            // Describes how to construct, populate and write the object; the serializer reads
            // these delegates instead of reflecting over the type.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraTasks>
            {
                // Instances come only from the parameterless constructor.
                // ObjectWithParameterizedConstructorCreator is null, so deserialization creates an
                // empty object and then fills entries through the property setter. The property
                // list is built lazily from the captured options; the initializer ignores its
                // context argument.
                ObjectCreator = static () => new global::ConfigurationData.objectsCameraTasks(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => objectsCameraTasksPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTasks).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [], null),
                SerializeHandler = objectsCameraTasksSerializeHandler
            };
            // Combines the object description with the options into typed metadata. From here on,
            // reads use ObjectCreator plus the property setters, and writes may go through
            // objectsCameraTasksSerializeHandler.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraTasks>(options, objectInfo);
            // A null NumberHandling sets no type-level override, so the options' own number
            // handling applies to this type.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }
        // Set on both paths, including the custom-converter one, so the metadata always records
        // this context as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lists the JSON properties of objectsCameraTasks. The array length must equal the number of
    /// slots filled below; a slot left unfilled would hand a null entry to the serializer.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraTasksPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // One slot, for the single entries property.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
        // Maps entries as a plain public, non-virtual property with no custom converter, no ignore
        // rule and no JsonPropertyName override. The JSON name is therefore "entries", matching
        // the C# name exactly. The ! in the setter only silences nullable warnings, so a JSON null
        // still lands in entries as null.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraTasksEntry>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsCameraTasks),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsCameraTasks)obj).entries,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraTasks)obj).entries = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "entries",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTasks).GetProperty("entries", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraTasksEntry>), global::System.Array.Empty<global::System.Type>(), null)
        };
        // CreatePropertyInfo joins the property description with the options; the resulting
        // property info is what deserialization uses to find and set entries by name.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Returned once per metadata build, because PropertyMetadataInitializer calls this method
        // lazily rather than on every read.
        return properties;
    }

    /// <summary>
    /// Writes objectsCameraTasks directly as JSON, without going through the property metadata. The
    /// output has the shape {"entries": [...]}, with the list itself written by the list handler.
    /// </summary>
    private void objectsCameraTasksSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraTasks value)
    {
        // A null object becomes a JSON null rather than an empty object, and nothing further is
        // written.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Uses the shared PropName_entries name field, so the objectsCameraTasks and
        // objectsLocations handlers both write the same property name.
        writer.WritePropertyName(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_entries);
        // The property name has already been written, so the list handler must write exactly one
        // JSON value, the array or null, to keep the object well formed.
        ListobjectsCameraTasksEntrySerializeHandler(writer, value.entries);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Same lazy lookup and cache as objectsCameraTasks, here for a single list item held in
    /// _objectsCameraTasksEntry.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraTasksEntry> objectsCameraTasksEntry
    {
        get => _objectsCameraTasksEntry ?? (_objectsCameraTasksEntry = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraTasksEntry>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraTasksEntry)));
    }

    /// <summary>
    /// Builds the item metadata in the same way as the list wrapper: a custom-converter check
    /// first, then a parameterless creator, a lazy property list and a direct write handler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraTasksEntry> Create_objectsCameraTasksEntry(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If a runtime custom converter claims the item type, its metadata is used as is and only
        // the resolver stamp below still applies.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraTasksEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraTasksEntry> jsonTypeInfo))
        {
            // Items are created empty through the parameterless constructor and then filled
            // through the name setter; no constructor parameters are bound.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraTasksEntry>
            {
                ObjectCreator = static () => new global::ConfigurationData.objectsCameraTasksEntry(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => objectsCameraTasksEntryPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTasksEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [], null),
                SerializeHandler = objectsCameraTasksEntrySerializeHandler
            };
            // Produces the typed item metadata that the entries list of objectsCameraTasks relies
            // on for each element.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraTasksEntry>(options, objectInfo);
            // A null override, so items follow the options' number handling.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }
        // Marks this context as the source of the item metadata, on both paths.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lists the one JSON property of a camera-task item, its name string.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraTasksEntryPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length stays in step with the single info filled below.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
        // Maps name as a public string property with no converter, ignore rule or renaming, so the
        // JSON key is "name". A JSON null assigns null, because the ! in the setter has no effect
        // at run time.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsCameraTasksEntry),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsCameraTasksEntry)obj).name,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraTasksEntry)obj).name = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTasksEntry).GetProperty("name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Registers the only property of the item.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        return properties;
    }

    /// <summary>
    /// Writes a camera-task item as {"name": ...}, or as a JSON null when the item itself is null.
    /// </summary>
    private void objectsCameraTasksEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraTasksEntry value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Utf8JsonWriter.WriteString writes a JSON null when value.name is null, so an item whose
        // name is unset still produces valid output.
        writer.WriteString(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_name, value.name);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists the five JSON properties of objectsCameraTagging in the same order that
    /// objectsCameraTaggingSerializeHandler writes them: enabled, tagsnapshots, tagrecordings,
    /// minscore, alerttags.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraTaggingPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length is 5, one slot for each info below. Adding or removing a property means
        // changing this count, the assignments and the write handler together.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
        // enabled maps to a bool. A JSON null cannot be stored in a bool, so a null for this key
        // is rejected rather than defaulted.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsCameraTagging),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsCameraTagging)obj).enabled,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraTagging)obj).enabled = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "enabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTagging).GetProperty("enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Slot 0 holds enabled; the slot index fixes the property order in the metadata.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // tagsnapshots is another bool, mapped under the same JSON name as the C# name.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsCameraTagging),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsCameraTagging)obj).tagsnapshots,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraTagging)obj).tagsnapshots = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "tagsnapshots",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTagging).GetProperty("tagsnapshots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Slot 1 holds tagsnapshots.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        // tagrecordings is the third bool, again with no renaming or ignore rule.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsCameraTagging),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsCameraTagging)obj).tagrecordings,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraTagging)obj).tagrecordings = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "tagrecordings",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTagging).GetProperty("tagrecordings", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Slot 2 holds tagrecordings.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        // minscore is a double. With no NumberHandling of its own, whether quoted numbers or named
        // literals are accepted depends only on the options.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsCameraTagging),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsCameraTagging)obj).minscore,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraTagging)obj).minscore = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "minscore",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTagging).GetProperty("minscore", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Slot 3 holds minscore.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        // alerttags is stored as a single string, not a list; any splitting of it into separate
        // tags happens outside this mapping.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsCameraTagging),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsCameraTagging)obj).alerttags,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraTagging)obj).alerttags = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "alerttags",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraTagging).GetProperty("alerttags", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Slot 4 holds alerttags.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
        // Property infos come back in slot order, matching the order of the write calls in the
        // handler.
        return properties;
    }

    /// <summary>
    /// Writes all five tagging fields as one JSON object, or a JSON null when the object is null.
    /// Every field is always written, even at its default value; for example, a default instance
    /// gives false, false, false, 0 and null.
    /// </summary>
    private void objectsCameraTaggingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraTagging value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // The property names come from the shared PropName_ fields, so they must stay equal to the
        // PropertyName values above for written JSON to read back in.
        writer.WriteStartObject();
        writer.WriteBoolean(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_enabled, value.enabled);
        writer.WriteBoolean(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_tagsnapshots, value.tagsnapshots);
        writer.WriteBoolean(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_tagrecordings, value.tagrecordings);
        // Utf8JsonWriter.WriteNumber rejects NaN and infinities with an exception, so minscore
        // must be finite when written this way.
        writer.WriteNumber(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_minscore, value.minscore);
        // A null alerttags is written as a JSON null, not as an empty string.
        writer.WriteString(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_alerttags, value.alerttags);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lazily resolves and caches the objectsLocations metadata in _objectsLocations. As with the
    /// other cached properties, concurrent first reads may each perform the lookup.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsLocations> objectsLocations
    {
        get => _objectsLocations ?? (_objectsLocations = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsLocations>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsLocations)));
    }

    /// <summary>
    /// Builds the objectsLocations metadata: a custom-converter check, then a parameterless
    /// creator, a lazy property list and a direct write handler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsLocations> Create_objectsLocations(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime custom converter, if one is found, replaces all of the member metadata below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsLocations>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsLocations> jsonTypeInfo))
        {
            // Locations objects are created empty and then have entries set through the property
            // setter; no constructor parameters are bound.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsLocations>
            {
                ObjectCreator = static () => new global::ConfigurationData.objectsLocations(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => objectsLocationsPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsLocations).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [], null),
                SerializeHandler = objectsLocationsSerializeHandler
            };
            // Yields the typed metadata used to read and write the locations wrapper.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsLocations>(options, objectInfo);
            // No type-level number override, so the options' setting applies.
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }
        // Set for both the converter path and the built path.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lists the single JSON property of objectsLocations, its entries list of location items.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsLocationsPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // One slot, for entries.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
        // Same shape as the camera-task wrapper, but typed as a list of objectsLocationsEntry. The
        // JSON key is "entries", and a JSON null sets the list to null.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsLocationsEntry>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ConfigurationData.objectsLocations),
            Converter = null,
            Getter = static obj => ((global::ConfigurationData.objectsLocations)obj).entries,
            Setter = static (obj, value) => ((global::ConfigurationData.objectsLocations)obj).entries = value!,
            IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
            PropertyName = "entries",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsLocations).GetProperty("entries", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsLocationsEntry>), global::System.Array.Empty<global::System.Type>(), null)
        };
        // Registers entries as the only property of the wrapper.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        return properties;
    }

    /// <summary>
    /// Writes {"entries": [...]} for a locations wrapper, or a JSON null when the wrapper is null.
    /// </summary>
    private void objectsLocationsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsLocations value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Reuses the same PropName_entries name as the camera-task wrapper.
        writer.WritePropertyName(global::AlmeLio.Utilities.ObjectsJsonContext.PropName_entries);
        // Must write exactly one JSON value after the property name, so that the closing
        // WriteEndObject produces valid JSON.
        ListobjectsLocationsEntrySerializeHandler(writer, value.entries);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lazily resolves and caches the metadata for a single location item in
    /// _objectsLocationsEntry.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsLocationsEntry> objectsLocationsEntry
    {
        get => _objectsLocationsEntry ?? (_objectsLocationsEntry = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsLocationsEntry>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsLocationsEntry)));
    }

    /// <summary>
    /// Builds the location-item metadata in the same steps as the other types, with its property
    /// list from objectsLocationsEntryPropInit.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsLocationsEntry> Create_objectsLocationsEntry(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime custom converter found here takes over the item type entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsLocationsEntry>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsLocationsEntry> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsLocationsEntry>
            {
                // Location items are created empty and filled through setters; writes may go
                // straight through objectsLocationsEntrySerializeHandler.
                ObjectCreator = static () => new global::ConfigurationData.objectsLocationsEntry(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => objectsLocationsEntryPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsLocationsEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [], null),
                SerializeHandler = objectsLocationsEntrySerializeHandler
            };
            // Yields the typed metadata that the entries list of objectsLocations uses for each
            // element.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsLocationsEntry>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
        }
        // Marks this context as the source of the item metadata before returning it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
