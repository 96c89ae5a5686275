/*
 * Describes to System.Text.Json how to read and write ConfigurationData.objectsScheduleEntry, and
 * how to obtain the type metadata for ConfigurationData.objectsUserFilters, inside the partial
 * ObjectsJsonContext. Schedule entries have two paths. objectsScheduleEntryPropInit builds
 * per-member metadata (typed getters and setters, names, and lazy reflection lookups) that the
 * serializer works from. objectsScheduleEntrySerializeHandler writes an entry straight to a
 * Utf8JsonWriter. Both list the same seventeen members in the same order, so a member added to one
 * must be added to the other. For user filters, a property lazily caches the type info from
 * Options, and Create_objectsUserFilters builds it unless TryGetTypeInfoForRuntimeCustomConverter
 * already yields one.
 */
using System;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns one JsonPropertyInfo per serialized member of objectsScheduleEntry, each bound
        /// to the given options so it picks up their converters and naming. Every entry follows one
        /// recipe: getter and setter lambdas that cast the boxed object back to
        /// objectsScheduleEntry, the CLR member name, and a factory that finds the member by
        /// reflection only when invoked. The slot index is the member's position, and it matches
        /// the write order in objectsScheduleEntrySerializeHandler.
        /// </summary>
        private static JsonPropertyInfo[] objectsScheduleEntryPropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of infoN blocks below. For example, adding an
            // eighteenth member at properties[17] without growing this array throws
            // IndexOutOfRangeException when this method runs.
            var properties = new JsonPropertyInfo[17];

            // Converter = null lets the int converter come from the options. JsonPropertyName =
            // null means no explicit JSON name, so the name is derived from PropertyName, through
            // the options' naming policy when one is set. The blocks that follow differ only in
            // member, type and slot.
            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).time,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).time = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "time",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("time", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo turns the plain description into metadata tied to options. Slot 0
            // makes time the first member the serializer sees.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // typeid and time share the int shape, so both accept only integral JSON numbers under
            // default options. A value such as 1.5 fails to bind.
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).typeid,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).typeid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "typeid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("typeid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            // String members are typed string? here. The setter's null-forgiving ! only silences
            // the nullable warning, so a JSON null reaching daysofweek is passed to its setter as
            // null.
            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).daysofweek,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).daysofweek = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "daysofweek",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("daysofweek", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).parameter,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).parameter = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "parameter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("parameter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            // area is handled exactly like parameter and view. If one of these members is renamed,
            // both the lambdas and the reflection lookup string must change together, because the
            // lookup searches by that text.
            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).area,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).area = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "area",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("area", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

            var info5 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).view,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).view = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "view",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("view", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);

            // maxsensitivity and minsensitivity are doubles, so fractional JSON numbers bind. With
            // NumberHandling = null, the options decide whether quoted numbers such as "0.5" are
            // accepted.
            var info6 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).maxsensitivity,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).maxsensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "maxsensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("maxsensitivity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // With a camel-case naming policy, "maxsensitivity" and "minsensitivity" come out
            // unchanged, because they already begin with a lowercase letter. The same holds for
            // every member name in this array.
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info6);

            var info7 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).minsensitivity,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).minsensitivity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "minsensitivity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("minsensitivity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info7);

            // active is a bool, so under the default converter it binds only from JSON true or
            // false tokens, not from strings or numbers.
            var info8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).active,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).active = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "active",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("active", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);

            // objecttypeid, objectid, timetype and offset are all plain ints. An int converter
            // rejects JSON numbers outside Int32 range, so 3000000000 would fail to bind rather
            // than wrap.
            var info9 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).objecttypeid,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).objecttypeid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "objecttypeid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("objecttypeid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info9);

            var info10 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).objectid,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).objectid = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "objectid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("objectid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info10);

            var info11 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).timetype,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).timetype = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "timetype",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("timetype", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info11);

            var info12 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).offset,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).offset = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "offset",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("offset", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info12);

            // date is the only DateTime member. With the default converter it reads ISO 8601 text,
            // so a bare JSON number does not bind to it.
            var info13 = new JsonPropertyInfoValues<DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).date,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).date = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "date",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("date", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(DateTime), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<DateTime>(options, info13);

            // ptzscheduleid is declared as a string. Under default options, an id written as a
            // JSON number does not bind to it, even though objectid and objecttypeid are numeric.
            var info14 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).ptzscheduleid,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).ptzscheduleid = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ptzscheduleid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("ptzscheduleid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info14);

            // profile is one of seven string-typed members in this array, along with daysofweek,
            // parameter, area, view, ptzscheduleid and rule.
            var info15 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).profile,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).profile = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "profile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("profile", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info15);

            // rule takes slot 16, the last index the seventeen-element array allows.
            var info16 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ConfigurationData.objectsScheduleEntry),
                Converter = null,
                Getter = static obj => ((ConfigurationData.objectsScheduleEntry)obj).rule,
                Setter = static (obj, value) => ((ConfigurationData.objectsScheduleEntry)obj).rule = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "rule",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ConfigurationData.objectsScheduleEntry).GetProperty("rule", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info16);

            // Every index from 0 through 16 has been assigned exactly once by now, so the returned
            // array holds no null entries.
            return properties;
        }
        /// <summary>
        /// Writes one objectsScheduleEntry as a JSON object by calling the writer directly, without
        /// consulting per-member metadata, converters or the options' naming policy. Property names
        /// come from the PropName_ members, so a name change made only in the metadata above would
        /// not show up in this output.
        /// </summary>
        private void objectsScheduleEntrySerializeHandler(Utf8JsonWriter writer, ConfigurationData.objectsScheduleEntry? value)
        {
            // A null entry is written as the JSON literal null, not as an empty object, and
            // nothing else follows it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every member is written unconditionally and in a fixed order, so each object this
            // handler emits has all seventeen keys. WriteStartObject must stay paired with the
            // WriteEndObject below, or the writer is left one level deep.
            writer.WriteStartObject();
            // The int members use the WriteNumber overload, which writes them as unquoted JSON
            // integers.
            writer.WriteNumber(PropName_time, value.time);
            writer.WriteNumber(PropName_typeid, value.typeid);
            // Passing a null string to WriteString writes the JSON literal null for daysofweek.
            // The same applies to parameter, area, view, ptzscheduleid, profile and rule below, so
            // null strings keep their key rather than being omitted.
            writer.WriteString(PropName_daysofweek, value.daysofweek);
            writer.WriteString(PropName_parameter, value.parameter);
            writer.WriteString(PropName_area, value.area);
            writer.WriteString(PropName_view, value.view);
            // Utf8JsonWriter throws ArgumentException for NaN or infinity. A non-finite
            // sensitivity therefore aborts the write here, partway through the object, because
            // this handler does not consult the options' number handling.
            writer.WriteNumber(PropName_maxsensitivity, value.maxsensitivity);
            writer.WriteNumber(PropName_minsensitivity, value.minsensitivity);
            // active is written as a bare JSON true or false token, the only form the bool
            // metadata above reads back by default.
            writer.WriteBoolean(PropName_active, value.active);
            writer.WriteNumber(PropName_objecttypeid, value.objecttypeid);
            writer.WriteNumber(PropName_objectid, value.objectid);
            writer.WriteNumber(PropName_timetype, value.timetype);
            writer.WriteNumber(PropName_offset, value.offset);
            // The DateTime overload writes date as an ISO 8601 string and keeps its Kind. A Utc
            // value ends in Z, a Local value carries its offset, and an Unspecified value has
            // neither.
            writer.WriteString(PropName_date, value.date);
            writer.WriteString(PropName_ptzscheduleid, value.ptzscheduleid);
            writer.WriteString(PropName_profile, value.profile);
            writer.WriteString(PropName_rule, value.rule);
            // Closes the object opened by WriteStartObject, so each call that gets past the null
            // check emits exactly one complete JSON value.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Typed metadata for objectsUserFilters, which can be passed to JsonSerializer overloads
        /// that take a JsonTypeInfo&lt;T&gt;.
        /// </summary>
        public JsonTypeInfo<ConfigurationData.objectsUserFilters> objectsUserFilters
        {
            // ??= calls GetTypeInfo only while _objectsUserFilters is still null, and later reads
            // return the stored value. GetTypeInfo returns a non-generic JsonTypeInfo, so the cast
            // is needed. It holds because the call asks for exactly this type. Nothing locks the
            // field, so two threads reading at once may each call GetTypeInfo before one result is
            // kept.
            get => _objectsUserFilters ??= (JsonTypeInfo<ConfigurationData.objectsUserFilters>)Options.GetTypeInfo(typeof(ConfigurationData.objectsUserFilters));
        }

        /// <summary>
        /// Builds the JsonTypeInfo for objectsUserFilters against the given options. Whichever
        /// branch runs, the result leaves with this context recorded as its OriginatingResolver.
        /// </summary>
        private JsonTypeInfo<ConfigurationData.objectsUserFilters> Create_objectsUserFilters(JsonSerializerOptions options)
        {
            // When this returns true, the type info it produced is used as it stands and the
            // object description below is skipped. Otherwise the block assigns jsonTypeInfo before
            // it is used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ConfigurationData.objectsUserFilters>(options, out JsonTypeInfo<ConfigurationData.objectsUserFilters> jsonTypeInfo))
            {
                // Describes the type as a plain object: it is created through its parameterless
                // constructor with no constructor parameters, and its members are filled
                // afterwards. The property initializer ignores its own argument and calls
                // objectsUserFiltersPropInit with the captured options. SerializeHandler attaches
                // objectsUserFiltersSerializeHandler as the direct write path.
                var objectInfo = new JsonObjectInfoValues<ConfigurationData.objectsUserFilters>
                {
                    ObjectCreator = static () => new ConfigurationData.objectsUserFilters(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsUserFiltersPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(ConfigurationData.objectsUserFilters).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = objectsUserFiltersSerializeHandler
                };

                // CreateObjectInfo combines the description with options into a
                // JsonTypeInfo<objectsUserFilters>. The initializer lambda above is stored here,
                // not run yet.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ConfigurationData.objectsUserFilters>(options, objectInfo);
                // NumberHandling is nullable, so default sets it to null. This type then has no
                // number handling of its own, and any setting on the options or on its members
                // stays in effect.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set after the if-block, so it applies to both branches, including a type info that
            // came from TryGetTypeInfoForRuntimeCustomConverter.
            jsonTypeInfo.OriginatingResolver = this;
            // The caller receives either the converter-backed info or the freshly described object
            // info, never null, since both branches assign jsonTypeInfo before this point.
            return jsonTypeInfo;
        }
    }
}
