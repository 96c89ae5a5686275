/*
 * Describes to System.Text.Json how to read and write each of the twenty-two members of
 * ConfigurationData.objectsMicrophone, inside the partial ObjectsJsonContext. Its one method fills
 * a fixed-size array of JsonPropertyInfo, one slot per member. For each slot it builds a
 * JsonPropertyInfoValues record holding a static getter and setter, the JSON key and a lazy
 * reflection lookup, then passes that record and the caller's options to
 * JsonMetadataServices.CreatePropertyInfo. Every entry leaves the converter, ignore condition,
 * number handling and custom JSON name at null, so the options passed in decide all of those. No
 * state is shared between calls; each call builds new metadata.
 */
namespace AlmeLio.Utilities
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Takes the serializer options and returns the property metadata for objectsMicrophone, in
        /// the order the members are listed below. Each call allocates and fills a new array and
        /// nothing is cached here, so the caller decides whether the result is reused. The options
        /// argument is handed to every CreatePropertyInfo call, so converters, naming and null
        /// handling for all entries come from this one object.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsMicrophonePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 22 must equal the number of slots filled below, which are indices 0
            // through 21. Adding a member means raising this size and adding a matching slot.
            // Writing past the end throws IndexOutOfRangeException, and a larger array than is
            // filled leaves null entries at the end.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[22];
            // Entry for the settings member. The Getter casts the untyped object to
            // objectsMicrophone, so calling it with any other type throws InvalidCastException.
            // Because the lambdas are static they capture nothing. Converter is null, so the
            // converter for objectsMicrophoneSettings is looked up through the options rather than
            // fixed here.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneSettings> values0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).settings,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).settings = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "settings",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("settings", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneSettings), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo combines the values record with the options into one
            // JsonPropertyInfo. The slot index sets its place in the list, and without order
            // attributes the serializer writes properties in list order, so "settings" is written
            // first.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values0);
            // Entry for detector. JsonPropertyName is null, so the JSON key is PropertyName,
            // "detector", passed through the options' naming policy if one is set. When reading,
            // matching is case-sensitive unless the options enable case-insensitive names.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneDetector> values1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).detector,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).detector = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "detector",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("detector", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneDetector), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 1, written right after settings.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values1);
            // Entry for recorder. AttributeProviderFactory runs only when attributes are needed.
            // GetProperty with the exact return type and an empty index-type array matches only a
            // non-indexed property named "recorder" of type objectsMicrophoneRecorder, and it
            // returns null when no such property exists.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneRecorder> values2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).recorder,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).recorder = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "recorder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("recorder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneRecorder), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 2 of 22.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values2);
            // Entry for alerts. IgnoreCondition is null, so whether a null value is skipped on
            // write follows the options' DefaultIgnoreCondition. For example, with WhenWritingNull
            // set and alerts holding null, the "alerts" key is left out of the output.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneAlerts> values3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).alerts,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).alerts = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "alerts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("alerts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneAlerts), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 3 of 22.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values3);
            // Entry for alertevents. The key is the name exactly as spelled, all lowercase, so
            // input that spells it differently, such as "alertEvents", does not bind to this
            // member unless case-insensitive matching is on in the options.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneAlertevents> values4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).alertevents,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).alertevents = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "alertevents",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("alertevents", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneAlertevents), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 4 of 22.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values4);
            // Entry for tasks. Same pattern as the entries above: read through the static getter,
            // assigned through the static setter, and converted by whatever converter the options
            // give for objectsMicrophoneTasks.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneTasks> values5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).tasks,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).tasks = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "tasks",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("tasks", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneTasks), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 5 of 22.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values5);
            // Entry for listen. Both IsPublic and IsProperty are set to true here, while the
            // reflection lookup below also searches non-public members, so the attribute lookup
            // still finds a matching property whatever its access level.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneListen> values6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).listen,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).listen = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "listen",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("listen", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneListen), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 6 of 22.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values6);
            // Entry for schedule, the last of the eight object-typed members in slots 0 through 7.
            // Every entry after this one holds an int, string or bool.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::ConfigurationData.objectsMicrophoneSchedule> values7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).schedule,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).schedule = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "schedule",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("schedule", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::ConfigurationData.objectsMicrophoneSchedule), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 7 of 22.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values7);
            // Entry for id, an int. NumberHandling is null, so the options' NumberHandling
            // applies. Under the default strict handling only a JSON number inside the Int32 range
            // is accepted. For example, "id": "7" or "id": 3000000000 makes deserialization throw
            // JsonException.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).id,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 8 of 22.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values8);
            // Entry for name, typed string?. The null-forgiving ! in the setter only silences the
            // nullable warning. A JSON null is assigned to name as null, with no check or
            // replacement.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> values9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).name,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 9 of 22.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values9);
            // Entry for notes. Like name, any JSON string is stored unchanged, including an empty
            // string, and a JSON null stores null.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> values10 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).notes,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).notes = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "notes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("notes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 10 of 22.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values10);
            // Entry for description, handled the same way as the other string members: no length
            // limit and no trimming are applied here.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> values11 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).description,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).description = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 11 of 22.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values11);
            // Entry for directory. The string is read and written as-is. No path normalisation or
            // existence check happens in this metadata.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> values12 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).directory,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).directory = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "directory",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("directory", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 12 of 22.
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values12);
            // Entry for the member x, an int stored under the key "x". Its range and number rules
            // are the same as for id.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values13 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).x,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).x = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "x",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("x", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 13 of 22.
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values13);
            // Entry for the member y, an int stored under the key "y". It sits directly after x in
            // the written output.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values14 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).y,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).y = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "y",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("y", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 14 of 22.
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values14);
            // Entry for width. Nothing here checks the range, so zero or negative values in JSON
            // are read and stored unchanged.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values15 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).width,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).width = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("width", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 15 of 22.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values15);
            // Entry for height. Like width, any Int32 value is accepted without a check.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values16 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).height,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).height = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "height",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("height", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 16 of 22.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values16);
            // Entry for newrecordingcount, an int. The key is all lowercase and must match
            // exactly, unless the options allow case-insensitive matching.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values17 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).newrecordingcount,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).newrecordingcount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "newrecordingcount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("newrecordingcount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 17 of 22.
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values17);
            // Entry for deleted, a bool. Only the JSON literals true and false are accepted. For
            // example, "deleted": 1 or "deleted": "true" throws JsonException during
            // deserialization.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> values18 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).deleted,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).deleted = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "deleted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("deleted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 18 of 22.
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values18);
            // Entry for surfaceID. The key keeps its mixed case, "surfaceID", unless a naming
            // policy in the options changes it. A key with different case, such as "surfaceId",
            // does not match by default.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values19 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).surfaceID,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).surfaceID = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "surfaceID",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("surfaceID", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 19 of 22.
            properties[19] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values19);
            // Entry for locationIndex, an int. The value is stored as given; nothing here checks
            // it against any list, and any Int32 value, including negative ones, passes.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values20 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).locationIndex,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).locationIndex = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "locationIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("locationIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 20 of 22.
            properties[20] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values20);
            // Entry for alertGroupIndex, the last member. Like locationIndex, it is a plain int
            // with no bounds check in this metadata.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> values21 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophone),
                Converter = null,
                Getter = static (obj) => ((global::ConfigurationData.objectsMicrophone)obj).alertGroupIndex,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophone)obj).alertGroupIndex = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "alertGroupIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetProperty("alertGroupIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Index 21 is the last slot, so after this line every element of the 22-length array
            // holds a JsonPropertyInfo and none is left null.
            properties[21] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, values21);
            // The filled array goes back to the caller. This method keeps no reference to the
            // array.
            return properties;
        }
    }
}
