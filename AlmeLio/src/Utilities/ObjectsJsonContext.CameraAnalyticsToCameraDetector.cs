/*
 * Builds System.Text.Json metadata for three configuration types within the partial
 * ObjectsJsonContext: objectsCameraAnalytics, the objectsCameraAnalyticsName items in its list,
 * and objectsCameraDetector. Each Create_ method first lets
 * TryGetTypeInfoForRuntimeCustomConverter supply the info. Otherwise it assembles a
 * JsonObjectInfoValues whose creator, lazy property initializer and serialize handler drive
 * reading and writing. The PropInit methods describe each member with getter and setter lambdas,
 * so deserialization can fill a fresh instance, while the SerializeHandler methods write JSON
 * directly through a Utf8JsonWriter in a fixed member order. Public properties such as
 * objectsCameraAnalyticsName fetch a type's info from Options and cache it, and every Create_
 * result is stamped with this context as its originating resolver.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

#nullable enable

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Produces the JsonTypeInfo for objectsCameraAnalytics under the given options. The info
        /// deserializes through the parameterless creator and the property setters, and serializes
        /// through objectsCameraAnalyticsSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAnalytics> Create_objectsCameraAnalytics(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the helper returns true, its jsonTypeInfo is used as is and none of the
            // metadata below is built; only the resolver stamp at the end still applies to it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraAnalytics>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAnalytics> jsonTypeInfo))
            {
                // Every entry in this initializer is a delegate or factory, so no property
                // metadata or reflection work happens here; the library invokes them when it first
                // needs them.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAnalytics>
                {
                    // Deserialization starts from this parameterless constructor and then assigns
                    // each JSON member through the setters built in
                    // objectsCameraAnalyticsPropInit. With no parameterized creator and no
                    // constructor parameter metadata, constructor binding is never used.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraAnalytics(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraAnalyticsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsCameraAnalyticsSerializeHandler
                };

                // CreateObjectInfo binds the collected delegates to options and returns the typed
                // info that the rest of the context works with.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null leaves number handling unset for this type, so the options-level setting
                // governs how its int members are read and written.
                jsonTypeInfo.NumberHandling = null;
            }

            // Recording this context as the originating resolver ties the info back to
            // ObjectsJsonContext, whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns nine JsonPropertyInfo entries, one per serialized member of
        /// objectsCameraAnalytics. Each is built from a JsonPropertyInfoValues that carries the
        /// member's CLR type, accessors and JSON name.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraAnalyticsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of infoN blocks below. Indices 0 through 8
            // are each filled exactly once, so adding a member means raising this size and adding
            // a matching block.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            // The type argument bool decides how the value is read; with Converter null, the
            // converter for bool comes from options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                // These flags describe the member as a public, non-virtual property. They match
                // the reflection lookup in AttributeProviderFactory, which searches by name,
                // return type and an empty index list.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).enabled,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };

            // CreatePropertyInfo attaches the values to options. With PropertyName "enabled" and
            // JsonPropertyName null, the JSON key comes from the CLR name, subject to any naming
            // policy in options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // The string setter uses the null-forgiving operator, which only silences the
            // nullability warning; a JSON null for ident is still stored as null.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).ident,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).ident = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ident",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("ident", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            // ident takes slot 1, which fixes its place in the metadata order used when reading
            // through property info.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // classes is a plain string member, not a collection, so whatever text the JSON holds
            // is stored unchanged.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).classes,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).classes = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "classes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("classes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // int members such as confidence are read as JSON numbers. Under default number
            // handling, a quoted number such as "50" fails to read unless options allow numbers as
            // strings.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).confidence,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).confidence = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "confidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("confidence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // rate follows the same int rules as confidence, including the options-level number
            // handling.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).rate,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).rate = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "rate",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("rate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // overlay, like enabled, is read through the bool converter, which accepts only JSON
            // true or false.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).overlay,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).overlay = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "overlay",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("overlay", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // zonemap, and tripwires after it, are both strings stored as given; nothing here
            // parses them into further structure.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).zonemap,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).zonemap = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "zonemap",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("zonemap", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).tripwires,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).tripwires = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "tripwires",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("tripwires", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            // names is the only nested member: a nullable List of objectsCameraAnalyticsName. Its
            // element metadata comes through options, from Create_objectsCameraAnalyticsName.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>?>
            {
                // The reflection lookup for names passes the non-nullable List type, because
                // nullable annotations on reference types do not change the runtime type.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalytics),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalytics)obj).names,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalytics)obj).names = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "names",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalytics).GetProperty("names", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            // The caller receives the nine entries in index order, enabled first and names last.
            return properties;
        }

        /// <summary>
        /// Writes one objectsCameraAnalytics as a JSON object with all nine members in a fixed
        /// order. It reads the members directly, so renaming or adding a member needs a matching
        /// change both here and in objectsCameraAnalyticsPropInit.
        /// </summary>
        private void objectsCameraAnalyticsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraAnalytics? value)
        {
            // A null instance becomes a JSON null literal instead of an object.
            if (value == null)
            {
                writer.WriteNullValue();
                // Returning early keeps WriteStartObject from running, so no object is opened
                // after the null.
                return;
            }

            writer.WriteStartObject();
            // Each Write call pairs a PropName_ field with the member value. Nothing is skipped,
            // so default values such as false are still written.
            writer.WriteBoolean(PropName_enabled, value.enabled);
            // When a string member is null, WriteString still writes the key, with a JSON null
            // value, rather than leaving it out.
            writer.WriteString(PropName_ident, value.ident);
            writer.WriteString(PropName_classes, value.classes);
            // confidence and rate go out as JSON numbers. For example, confidence 50 and rate 5
            // produce two numeric members in that order, after classes and before overlay.
            writer.WriteNumber(PropName_confidence, value.confidence);
            writer.WriteNumber(PropName_rate, value.rate);
            writer.WriteBoolean(PropName_overlay, value.overlay);
            writer.WriteString(PropName_zonemap, value.zonemap);
            writer.WriteString(PropName_tripwires, value.tripwires);
            // The name is written on its own because another handler produces the list value, and
            // that handler must write exactly one JSON value after it.
            writer.WritePropertyName(PropName_names);
            // Hands the list, with its objectsCameraAnalyticsName elements, to
            // ListobjectsCameraAnalyticsNameSerializeHandler, which writes the value for the key
            // just written.
            ListobjectsCameraAnalyticsNameSerializeHandler(writer, value.names);
            // Closes the object opened by WriteStartObject; without it the writer would be left
            // with an unbalanced object.
            writer.WriteEndObject();
        }
        /// <summary>
        /// On first access this asks Options for the type info and caches it in
        /// _objectsCameraAnalyticsName; later reads return the cached value. The cast expects
        /// Options to resolve this type to a JsonTypeInfo of the same generic type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAnalyticsName> objectsCameraAnalyticsName => _objectsCameraAnalyticsName ?? (_objectsCameraAnalyticsName = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAnalyticsName>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraAnalyticsName)));
        /// <summary>
        /// Follows the same pattern as Create_objectsCameraAnalytics, applied to the list element
        /// type objectsCameraAnalyticsName.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAnalyticsName> Create_objectsCameraAnalyticsName(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As for the parent type, a true result skips building the metadata, and only the
            // resolver stamp is applied.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraAnalyticsName>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraAnalyticsName> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraAnalyticsName>
                {
                    // Each list element is created with the parameterless constructor and then
                    // filled through the four setters from objectsCameraAnalyticsNamePropInit.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraAnalyticsName(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraAnalyticsNamePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalyticsName).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsCameraAnalyticsNameSerializeHandler
                };

                // The resulting info is what the parent's names list uses for its elements when
                // options resolve this type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null here too leaves number handling for the number member to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Stamped the same way as the parent type, so both resolve back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns four entries, at indices 0 to 3: kind, number, key and name.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraAnalyticsNamePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Size 4 must equal the count of infoN blocks below; a mismatch would leave a null
            // slot or overrun the array.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // kind is a string; a JSON null is stored as null despite the null-forgiving setter.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalyticsName),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).kind,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).kind = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalyticsName).GetProperty("kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // number is an int and follows the options' number handling, as confidence and rate
            // do.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalyticsName),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).number,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).number = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "number",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalyticsName).GetProperty("number", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // key is another string member, read as given.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalyticsName),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).key,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).key = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalyticsName).GetProperty("key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Unlike the other strings, name is declared string? in the metadata. The reflection
            // lookup still passes typeof(string), because nullable annotations do not exist at
            // runtime.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsCameraAnalyticsName),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).name,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraAnalyticsName)obj).name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraAnalyticsName).GetProperty("name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // The order kind, number, key, name matches the write order in
            // objectsCameraAnalyticsNameSerializeHandler.
            return properties;
        }

        /// <summary>
        /// Writes one objectsCameraAnalyticsName as an object with kind, number, key and name in
        /// that order, mirroring the slots in objectsCameraAnalyticsNamePropInit.
        /// </summary>
        private void objectsCameraAnalyticsNameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraAnalyticsName? value)
        {
            // A null list element becomes a JSON null, so the list keeps its length and positions.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Null strings are written as JSON null values, so every element object carries all
            // four keys.
            writer.WriteString(PropName_kind, value.kind);
            // number is written as a bare JSON number; for example, 3 is written as 3, not as "3".
            writer.WriteNumber(PropName_number, value.number);
            writer.WriteString(PropName_key, value.key);
            writer.WriteString(PropName_name, value.name);
            // Ends this element's object, so the list handler can write the next element or close
            // the array.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Fetches the objectsCameraDetector info on first access and caches it in
        /// _objectsCameraDetector, in the same way as objectsCameraAnalyticsName.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetector> objectsCameraDetector => _objectsCameraDetector ?? (_objectsCameraDetector = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetector>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraDetector)));
        /// <summary>
        /// Builds objectsCameraDetector info from objectsCameraDetectorPropInit and
        /// objectsCameraDetectorSerializeHandler, with the same fallback and resolver stamp as the
        /// two types above.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetector> Create_objectsCameraDetector(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A true result from the helper again replaces all of the metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraDetector>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraDetector> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCameraDetector>
                {
                    // Like the other types, this one uses only the parameterless constructor, and
                    // members are assigned after creation.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraDetector(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraDetectorPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraDetector).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsCameraDetectorSerializeHandler
                };

                // CreateObjectInfo ties the detector delegates to the same options the caller
                // passed in.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The stamp marks this context as the source of the detector info, as for the other
            // two types.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
