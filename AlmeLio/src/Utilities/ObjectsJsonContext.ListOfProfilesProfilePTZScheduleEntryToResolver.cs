/*
 * Supplies System.Text.Json metadata for several lists of configuration entries, for List<string>,
 * and for DateTime, int, long and string values, as one part of the ObjectsJsonContext partial
 * class. Each public property fetches its JsonTypeInfo once through Options.GetTypeInfo and keeps
 * it in a backing field. Each Create_ method builds that metadata: it first looks in the options'
 * Converters for a matching runtime converter, otherwise builds list or value metadata, and in
 * both cases stamps the result with this context as OriginatingResolver. List metadata carries a
 * handler that writes the list as a JSON array, or writes null for a null list. GetTypeInfo
 * answers lookups for any type through the options and returns null where no metadata can be
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public ObjectsJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of this class with the specified options.
        /// </summary>
        public ObjectsJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Writes a PTZ schedule list as a JSON array, handing each element in index order to
        /// objectsProfilesProfilePTZScheduleEntrySerializeHandler on the same writer, so a
        /// two-entry list comes out as [entry0,entry1] and an empty list as [].
        /// </summary>
        private void ListobjectsProfilesProfilePTZScheduleEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsProfilesProfilePTZScheduleEntry> value)
        {
            // A null list becomes the JSON literal null rather than an empty array, and the early
            // return keeps the start and end array tokens from being written around it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            // An index loop over List<T> reads each element directly without allocating an
            // enumerator.
            for (int i = 0; i < value.Count; i ++)
            {
                this.objectsProfilesProfilePTZScheduleEntrySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for List&lt;ConfigurationData.objectsScheduleEntry&gt;.
        /// </summary>
        public JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>> ListobjectsScheduleEntry
        {
            // The first read resolves the metadata through Options.GetTypeInfo, casts it to the
            // typed form and stores it in _ListobjectsScheduleEntry, and later reads return the
            // stored value. If two threads read at once, both may resolve it and the later
            // assignment is the one kept.
            get => _ListobjectsScheduleEntry ?? (_ListobjectsScheduleEntry = (JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>)));
        }

        /// <summary>
        /// Builds metadata for List&lt;objectsScheduleEntry&gt; from the given options. A converter
        /// registered in options.Converters takes priority over the built-in list metadata.
        /// </summary>
        private JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>> Create_ListobjectsScheduleEntry(JsonSerializerOptions options)
        {
            // When a runtime converter matches, the resulting value metadata uses only that
            // converter, so neither the ObjectCreator nor ListobjectsScheduleEntrySerializeHandler
            // below is attached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>>
                {
                    // ObjectCreator supplies the empty list that reading fills. SerializeHandler
                    // gives writing a direct path through the array writer below.
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>(),SerializeHandler = this.ListobjectsScheduleEntrySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry>, global::ConfigurationData.objectsScheduleEntry>(options, objectInfo);
                // default(JsonNumberHandling) is Strict, so numbers inside the list are neither
                // read from nor written as JSON strings at this level.
                jsonTypeInfo.NumberHandling = default;
            }
            // Set on both branches, so the returned metadata records this context as the resolver
            // that produced it, whether it is based on a converter or on the list.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes arrays the same way as the PTZ list: null gives null, an empty list gives [], and
        /// each entry goes in order to objectsScheduleEntrySerializeHandler.
        /// </summary>
        private void ListobjectsScheduleEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsScheduleEntry> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i ++)
            {
                this.objectsScheduleEntrySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for List&lt;ConfigurationData.objectsUserFiltersEntry&gt;.
        /// </summary>
        public JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>> ListobjectsUserFiltersEntry
        {
            // Looked up once and stored in the same way as ListobjectsScheduleEntry, here in
            // _ListobjectsUserFiltersEntry.
            get => _ListobjectsUserFiltersEntry ?? (_ListobjectsUserFiltersEntry = (JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>)));
        }

        /// <summary>
        /// Same construction for List&lt;objectsUserFiltersEntry&gt;: a matching runtime converter
        /// wins, otherwise it builds list metadata with an empty-list creator and the handler
        /// below.
        /// </summary>
        private JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>> Create_ListobjectsUserFiltersEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>(),SerializeHandler = this.ListobjectsUserFiltersEntrySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry>, global::ConfigurationData.objectsUserFiltersEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Null gives null, and otherwise each filter entry is written through
        /// objectsUserFiltersEntrySerializeHandler inside one array.
        /// </summary>
        private void ListobjectsUserFiltersEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsUserFiltersEntry> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i ++)
            {
                this.objectsUserFiltersEntrySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for List&lt;ConfigurationData.objectsUserSettingsEntry&gt;.
        /// </summary>
        public JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>> ListobjectsUserSettingsEntry
        {
            // Stored in _ListobjectsUserSettingsEntry after the first lookup.
            get => _ListobjectsUserSettingsEntry ?? (_ListobjectsUserSettingsEntry = (JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>)));
        }

        /// <summary>
        /// Builds metadata for List&lt;objectsUserSettingsEntry&gt; along the same converter-first
        /// path as the other entry lists.
        /// </summary>
        private JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>> Create_ListobjectsUserSettingsEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>(),SerializeHandler = this.ListobjectsUserSettingsEntrySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry>, global::ConfigurationData.objectsUserSettingsEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes a settings list as an array of entries produced by
        /// objectsUserSettingsEntrySerializeHandler, or null for a null list.
        /// </summary>
        private void ListobjectsUserSettingsEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsUserSettingsEntry> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i ++)
            {
                this.objectsUserSettingsEntrySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for List&lt;ConfigurationData.objectsUserViewsEntry&gt;.
        /// </summary>
        public JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>> ListobjectsUserViewsEntry
        {
            // Stored in _ListobjectsUserViewsEntry after the first lookup.
            get => _ListobjectsUserViewsEntry ?? (_ListobjectsUserViewsEntry = (JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>)));
        }

        /// <summary>
        /// Builds metadata for List&lt;objectsUserViewsEntry&gt; along the same converter-first
        /// path, with strict number handling.
        /// </summary>
        private JsonTypeInfo<System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>> Create_ListobjectsUserViewsEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>(),SerializeHandler = this.ListobjectsUserViewsEntrySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>, global::ConfigurationData.objectsUserViewsEntry>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes a views list as an array of entries produced by
        /// objectsUserViewsEntrySerializeHandler, or null for a null list.
        /// </summary>
        private void ListobjectsUserViewsEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i ++)
            {
                this.objectsUserViewsEntrySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for List&lt;string&gt;.
        /// </summary>
        public JsonTypeInfo<System.Collections.Generic.List<string>> ListString
        {
            // Stored in _ListString after the first lookup.
            get => _ListString ?? (_ListString = (JsonTypeInfo<System.Collections.Generic.List<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<string>)));
        }

        /// <summary>
        /// Builds List&lt;string&gt; metadata. A converter registered for List&lt;string&gt;
        /// replaces both the creator and the handler.
        /// </summary>
        private JsonTypeInfo<System.Collections.Generic.List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<string>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.List<string>> objectInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<string>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<string>(),SerializeHandler = this.ListStringSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<string>, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Unlike the entry lists, this writes elements directly as JSON strings instead of passing
        /// them to a handler for each element.
        /// </summary>
        private void ListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<string> value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i ++)
            {
                // WriteStringValue writes JSON null for a null string, so a list holding "a" and
                // null serializes as ["a",null], and the writer escapes other strings as needed.
                writer.WriteStringValue(value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for System.DateTime.
        /// </summary>
        public JsonTypeInfo<System.DateTime> DateTime
        {
            // Stored in _DateTime after the first lookup.
            get => _DateTime ?? (_DateTime = (JsonTypeInfo<System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime)));
        }

        /// <summary>
        /// Scalar metadata needs no creator or handler. Without a runtime converter it wraps the
        /// library's built-in DateTimeConverter.
        /// </summary>
        private JsonTypeInfo<System.DateTime> Create_DateTime(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime>(options, out JsonTypeInfo<global::System.DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, JsonMetadataServices.DateTimeConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The JsonTypeInfo for System.Int32.
        /// </summary>
        public JsonTypeInfo<int> Int32
        {
            // Stored in _Int32 after the first lookup.
            get => _Int32 ?? (_Int32 = (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
        }

        /// <summary>
        /// Uses a registered int converter if one exists, otherwise the built-in Int32Converter.
        /// </summary>
        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The JsonTypeInfo for System.Int64.
        /// </summary>
        public JsonTypeInfo<long> Int64
        {
            // Stored in _Int64 after the first lookup.
            get => _Int64 ?? (_Int64 = (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long)));
        }

        /// <summary>
        /// Uses a registered long converter if one exists, otherwise the built-in Int64Converter.
        /// </summary>
        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The JsonTypeInfo for System.String.
        /// </summary>
        public JsonTypeInfo<string> String
        {
            // Stored in _String after the first lookup.
            get => _String ?? (_String = (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
        }

        /// <summary>
        /// Uses a registered string converter if one exists, otherwise the built-in
        /// StringConverter.
        /// </summary>
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for the specified type, using the current configuration.
        /// </summary>
        /// <param name="type">The type to get the metadata for.</param>
        /// <returns>A compatible <see cref="JsonTypeInfo"/>, or <see langword="null" /> if such a metadata cannot be created.</returns>

        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            JsonTypeInfo? info;
            // TryGetTypeInfo leaves info null when the options cannot produce metadata for the
            // type. Its bool result can therefore be dropped, and this method returns null in that
            // case instead of throwing as the options' GetTypeInfo would.
            _ = Options.TryGetTypeInfo(type, out info);
            return info;
        }

        /// <summary>
        /// Looks for a registered converter for TJsonMetadataType and, if one exists, wraps it as
        /// value metadata and returns true. Otherwise it returns false, and the Create_ methods
        /// then fall back to built-in metadata.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                // Value metadata treats the type as opaque: all reading and writing goes through
                // the converter, even when the type is a List.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // The out parameter must be assigned on every path. Every caller shown replaces this
            // null before using it.
            jsonTypeInfo = null;
            return false;
        }

        /// <summary>
        /// Scans options.Converters in registration order and returns the first converter whose
        /// CanConvert accepts the type. With converters [A, B] where both accept int, A is
        /// returned. Returns null when none match or the list is empty.
        /// </summary>
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                // Null entries in the converter list are skipped rather than dereferenced.
                if (converter != null && converter.CanConvert(type))
                {
                    // CanConvert was checked on the line above, so the expand step is told not to
                    // check it again.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a converter into one that handles the type itself: a factory is asked for the
        /// actual converter, and any other converter is returned unchanged.
        /// </summary>
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // With validation on, a converter that rejects the type fails at once with
            // InvalidOperationException naming both the converter and the type.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                // The null-forgiving operator only silences the nullable warning, and the check
                // below still catches a null result.
                converter = factory.CreateConverter(type, options)!;

                // A factory may not return null or another factory, because the caller needs a
                // converter that handles the type directly. Either case throws, naming the
                // factory's type.
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
    }
}
