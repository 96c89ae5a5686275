/*
 * Describes two configuration types to System.Text.Json through explicit accessors, so the
 * serializer does not discover their members by itself. For the PTZ schedule entry, one method
 * builds metadata for nine members (names, getters, setters and attribute lookups), and a separate
 * handler writes the same nine members straight to a Utf8JsonWriter in the same order. For the
 * recorder type, a factory builds object metadata that creates instances through the parameterless
 * constructor and defers property setup until it is first needed. A public accessor caches the
 * recorder metadata after its first lookup through Options. Adding, removing or renaming a
 * schedule-entry member means changing both the property list and the write handler.
 */
#nullable disable
namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Cached metadata for objectsCameraRecorder, for callers that need a typed JsonTypeInfo to
        /// pass to serializer calls.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraRecorder> objectsCameraRecorder
        {
            // The first read asks Options for the type info and stores it in
            // _objectsCameraRecorder. Later reads return that stored instance without another
            // lookup; the cast is needed because GetTypeInfo returns the non-generic base type.
            get => _objectsCameraRecorder ?? (_objectsCameraRecorder = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraRecorder>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraRecorder)));
        }

        /// <summary>
        /// Builds the nine property descriptors for objectsCameraPtzscheduleEntry. They are used on
        /// paths that go through metadata rather than the write handler, such as deserialization.
        /// Each options instance gets its own descriptors, because CreatePropertyInfo binds each
        /// one to the options passed in.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraPtzscheduleEntryPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size must match the number of infoN blocks below (nine, indexes 0 to 8); a tenth
            // assignment without resizing would throw IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];
            // Each descriptor follows the same pattern: its generic argument is the member's CLR
            // type, so values move in and out without boxing through the typed Getter and Setter.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // These flags describe the member as a public, non-virtual instance property, the
                // same shape that the reflection lookup in AttributeProviderFactory searches for.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).command,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).command = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "command",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("command", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // The time member is a DateTime, so reading and writing use the serializer's built-in
            // DateTime handling unless the options supply another converter for DateTime.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).time,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).time = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "time",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("time", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)};
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info1);
            // repeat, count, timetype and offset are all plain ints. NumberHandling null means
            // they follow whatever number handling the options set, for example whether quoted
            // numbers are accepted.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).repeat,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).repeat = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "repeat",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("repeat", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null)};
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).count,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).count = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "count",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("count", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null)};
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).timetype,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).timetype = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "timetype",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("timetype", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null)};
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).offset,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).offset = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "offset",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("offset", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null)};
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).daysofweek,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).daysofweek = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "daysofweek",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("daysofweek", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            // active is a bool, so it maps to JSON true or false through the default Boolean
            // converter.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).active,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).active = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "active",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("active", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)};
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            // id is the last descriptor, at index 8. Its position here matches the last write in
            // objectsCameraPtzscheduleEntrySerializeHandler.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).id,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraPtzscheduleEntry)obj).id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "id",
                JsonPropertyName = null,
                AttributeProviderFactory =  static () => typeof(global::ConfigurationData.objectsCameraPtzscheduleEntry).GetProperty("id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)};
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

            // The array order sets the order in which metadata-driven serialization visits the
            // members.
            return properties;
        }

        /// <summary>
        /// Writes one schedule entry directly, without going through the property descriptors
        /// above. It depends on the PropName_* names declared with this class, and the member order
        /// must stay in line with objectsCameraPtzscheduleEntryPropInit.
        /// </summary>
        private void objectsCameraPtzscheduleEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraPtzscheduleEntry value)
        {
            // A null entry becomes the JSON literal null instead of an object, so a list holding a
            // null entry round-trips as null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every member is written on each call: there are no ignore conditions here, so
            // default values such as 0 or false still appear in the output.
            writer.WriteStartObject();
            writer.WriteString(PropName_command, value.command);
            // This DateTime overload writes the value as an ISO 8601 string, for example
            // 2020-01-02T03:04:05 for an unspecified-kind value.
            writer.WriteString(PropName_time, value.time);
            // The int members are written as JSON numbers, not quoted strings, whatever
            // number-handling setting the options hold.
            writer.WriteNumber(PropName_repeat, value.repeat);
            writer.WriteNumber(PropName_count, value.count);
            writer.WriteNumber(PropName_timetype, value.timetype);
            writer.WriteNumber(PropName_offset, value.offset);
            writer.WriteString(PropName_daysofweek, value.daysofweek);
            writer.WriteBoolean(PropName_active, value.active);
            writer.WriteString(PropName_id, value.id);

            // Closing the object here keeps the writer balanced for the enclosing array or object
            // the caller is writing.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Produces the metadata for objectsCameraRecorder. It honors a custom converter added to
        /// the options at runtime; otherwise it describes the type as an object built member by
        /// member.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraRecorder> Create_objectsCameraRecorder(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options hold a converter for objectsCameraRecorder, that converter's type
            // info is returned as is, and none of the object setup below runs.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraRecorder>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraRecorder> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraRecorder>
                {
                    // Deserialization first calls the public parameterless constructor, then
                    // assigns each member through its setter.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraRecorder(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraRecorderPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraRecorder).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = objectsCameraRecorderSerializeHandler
                };

                // The objectInfo values are turned into type info bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraRecorder>(options, objectInfo);
                // Null number handling at type level leaves the options' own setting in force for
                // the recorder's numeric members.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both paths mark this context as the resolver that produced the type info, including
            // the runtime custom-converter path.
            jsonTypeInfo.OriginatingResolver = this;
            // The result is returned without caching here; the objectsCameraRecorder accessor
            // above keeps its own cached copy.
            return jsonTypeInfo;
        }
    }
}
