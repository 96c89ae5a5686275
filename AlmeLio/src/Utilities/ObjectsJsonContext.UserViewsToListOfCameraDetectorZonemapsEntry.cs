/*
 * Supplies System.Text.Json contract metadata and direct writers for a user-views configuration
 * object, its entries, and several list types from ConfigurationData, inside a serializer context
 * that also resolves type info. Each list type uses the same three parts: a public property that
 * fetches its JsonTypeInfo through Options and caches it, a Create_ method that builds the
 * metadata unless a runtime custom converter is found, and a handler that writes JSON straight to
 * a Utf8JsonWriter. List handlers open an array and pass each element to the element type's
 * handler, so writing a user-views object goes from the object handler to the list handler to each
 * entry handler. Property initializers are handed over as delegates and run only when the metadata
 * service asks for them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Describes the single serializable member of objectsUserViews, the list-typed "entries"
        /// property. Static getter and setter lambdas read and assign it directly. Reflection is
        /// used only by the attribute-provider factory, which looks the property up by name and
        /// exact type among public and non-public instance members. The array length of 1 must
        /// match the number of descriptors filled in, so adding a member means growing the array
        /// and assigning the next index.
        /// </summary>
        private static JsonPropertyInfo[] objectsUserViewsPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];
            // The generic argument has to be the property's exact declared type, because
            // CreatePropertyInfo is typed to it and the getter and setter are cast to that shape.
            var info0 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>>
            {
                // Null Converter, IgnoreCondition and NumberHandling leave those choices to the
                // options, and a null JsonPropertyName means no explicit JSON name override. The
                // null-forgiving operators only quiet nullable warnings: a null list is read or
                // stored as null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserViews),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsUserViews)obj).entries!,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserViews)obj).entries = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "entries",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserViews).GetProperty("entries", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The finished descriptor is bound to the options passed in, so the array belongs to
            // that options instance.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsUserViewsEntry>>(options, info0);
            return properties;
        }

        /// <summary>
        /// Direct writer for objectsUserViews. It always emits the single key held in
        /// PropName_entries, in a fixed position, so the key and shape must stay in step with the
        /// descriptor built above. For example, an instance with an empty list writes
        /// {"entries":[]}.
        /// </summary>
        private void objectsUserViewsSerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsUserViews? value)
        {
            // A null object becomes the JSON literal null rather than an empty object, so the
            // caller's surrounding structure stays valid.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Start, name, value and end must come in this order. Leaving out the end call would
            // leave the object open for whatever the writer emits next.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_entries);
            // The list handler performs its own null check, so a null entries list is written as
            // "entries":null rather than being dropped.
            this.ListobjectsUserViewsEntrySerializeHandler(writer, value.entries);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lazily fetches the metadata for objectsUserViewsEntry through the options' resolver on
        /// first access and keeps it in the property's backing field. There is no locking: two
        /// threads reading it at the same moment may both call GetTypeInfo, and the field keeps
        /// whichever result is stored last.
        /// </summary>
        public JsonTypeInfo<global::ConfigurationData.objectsUserViewsEntry> objectsUserViewsEntry
        {
            // The cast throws InvalidCastException if the resolver returns metadata that is not
            // typed to objectsUserViewsEntry.
            get => field ?? (field = (JsonTypeInfo<global::ConfigurationData.objectsUserViewsEntry>)this.Options.GetTypeInfo(typeof(global::ConfigurationData.objectsUserViewsEntry)));
        }

        /// <summary>
        /// Builds the object contract for objectsUserViewsEntry. If the options supply a custom
        /// converter for the type at runtime, that result is used unchanged. Otherwise the method
        /// assembles object metadata from a parameterless creator, lazily built property
        /// descriptors and the direct writer. In both cases the result is marked as coming from
        /// this context before it is returned.
        /// </summary>
        private JsonTypeInfo<global::ConfigurationData.objectsUserViewsEntry> Create_objectsUserViewsEntry(JsonSerializerOptions options)
        {
            // When this reports true, jsonTypeInfo already holds converter-based metadata, and the
            // contract-building branch is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsUserViewsEntry>(options, out JsonTypeInfo<global::ConfigurationData.objectsUserViewsEntry> jsonTypeInfo))
            {
                // Because ObjectWithParameterizedConstructorCreator is null, reading JSON creates
                // the instance with the parameterless constructor and then fills it through the
                // property setters.
                var objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsUserViewsEntry>
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsUserViewsEntry(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsUserViewsEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserViewsEntry).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = this.objectsUserViewsEntrySerializeHandler
                };
                // The options are captured by the PropertyMetadataInitializer lambda, so the
                // property descriptors are built against the same options as the object metadata.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null means no type-level number handling, so any setting on the options applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches, so metadata built around a custom converter is also attributed
            // to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the two string members of objectsUserViewsEntry, userident at index 0 and JSON
        /// at index 1. The array size of 2 must match the number of descriptors assigned.
        /// </summary>
        private static JsonPropertyInfo[] objectsUserViewsEntryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];
            // userident is a plain string member with default options behaviour, using the same
            // null-override pattern as the list member above.
            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserViewsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsUserViewsEntry)obj).userident!,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserViewsEntry)obj).userident = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "userident",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserViewsEntry).GetProperty("userident", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Stored first, in line with the handler below, which also writes userident first.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            // Although its name suggests otherwise, JSON is declared as an ordinary string, so its
            // value is treated as text rather than as nested JSON.
            var info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsUserViewsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsUserViewsEntry)obj).JSON!,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsUserViewsEntry)obj).JSON = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "JSON",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsUserViewsEntry).GetProperty("JSON", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Completes the set, and the full array is returned for the metadata service to attach
            // to the object contract.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            return properties;
        }

        /// <summary>
        /// Writes an entry as an object with userident first and JSON second, using the PropName_
        /// values as keys. Because WriteString takes a string, the JSON member is written as a
        /// quoted, escaped string and never as embedded JSON. For example, userident "a" with a
        /// null JSON gives {"userident":"a","JSON":null}, since WriteString writes the null literal
        /// for a null string.
        /// </summary>
        private void objectsUserViewsEntrySerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsUserViewsEntry? value)
        {
            // A null entry, such as a null element inside a list, is written as null rather than
            // as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_userident, value.userident);
            writer.WriteString(PropName_JSON, value.JSON);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached, lazily resolved metadata for a list of objectsActionsEntry, using the same
        /// unlocked fetch-once pattern as the entry property above.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>> ListobjectsActionsEntry
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>)));
        }

        /// <summary>
        /// Builds list metadata unless a runtime custom converter covers the list type. The built
        /// case pairs an empty-list creator with the direct array writer below.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>> Create_ListobjectsActionsEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>> jsonTypeInfo))
            {
                // The collection values need only a creator and a writer. Element metadata comes
                // from the element type parameter given to CreateListInfo.
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>(),
                    SerializeHandler = this.ListobjectsActionsEntrySerializeHandler
                };
                // Both the list type and the element type are named, so the metadata service knows
                // the element contract to use for each item when reading.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>, global::ConfigurationData.objectsActionsEntry>(options, collectionInfo);
                // No list-level number handling is set, so the options decide.
                jsonTypeInfo.NumberHandling = null;
            }

            // Attributes the result, whether converter-based or built, to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the list as a JSON array, one element per item in index order. A null list
        /// becomes null, and an empty list becomes [].
        /// </summary>
        private void ListobjectsActionsEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntry>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Iterates by index over Count. Each element, including a null one, is passed
            // unchanged to the element handler, so three items produce an array of three values.
            for (int i = 0; i < value.Count; i++)
            {
                this.objectsActionsEntrySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Lazily resolved metadata for a list of objectsActionsEntryEntry, which is cached after
        /// the first read.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>> ListobjectsActionsEntryEntry
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>)));
        }

        /// <summary>
        /// Same structure as the other list builders: a converter check first, then list metadata
        /// with an empty-list creator and the direct writer.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>> Create_ListobjectsActionsEntryEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>(),
                    SerializeHandler = this.ListobjectsActionsEntryEntrySerializeHandler
                };
                // The element type parameter ties this list to the objectsActionsEntryEntry
                // contract used when reading each item.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>, global::ConfigurationData.objectsActionsEntryEntry>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Array writer for objectsActionsEntryEntry lists. Null gives null and an empty list gives
        /// [].
        /// </summary>
        private void ListobjectsActionsEntryEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsActionsEntryEntry>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Each element goes to objectsActionsEntryEntrySerializeHandler in list order, and the
            // output keeps that order.
            for (int i = 0; i < value.Count; i++)
            {
                this.objectsActionsEntryEntrySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Cached metadata for a list of objectsAlertGroupsEntry, fetched through the options on
        /// first access.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>> ListobjectsAlertGroupsEntry
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>)));
        }

        /// <summary>
        /// Creates the list contract for objectsAlertGroupsEntry unless the options supply a custom
        /// converter for that list type.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>> Create_ListobjectsAlertGroupsEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>(),
                    SerializeHandler = this.ListobjectsAlertGroupsEntrySerializeHandler
                };
                // The element type parameter links this list to the objectsAlertGroupsEntry
                // metadata.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>, global::ConfigurationData.objectsAlertGroupsEntry>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes objectsAlertGroupsEntry lists as arrays, with the same null and empty behaviour
        /// as the other list writers.
        /// </summary>
        private void ListobjectsAlertGroupsEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsAlertGroupsEntry>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Elements are delegated one by one, so the array length always equals Count at the
            // time of writing.
            for (int i = 0; i < value.Count; i++)
            {
                this.objectsAlertGroupsEntrySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Cached metadata for a list of objectsCamera, resolved once per context instance except
        /// under a concurrent first read.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>> ListobjectsCamera
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>)));
        }

        /// <summary>
        /// Builds the objectsCamera list contract, preferring metadata from a runtime custom
        /// converter when one is found.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>> Create_ListobjectsCamera(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>(),
                    SerializeHandler = this.ListobjectsCameraSerializeHandler
                };
                // The list info pairs the empty-list creator for deserialization with the direct
                // writer for serialization.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>, global::ConfigurationData.objectsCamera>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Array writer for objectsCamera lists. Each camera is written by
        /// objectsCameraSerializeHandler.
        /// </summary>
        private void ListobjectsCameraSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsCamera>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Index order is kept. Two cameras produce an array of two values from the camera
            // handler.
            for (int i = 0; i < value.Count; i++)
            {
                this.objectsCameraSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Cached metadata for a list of objectsCameraAlerteventsEntry, using the same lazy
        /// backing-field pattern.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>> ListobjectsCameraAlerteventsEntry
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>)));
        }

        /// <summary>
        /// Builds the list contract for objectsCameraAlerteventsEntry, or accepts converter-based
        /// metadata from the options.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>> Create_ListobjectsCameraAlerteventsEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>(),
                    SerializeHandler = this.ListobjectsCameraAlerteventsEntrySerializeHandler
                };
                // The element type parameter selects the objectsCameraAlerteventsEntry contract
                // for items.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>, global::ConfigurationData.objectsCameraAlerteventsEntry>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes objectsCameraAlerteventsEntry lists: null as null, otherwise an array of
        /// handler-written elements.
        /// </summary>
        private void ListobjectsCameraAlerteventsEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAlerteventsEntry>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Each element is handed to objectsCameraAlerteventsEntrySerializeHandler in turn.
            for (int i = 0; i < value.Count; i++)
            {
                this.objectsCameraAlerteventsEntrySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Cached metadata for a list of objectsCameraAnalyticsName, which is fetched through the
        /// options only when first read.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>> ListobjectsCameraAnalyticsName
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>)));
        }

        /// <summary>
        /// Creates the objectsCameraAnalyticsName list contract unless a runtime custom converter
        /// takes over.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>> Create_ListobjectsCameraAnalyticsName(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>(),
                    SerializeHandler = this.ListobjectsCameraAnalyticsNameSerializeHandler
                };
                // The list and element types are named together so that reading can resolve each
                // item's contract.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>, global::ConfigurationData.objectsCameraAnalyticsName>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Array writer for objectsCameraAnalyticsName lists, with the same null and empty-list
        /// results as the other writers.
        /// </summary>
        private void ListobjectsCameraAnalyticsNameSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraAnalyticsName>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Elements are written in index order through
            // objectsCameraAnalyticsNameSerializeHandler.
            for (int i = 0; i < value.Count; i++)
            {
                this.objectsCameraAnalyticsNameSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Cached metadata for a list of objectsCameraDetectorZonemapsEntry, resolved on first
        /// read.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>> ListobjectsCameraDetectorZonemapsEntry
        {
            get => field ?? (field = (JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>>)this.Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>)));
        }

        /// <summary>
        /// Builds the objectsCameraDetectorZonemapsEntry list contract, falling back to
        /// converter-based metadata when the options provide it.
        /// </summary>
        private JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>> Create_ListobjectsCameraDetectorZonemapsEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>(),
                    SerializeHandler = this.ListobjectsCameraDetectorZonemapsEntrySerializeHandler
                };
                // The element type parameter binds items to the objectsCameraDetectorZonemapsEntry
                // contract.
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>, global::ConfigurationData.objectsCameraDetectorZonemapsEntry>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes objectsCameraDetectorZonemapsEntry lists as arrays, or null when the list itself
        /// is null.
        /// </summary>
        private void ListobjectsCameraDetectorZonemapsEntrySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<global::ConfigurationData.objectsCameraDetectorZonemapsEntry>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Each element is passed in index order to
            // objectsCameraDetectorZonemapsEntrySerializeHandler, so the output mirrors the list.
            for (int i = 0; i < value.Count; i++)
            {
                this.objectsCameraDetectorZonemapsEntrySerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
    }
}
