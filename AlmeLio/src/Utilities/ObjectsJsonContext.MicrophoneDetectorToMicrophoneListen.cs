/*
 * Supplies System.Text.Json metadata and a direct write path for two configuration types,
 * objectsMicrophoneDetector and objectsMicrophoneListen, inside the partial ObjectsJsonContext.
 * For the detector, one method builds eleven property descriptors whose getters and setters read
 * and write the object's members. A separate handler writes the same eleven members straight to a
 * Utf8JsonWriter in a fixed order. For the listen type, a cached public property fetches its type
 * info through the context's Options. A factory method builds that type info from a parameterless
 * constructor, a deferred property initializer and a write handler, then marks this context as its
 * resolver. The detector's descriptor array and its handler describe the same members, so any
 * member added, removed or renamed must change in both.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities {
    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the detector's property descriptors in a fixed order: sensitivity,
        /// maxsensitivity, minsensitivity, nosoundinterval, soundinterval, recordondetect,
        /// recordonalert, recordmode, gain, enabled, motiontimeout. Every CreatePropertyInfo call
        /// receives the same options argument, so all eleven descriptors share one set of
        /// serializer settings. Each descriptor's generic type argument must match the member's own
        /// type, because the getter and setter lambdas are typed by it.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsMicrophoneDetectorPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size is fixed at 11, and each index from 0 to 10 is filled below. A twelfth
            // member needs this size raised, or writing properties[11] throws
            // IndexOutOfRangeException.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];

            // sensitivity is an int, so the generic argument here, the getter's result and
            // typeof(int) in the reflection lookup must all agree.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                // This block sets the pattern all eleven descriptors follow. IsProperty and
                // IsPublic mark a public property rather than a field. A null Converter lets the
                // serializer take the converter for the member's type from the options. A null
                // IgnoreCondition and HasJsonInclude false keep the default inclusion rules.
                // NumberHandling of null defers to the type or options setting. A null
                // JsonPropertyName makes the JSON key come from PropertyName, passed through any
                // naming policy in the options. The getter and setter cast their object argument
                // to objectsMicrophoneDetector, so any other instance throws InvalidCastException.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).sensitivity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).sensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "sensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("sensitivity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The AttributeProviderFactory lambda only runs when attributes are requested. It
            // looks up an instance property by exact name and type, with no index parameters, and
            // gets null if either stops matching. The slot index given here sets the descriptor's
            // position in the returned array.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // maxsensitivity and minsensitivity are double, while sensitivity is int. Under
            // default number handling, a JSON value such as 2.5 reads into these doubles, but the
            // same value for sensitivity throws JsonException.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).maxsensitivity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).maxsensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "maxsensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("maxsensitivity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).minsensitivity,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).minsensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "minsensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("minsensitivity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            // nosoundinterval, soundinterval, recordmode and motiontimeout are all int descriptors
            // built the same way as sensitivity. Only the member name in the getter, setter,
            // PropertyName and reflection lookup differs.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).nosoundinterval,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).nosoundinterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "nosoundinterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("nosoundinterval", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).soundinterval,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).soundinterval = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "soundinterval",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("soundinterval", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // recordondetect, recordonalert and enabled are bool descriptors. JSON true and false
            // map to them directly, and a quoted "true" is rejected under default settings.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).recordondetect,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).recordondetect = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "recordondetect",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("recordondetect", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).recordonalert,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).recordonalert = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "recordonalert",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("recordonalert", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).recordmode,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).recordmode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "recordmode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("recordmode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            // gain is the only float member. Its descriptor uses JsonPropertyInfoValues<float>,
            // and the handler below writes it with the float overload of WriteNumber, so changing
            // the member's type means changing both places.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).gain,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).gain = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "gain",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("gain", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(float), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).enabled,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneDetector),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneDetector)obj).motiontimeout,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneDetector)obj).motiontimeout = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = (JsonNumberHandling?)default,
                PropertyName = "motiontimeout",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneDetector).GetProperty("motiontimeout", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            // motiontimeout fills the last slot, index 10. It matches the array size set at the
            // top.
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            // The caller receives a fully populated array. No slot is left null, because every
            // index was assigned in sequence above.
            return properties;
        }

        /// <summary>
        /// Writes an objectsMicrophoneDetector straight to the writer without consulting the
        /// descriptor array. It emits every member on every call, so ignore conditions or renamed
        /// keys applied to the descriptors have no effect on output written here. Key names come
        /// from the PropName_ members, not from the PropertyName strings, so the two must stay in
        /// step.
        /// </summary>
        private void objectsMicrophoneDetectorSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsMicrophoneDetector value)
        {
            // A null detector produces a bare JSON null with no braces. For example, a containing
            // object whose detector member is null gets null as that member's value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opens the object; the writes below run in a fixed order that matches the descriptor
            // order. A detector with sensitivity 50 and enabled true writes the number 50 under
            // the first key and the literal true under the tenth.
            writer.WriteStartObject();
            // WriteNumber picks the int, double or float overload from each member's type, so the
            // JSON text follows that type. For example, sensitivity 50 writes as 50, and a double
            // maxsensitivity of 100 also writes as 100.
            writer.WriteNumber(PropName_sensitivity, value.sensitivity);
            writer.WriteNumber(PropName_maxsensitivity, value.maxsensitivity);
            writer.WriteNumber(PropName_minsensitivity, value.minsensitivity);
            writer.WriteNumber(PropName_nosoundinterval, value.nosoundinterval);
            writer.WriteNumber(PropName_soundinterval, value.soundinterval);
            // The bool members use WriteBoolean, which writes the JSON literals true or false,
            // never quoted strings.
            writer.WriteBoolean(PropName_recordondetect, value.recordondetect);
            writer.WriteBoolean(PropName_recordonalert, value.recordonalert);
            writer.WriteNumber(PropName_recordmode, value.recordmode);
            // A float gain such as 1.5 writes as 1.5.
            writer.WriteNumber(PropName_gain, value.gain);
            writer.WriteBoolean(PropName_enabled, value.enabled);
            writer.WriteNumber(PropName_motiontimeout, value.motiontimeout);
            // Closes the object opened at the start of this method. Without it the writer is left
            // inside an unfinished object and any enclosing JSON would be malformed.
            writer.WriteEndObject();
        }

        /// <summary>The serialization info for <see cref="global::ConfigurationData.objectsMicrophoneListen" />.</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsMicrophoneListen> objectsMicrophoneListen
        {
            // The first read asks Options.GetTypeInfo for objectsMicrophoneListen, casts the
            // result to the generic JsonTypeInfo and stores it in _objectsMicrophoneListen. Later
            // reads return the stored instance because ??= only assigns while the field is null.
            get => _objectsMicrophoneListen ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsMicrophoneListen>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsMicrophoneListen));
        }

        /// <summary>
        /// Builds the type info for objectsMicrophoneListen against the supplied options. Property
        /// descriptors are deferred until the serializer first asks for them.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsMicrophoneListen> Create_objectsMicrophoneListen(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this call reports true, its jsonTypeInfo is used as-is and the object metadata
            // below is skipped. Only the resolver assignment after the if-block runs on both
            // paths.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsMicrophoneListen>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsMicrophoneListen> jsonTypeInfo))
            {
                // These values describe how to create, populate and write an
                // objectsMicrophoneListen. No constructor parameters are involved, so both
                // parameterized-constructor entries are null.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsMicrophoneListen> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsMicrophoneListen>
                {
                    // Deserialization creates an empty instance through the parameterless
                    // constructor and then sets each property from the JSON. The property
                    // initializer ignores its argument and calls objectsMicrophoneListenPropInit
                    // with the captured options, so descriptors bind to the same options as this
                    // type. The constructor attribute lookup only runs when attributes are
                    // requested. Writing goes through objectsMicrophoneListenSerializeHandler.
                    ObjectCreator = static () => new global::ConfigurationData.objectsMicrophoneListen(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsMicrophoneListenPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsMicrophoneListenSerializeHandler
                };

                // CreateObjectInfo combines the options with the object values into the typed
                // JsonTypeInfo used for both reading and writing.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsMicrophoneListen>(options, objectInfo);
                // A null NumberHandling sets no type-level override, so number handling comes from
                // the options. For example, the options' setting decides whether quoted numbers
                // are accepted.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the resolver that produced the type info, whichever branch
            // supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            // Returns the type info. The cached property above receives it through
            // Options.GetTypeInfo and keeps it for later calls.
            return jsonTypeInfo;
        }
    }
}
