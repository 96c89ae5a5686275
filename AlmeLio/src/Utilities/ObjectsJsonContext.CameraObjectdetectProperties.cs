/*
 * Builds the System.Text.Json property metadata for objectsCameraObjectdetect, so that
 * ObjectsJsonContext can read and write that type through fixed getters and setters instead of
 * looking up its members at run time. The single method fills a 37-slot array. For each property
 * it describes the property's type, JSON name, getter, setter and a lazy reflection lookup for
 * attributes in a typed JsonPropertyInfoValues record, then binds that record to the options
 * passed in through JsonMetadataServices.CreatePropertyInfo. No slot sets an order value, so
 * properties are written in slot order. One property, staticfilter, is kept out of JSON
 * altogether. The disabled warnings cover nullability mismatches and the trimming and dynamic-code
 * checks raised by the GetProperty calls inside those lookups.
 */
#pragma warning disable CS8765 // Nullability of type of parameter doesn't match overriden member (possibly because of nullability attributes).
#pragma warning disable CS8767 // Nullability of reference types in type of parameter doesn't match implicitly implemented member (possibly because of nullability attributes).
#pragma warning disable CS8714 // The type cannot be used as type parameter in the generic type or method. Nullability of type argument doesn't match 'notnull' constraint.
#pragma warning disable CS8764 // Nullability of return type doesn't match overridden member (possibly because of nullability attributes).
#pragma warning disable IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code
#pragma warning disable IL3050 // Members annotated with 'RequiresDynamicCodeAttribute' require runtime code generation that cannot run in restricted execution environments.

using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ConfigurationData;
using ConfigurationData.XFormsModeling;
using AlmeLio;

namespace AlmeLio.Utilities
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(objects))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.32716")]
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Takes the options that every resulting JsonPropertyInfo is bound to. Any converter,
        /// naming policy, case rule or number handling set on those options applies to each slot
        /// that leaves its own value null or default, and here that is every slot. Each call builds
        /// a new array and new JsonPropertyInfo objects, and nothing in this method caches them.
        /// Slots 0 through 36 are all filled before the array is returned.
        /// </summary>
        private static JsonPropertyInfo[] objectsCameraObjectdetectPropInit(JsonSerializerOptions options)
        {
            // The size must match the highest index filled below plus one (36 + 1 = 37). Adding a
            // property means raising this number and using index 37. Writing properties[37] into
            // this array would throw IndexOutOfRangeException, and a size with no matching
            // assignment would leave a null slot.
            var properties = new JsonPropertyInfo[37];
            // Slot 0 maps showconfidence as a bool. Both lambdas cast the untyped obj to
            // objectsCameraObjectdetect, so handing them any other type throws
            // InvalidCastException. With Converter null, the bool converter from options is used,
            // and by default it accepts only the JSON literals true and false. A string "true" or
            // the number 1 fails with JsonException.
            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).showconfidence,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).showconfidence = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "showconfidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("showconfidence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The type argument is inferred from info0 here. This is the same bool-typed call that
            // later slots write out as CreatePropertyInfo<bool>.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Slot 1, labelcolor, is a string. The value! in the setter only silences the nullable
            // warning. A JSON null still reaches the setter and is stored as null, so code reading
            // labelcolor after deserialization has to allow for null.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).labelcolor,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).labelcolor = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "labelcolor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("labelcolor", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The type here (string), the type in JsonPropertyInfoValues<string> and
            // typeof(string) in the GetProperty call all have to agree. If the member's type
            // changes, all three change together.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Slot 2 maps label as a bool. Because JsonPropertyName is null, the key that is
            // written and matched comes from PropertyName, passed through any naming policy on the
            // options. Matching is case-sensitive unless the options say otherwise, so with
            // default options a key "Label" does not match this slot and is skipped.
            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).label,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).label = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            // Slot 3, linewidth, is an int. NumberHandling default sets no per-slot override. With
            // default options the JSON must therefore hold a plain integer: 3 is read, while 2.5
            // and the quoted "3" both throw JsonException.
            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).linewidth,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).linewidth = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "linewidth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("linewidth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // When writing, the int goes out as a bare JSON number, for example 3, never as a
            // quoted string, unless the options set a number handling that writes numbers as
            // strings.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, info3);
            // Slot 4, color, is a string. A JSON number such as 255 is not turned into text. The
            // string converter takes only a JSON string or null and throws JsonException on any
            // other token.
            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).color,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).color = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("color", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            // Slot 5, modelident, is a string. AttributeProviderFactory is only a stored lambda:
            // its GetProperty lookup runs when attributes are requested, not while this array is
            // built. It searches public and non-public instance properties named "modelident"
            // whose type is exactly string and that take no index parameters. If none matches,
            // GetProperty returns null.
            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).modelident,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).modelident = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "modelident",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("modelident", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).aiident,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).aiident = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "aiident",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("aiident", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            // Slot 7, enabled, is a bool. IgnoreCondition is null here, so a false value is still
            // written as "enabled": false. Only an options-level setting such as
            // DefaultIgnoreCondition = WhenWritingDefault would leave it out.
            var info7 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).enabled,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            // Slot 8, feedback, is a bool. The setter runs only for keys present in the JSON. If
            // the key is missing, feedback keeps whatever value the instance held when it was
            // created.
            var info8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).feedback,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).feedback = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "feedback",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("feedback", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);
            // Slot 9, usegpu, is a bool. If one JSON object repeats a key, the setter runs once
            // per occurrence under default options, and the last value wins. For example,
            // "usegpu": true followed by "usegpu": false leaves false.
            var info9 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).usegpu,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).usegpu = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "usegpu",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("usegpu", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);
            // Slot 10, device, is a string. Nothing in this record limits length or content, so
            // any JSON string text is stored exactly as read, after unescaping.
            var info10 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).device,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).device = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "device",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("device", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<string>(options, info10);
            // Slot 11, mode, is an int. A value outside the int range, such as 3000000000, is not
            // wrapped around; reading it throws JsonException. Negative values such as -1 are
            // accepted, because nothing here limits the range.
            var info11 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).mode,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).mode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "mode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<int>(options, info11);
            // Slot 12, interval, is a double, so both 5 and 2.5 are read. Under default number
            // handling the JSON literals NaN and Infinity are not accepted on reading. A NaN or
            // infinite value in interval cannot be written either, and serializing it throws.
            var info12 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).interval,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).interval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "interval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("interval", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<double>(options, info12);
            // Slot 13, processrate, is a double. A JSON number is parsed to the nearest double and
            // written back in shortest round-trip form, so 0.1 read in is written out again as
            // 0.1.
            var info13 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).processrate,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).processrate = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "processrate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("processrate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo<double>(options, info13);
            // Slot 14, confidence, is an int, not a double. The JSON 75 is read, but 0.75 throws
            // JsonException, unlike the double slots 12 and 13.
            var info14 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).confidence,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).confidence = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "confidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("confidence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[14] = JsonMetadataServices.CreatePropertyInfo<int>(options, info14);
            // Slot 15, findobject, is a single string. A JSON array such as ["a","b"] is rejected
            // because the string converter takes only a string or null token, so several values
            // have to arrive inside one string.
            var info15 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).findobject,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).findobject = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "findobject",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("findobject", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[15] = JsonMetadataServices.CreatePropertyInfo<string>(options, info15);
            // Slot 16, snapshots, is a bool. Since bool is a non-nullable value type, a JSON null
            // here throws JsonException instead of reaching the setter.
            var info16 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).snapshots,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).snapshots = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "snapshots",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("snapshots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[16] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info16);
            // Slot 17, minSnapshotInterval, is an int whose PropertyName keeps its mixed case.
            // With default options, the key "minsnapshotinterval" in all lower case does not match
            // it and is skipped, leaving the existing value in place.
            var info17 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).minSnapshotInterval,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).minSnapshotInterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "minSnapshotInterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("minSnapshotInterval", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[17] = JsonMetadataServices.CreatePropertyInfo<int>(options, info17);
            // Slot 18, aisnapshotslabel, is a bool. IsExtensionData is false on this and every
            // other slot, so JSON keys that match no slot are not gathered into any member. With
            // default options such keys are skipped silently.
            var info18 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).aisnapshotslabel,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).aisnapshotslabel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "aisnapshotslabel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("aisnapshotslabel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[18] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info18);
            // Slot 19, norepeatphoto, is a bool. HasJsonInclude false fits IsPublic true: the
            // public getter and setter are reached directly, and no JsonInclude marking is needed
            // for the slot to take part.
            var info19 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).norepeatphoto,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).norepeatphoto = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "norepeatphoto",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("norepeatphoto", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[19] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info19);
            // Slot 20, norepeatalert, is a bool. IsProperty true marks this as a property rather
            // than a field. That matches the GetProperty call in its AttributeProviderFactory,
            // which would not find a field of the same name.
            var info20 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).norepeatalert,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).norepeatalert = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "norepeatalert",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("norepeatalert", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[20] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info20);
            // Slot 21, usesnapshoturi, is a bool. The getter and setter are static lambdas with no
            // captured state. The instance always arrives as the obj argument, so one delegate
            // pair serves every object of this type.
            var info21 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).usesnapshoturi,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).usesnapshoturi = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "usesnapshoturi",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("usesnapshoturi", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[21] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info21);
            // Slot 22, checkCorners, holds an int. JSON such as 4 is read, while true or [1,2]
            // throws JsonException. Like minSnapshotInterval, its key is matched with an
            // upper-case C under default options.
            var info22 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).checkCorners,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).checkCorners = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "checkCorners",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("checkCorners", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[22] = JsonMetadataServices.CreatePropertyInfo<int>(options, info22);
            // Slot 23, ftpsnapshots, is a bool. When a slot fails to read, deserialization stops
            // with a JsonException whose Path ends with the failing key, such as ftpsnapshots. No
            // object is returned from that call.
            var info23 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).ftpsnapshots,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).ftpsnapshots = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ftpsnapshots",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("ftpsnapshots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[23] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info23);
            // Slot 24, aicrop, is a bool. With Converter null, the converter for the slot's type
            // comes from options. A custom bool converter added there would change how aicrop and
            // every other bool slot is read and written.
            var info24 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).aicrop,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).aicrop = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "aicrop",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("aicrop", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[24] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info24);
            // Slot 25, overlay, is a bool. When the options carry the WriteIndented = true set on
            // the class, each slot is written on its own indented line in slot order, so overlay
            // appears after aicrop and before blur.
            var info25 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).overlay,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).overlay = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "overlay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("overlay", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[25] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info25);
            // Slot 26, blur, is a bool. The name appears twice, in PropertyName and in the
            // GetProperty call, and the getter and setter name the member directly. After a
            // rename, the lambdas fail to compile until updated, but a stale string only makes the
            // attribute lookup return null.
            var info26 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).blur,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).blur = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "blur",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("blur", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[26] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info26);
            // Slot 27 is a string member named objects, the same name as the type this context is
            // declared for. Its converter is the plain string one, so no nested objects value is
            // read or written through this slot.
            var info27 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).objects,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).objects = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "objects",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("objects", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[27] = JsonMetadataServices.CreatePropertyInfo<string>(options, info27);
            // Slot 28, modelEndpoint, is a string. It goes through no parsing beyond JSON string
            // unescaping, so the setter receives the decoded text and any further format checks
            // happen outside this metadata.
            var info28 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).modelEndpoint,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).modelEndpoint = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "modelEndpoint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("modelEndpoint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[28] = JsonMetadataServices.CreatePropertyInfo<string>(options, info28);
            // Slot 29, zonematch, is a string. An empty JSON string and a missing key lead to
            // different results: the first calls the setter with zero-length text, while the
            // second leaves the existing value untouched.
            var info29 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).zonematch,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).zonematch = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "zonematch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("zonematch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[29] = JsonMetadataServices.CreatePropertyInfo<string>(options, info29);
            // Slot 30, alertonfailure, is a bool. DeclaringType names objectsCameraObjectdetect on
            // every slot, the same type the getter and setter cast to, so all 37 slots describe
            // members of that one class.
            var info30 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).alertonfailure,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).alertonfailure = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "alertonfailure",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("alertonfailure", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[30] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info30);
            // Slot 31, ignorestatics, is a bool and is read and written like any other slot. It
            // has no link in this metadata to the ignored staticfilter slot below.
            var info31 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).ignorestatics,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).ignorestatics = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ignorestatics",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("ignorestatics", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[31] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info31);
            // Slot 32, movingonly, is a bool. The getter reads the live instance at the moment of
            // serializing, so changes made after the object was loaded are what get written.
            var info32 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).movingonly,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).movingonly = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "movingonly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("movingonly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[32] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info32);
            // Slot 33, staticfilter, has no getter or setter and IgnoreCondition Always. Its value
            // is never written, and a staticfilter key in incoming JSON is skipped, so the
            // instance keeps its own value. The lookup in AttributeProviderFactory still names it.
            var info33 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "staticfilter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("staticfilter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            // A JsonPropertyInfo is still built for the ignored slot, keeping index 33 filled.
            // Dropping the slot would mean shifting indices 34 to 36 down and reducing the array
            // size to 36.
            properties[33] = JsonMetadataServices.CreatePropertyInfo<int>(options, info33);
            // Slot 34, resizemode, is an int. Any value in the int range is accepted, and nothing
            // here maps it to named choices, so a JSON string such as "fit" throws JsonException
            // instead of being translated.
            var info34 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).resizemode,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).resizemode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "resizemode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("resizemode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[34] = JsonMetadataServices.CreatePropertyInfo<int>(options, info34);
            // Slot 35, motionpassthrough, is a bool. It takes only true or false from JSON.
            // Missing from the input, it keeps its prior value; present, the setter replaces it.
            var info35 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).motionpassthrough,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).motionpassthrough = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "motionpassthrough",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("motionpassthrough", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[35] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info35);
            // Slot 36, statictolerance, is an int and the last slot, at index 36 = array size 37
            // minus one. Any new property goes after this one and needs the size raised to match.
            var info36 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(objectsCameraObjectdetect),
                Converter = null,
                Getter = static obj => ((objectsCameraObjectdetect)obj).statictolerance,
                Setter = static (obj, value) => ((objectsCameraObjectdetect)obj).statictolerance = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "statictolerance",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(objectsCameraObjectdetect).GetProperty("statictolerance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[36] = JsonMetadataServices.CreatePropertyInfo<int>(options, info36);
            // The array is handed back to the caller. All 37 entries are non-null, including the
            // ignored staticfilter slot at index 33.
            return properties;
        }
    }
}
