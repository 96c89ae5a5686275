/*
 * Provides System.Text.Json metadata and direct writers for three camera-settings configuration
 * classes as part of the ObjectsJsonContext serializer context. Each public type-info property
 * caches what Options.GetTypeInfo returns, and the Create_ factories build that metadata. A
 * factory either accepts type info for a runtime converter registered on the options, or builds
 * object metadata whose property list comes later from a PropInit method. Objects are then written
 * through that per-property metadata or through a SerializeHandler that writes the whole object
 * straight to a Utf8JsonWriter. The property order in each PropInit array matches the write order
 * in its handler, so both routes give the same key sequence.
 */
#pragma warning disable CS8603 // Possible null reference return.

namespace AlmeLio.Utilities;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ConfigurationData;

internal partial class ObjectsJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes an objectsCameraSettingsCloudprovider as one JSON object in a single pass, with nine
    /// members in a fixed order and keys taken from the shared PropName_ fields. It reads no
    /// options, so naming policy, number handling and ignore conditions have no effect on what it
    /// emits.
    /// </summary>
    private void objectsCameraSettingsCloudproviderSerializeHandler(System.Text.Json.Utf8JsonWriter writer, ConfigurationData.objectsCameraSettingsCloudprovider value)
    {
        // A null reference becomes the JSON literal null rather than an empty object, so a reader
        // sees "null" where the settings block would be, not "{}".
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        // Every member is written unconditionally between this start and the matching end, so the
        // output always contains all nine keys whatever the values are.
        writer.WriteStartObject();
        // WriteString writes a JSON null for a null string instead of dropping the member, so for
        // example a null provider produces "provider":null and the key is still present.
        writer.WriteString(PropName_provider, value.provider);
        writer.WriteBoolean(PropName_recordings, value.recordings);
        writer.WriteBoolean(PropName_images, value.images);
        writer.WriteString(PropName_path, value.path);
        writer.WriteString(PropName_recordingfilename, value.recordingfilename);
        // countermax and countermaximage go out as bare JSON numbers through the WriteNumber
        // overload that matches their CLR type, never as quoted strings, because this path ignores
        // any number-handling option.
        writer.WriteNumber(PropName_countermax, value.countermax);
        writer.WriteString(PropName_recordingimagefilename, value.recordingimagefilename);
        writer.WriteNumber(PropName_countermaximage, value.countermaximage);
        writer.WriteString(PropName_remoteFolder, value.remoteFolder);
        // Closes the object opened above; without it the writer would stay one level deep and the
        // parent's next member would be written inside this object.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Public way in to the objectsCameraSettingsOnvif metadata, for example for passing to
    /// JsonSerializer calls that take a JsonTypeInfo.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsOnvif> objectsCameraSettingsOnvif
    {
        // The ??= stores the first result in _objectsCameraSettingsOnvif, so later reads return
        // the cached instance without another lookup. The lookup goes through Options, so the type
        // info reflects what those options resolve, including a runtime converter picked up by
        // Create_objectsCameraSettingsOnvif.
        get => _objectsCameraSettingsOnvif ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsOnvif>)Options.GetTypeInfo(typeof(ConfigurationData.objectsCameraSettingsOnvif));
    }

    /// <summary>
    /// Builds the type info for objectsCameraSettingsOnvif against the given options. It returns
    /// either converter-based info, when the options supply a converter, or object metadata that
    /// has a parameterless creator, a deferred property list and the fast SerializeHandler.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsOnvif> Create_objectsCameraSettingsOnvif(System.Text.Json.JsonSerializerOptions options)
    {
        // If the options carry a custom converter for objectsCameraSettingsOnvif, the type info
        // comes back already built around it and the whole block below is skipped. Neither
        // objectsCameraSettingsOnvifPropInit nor the fast handler is used for this type with such
        // options.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ConfigurationData.objectsCameraSettingsOnvif>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsOnvif> jsonTypeInfo))
        {
            // ObjectCreator uses the parameterless constructor for deserialization, and both
            // constructor-parameter slots are null, so values read from JSON are applied through
            // the property setters after construction. PropertyMetadataInitializer delays building
            // the fourteen property descriptors until the library first asks for them, using the
            // options passed to this call.
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ConfigurationData.objectsCameraSettingsOnvif> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ConfigurationData.objectsCameraSettingsOnvif>
            {
                ObjectCreator = static () => new ConfigurationData.objectsCameraSettingsOnvif(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => objectsCameraSettingsOnvifPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, System.Type.EmptyTypes),
                SerializeHandler = objectsCameraSettingsOnvifSerializeHandler
            };

            // CreateObjectInfo combines the descriptor with the options. The library decides
            // whether SerializeHandler can be used with these options; when it can't, the property
            // metadata from objectsCameraSettingsOnvifPropInit drives writing instead.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ConfigurationData.objectsCameraSettingsOnvif>(options, objectInfo);
            // Null means no type-level number handling, so the numeric members fall back to the
            // NumberHandling setting on the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set in both branches, so the returned info, including one built around a runtime
        // converter, reports this context as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Builds one JsonPropertyInfo per serialized member of objectsCameraSettingsOnvif: eight ints,
    /// five bools and one string. It is static and depends only on the options it receives.
    /// </summary>
    private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] objectsCameraSettingsOnvifPropInit(System.Text.Json.JsonSerializerOptions options)
    {
        // The length must equal the number of entries filled below. An index past 13 would throw
        // IndexOutOfRangeException, and a slot left unfilled would stay null in the returned list.
        var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[14];

        // Every descriptor here follows one pattern. It marks a public non-virtual property, and
        // its Getter and Setter cast the boxed object to objectsCameraSettingsOnvif. Converter
        // null means the options' converter for the member type is used, and IgnoreCondition null
        // means the options' default applies. JsonPropertyName null means the JSON key comes from
        // PropertyName after any naming policy on the options.
        var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).angular,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).angular = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "angular",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("angular", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Type.EmptyTypes, null)
        };
        // The array index sets member order for metadata-driven serialization. Index 0 to 13
        // follow the same order as the writes in objectsCameraSettingsOnvifSerializeHandler, which
        // keeps the two paths' output identical.
        properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

        var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).digitalzoom,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).digitalzoom = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "digitalzoom",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("digitalzoom", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Type.EmptyTypes, null)
        };
        properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

        // The int members use the options' Int32 handling. With NumberHandling null, a quoted
        // value such as "5" is accepted for panspeed only if the options allow reading numbers
        // from strings; otherwise reading it throws a JsonException.
        var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).panspeed,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).panspeed = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "panspeed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("panspeed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

        var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).tiltspeed,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).tiltspeed = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "tiltspeed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("tiltspeed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

        var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).zoomspeed,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).zoomspeed = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "zoomspeed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("zoomspeed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

        var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).focusspeed,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).focusspeed = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "focusspeed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("focusspeed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info5);

        // No range check exists in this metadata, so rtspport and httpport keep whatever int the
        // JSON holds, for example 70000 or -1. Any limit has to be enforced by code that uses the
        // settings.
        var info6 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).rtspport,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).rtspport = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "rtspport",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("rtspport", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

        var info7 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).httpport,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).httpport = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "httpport",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("httpport", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

        var info8 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).presetlimit,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).presetlimit = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "presetlimit",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("presetlimit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info8);

        var info9 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).timeout,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).timeout = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "timeout",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("timeout", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), System.Type.EmptyTypes, null)
        };
        properties[9] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info9);

        // A JSON true or false maps directly to the bool. A string such as "true" or a number is
        // rejected by the default Boolean converter rather than coerced.
        var info10 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).usesnapshot,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).usesnapshot = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "usesnapshot",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("usesnapshot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Type.EmptyTypes, null)
        };
        properties[10] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);

        var info11 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).forcereload,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).forcereload = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "forcereload",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("forcereload", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Type.EmptyTypes, null)
        };
        properties[11] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);

        // presetmap is the only reference-type member. A JSON null read here sets it to null, and
        // a null value is written out as null unless the options' default ignore condition says
        // otherwise.
        var info12 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).presetmap,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).presetmap = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "presetmap",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("presetmap", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Type.EmptyTypes, null)
        };
        properties[12] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info12);

        // The last descriptor fills slot 13, the final index of the fourteen-element array, so
        // adding a member means growing the array, adding a descriptor and adding a matching write
        // in the handler.
        var info13 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsOnvif),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsOnvif)obj).presetmapreconciled,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsOnvif)obj).presetmapreconciled = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "presetmapreconciled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsOnvif).GetProperty("presetmapreconciled", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), System.Type.EmptyTypes, null)
        };
        properties[13] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info13);

        // Nothing here caches the array. Each call builds fresh descriptors, and the library
        // receives them through the PropertyMetadataInitializer set in
        // Create_objectsCameraSettingsOnvif.
        return properties;
    }

    /// <summary>
    /// Fast writer for objectsCameraSettingsOnvif. It writes the fourteen members in the order of
    /// objectsCameraSettingsOnvifPropInit and uses the pre-encoded PropName_ keys, so no naming
    /// policy or per-property option affects the output.
    /// </summary>
    private void objectsCameraSettingsOnvifSerializeHandler(System.Text.Json.Utf8JsonWriter writer, ConfigurationData.objectsCameraSettingsOnvif value)
    {
        // Same rule as the cloud-provider writer: a null instance is written as the JSON literal
        // null and no object is opened.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Every member is written unconditionally, so the object always carries all fourteen keys,
        // including default values such as false or 0.
        writer.WriteStartObject();
        writer.WriteBoolean(PropName_angular, value.angular);
        writer.WriteBoolean(PropName_digitalzoom, value.digitalzoom);
        // Speeds, ports, preset limit and timeout go out as plain JSON integers; for example
        // panspeed 5 becomes "panspeed":5 and is never quoted on this path.
        writer.WriteNumber(PropName_panspeed, value.panspeed);
        writer.WriteNumber(PropName_tiltspeed, value.tiltspeed);
        writer.WriteNumber(PropName_zoomspeed, value.zoomspeed);
        writer.WriteNumber(PropName_focusspeed, value.focusspeed);
        writer.WriteNumber(PropName_rtspport, value.rtspport);
        writer.WriteNumber(PropName_httpport, value.httpport);
        writer.WriteNumber(PropName_presetlimit, value.presetlimit);
        writer.WriteNumber(PropName_timeout, value.timeout);
        // The bools are written as JSON true or false literals, matching what the Boolean
        // converter on the metadata path accepts when reading.
        writer.WriteBoolean(PropName_usesnapshot, value.usesnapshot);
        writer.WriteBoolean(PropName_forcereload, value.forcereload);
        // A null presetmap is written as "presetmap":null, so this path keeps the key even where
        // an options-level ignore condition would drop it on the metadata path.
        writer.WriteString(PropName_presetmap, value.presetmap);
        writer.WriteBoolean(PropName_presetmapreconciled, value.presetmapreconciled);
        // Ends the object. The depth it closes must match the WriteStartObject above, or the
        // caller's following writes end up nested in the wrong place.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Public way in to the objectsCameraSettingsPelco metadata, working like the Onvif property
    /// above.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsPelco> objectsCameraSettingsPelco
    {
        // Caches the first resolved instance in _objectsCameraSettingsPelco. The cast assumes the
        // options resolve this type to a JsonTypeInfo of objectsCameraSettingsPelco, which
        // Create_objectsCameraSettingsPelco guarantees when it is the one answering.
        get => _objectsCameraSettingsPelco ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsPelco>)Options.GetTypeInfo(typeof(ConfigurationData.objectsCameraSettingsPelco));
    }

    /// <summary>
    /// Builds the type info for objectsCameraSettingsPelco and mirrors
    /// Create_objectsCameraSettingsOnvif step for step. It wires objectsCameraSettingsPelcoPropInit
    /// as the deferred property list and objectsCameraSettingsPelcoSerializeHandler as the fast
    /// writer.
    /// </summary>
    private System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsPelco> Create_objectsCameraSettingsPelco(System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for objectsCameraSettingsPelco registered on the options takes priority, and
        // then none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ConfigurationData.objectsCameraSettingsPelco>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<ConfigurationData.objectsCameraSettingsPelco> jsonTypeInfo))
        {
            // The type is created through its parameterless constructor, and members are filled
            // through setters afterwards. The property list is built only when first needed, from
            // the options captured in this call.
            System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ConfigurationData.objectsCameraSettingsPelco> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<ConfigurationData.objectsCameraSettingsPelco>
            {
                ObjectCreator = static () => new ConfigurationData.objectsCameraSettingsPelco(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => objectsCameraSettingsPelcoPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(ConfigurationData.objectsCameraSettingsPelco).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, System.Type.EmptyTypes),
                SerializeHandler = objectsCameraSettingsPelcoSerializeHandler
            };

            // The library decides from the options whether the fast handler is used or the
            // property metadata drives writing.
            jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<ConfigurationData.objectsCameraSettingsPelco>(options, objectInfo);
            // Leaves number handling to the options instead of fixing it for this type.
            jsonTypeInfo.NumberHandling = null;
        }

        // Assigned on both branches, so consumers of this info can tell it came from this context
        // even when a runtime converter supplied it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
