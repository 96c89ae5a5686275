/*
 * Writes a camera-settings object to JSON with a hand-written Utf8JsonWriter routine, and supplies
 * System.Text.Json metadata for the camera's cloud-provider sub-object. The writer emits flat
 * fields directly and passes seven nested sub-objects to their own write handlers, each preceded
 * by its property name, so output order is exactly statement order. For the cloud-provider type, a
 * public property lazily caches its JsonTypeInfo taken from Options. A creation method builds
 * object metadata whose property list comes from a static initializer describing nine members with
 * typed getters and setters. The same cloud-provider write handler serves both the parent writer
 * and that metadata's SerializeHandler.
 */
namespace AlmeLio.Utilities;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

using global::AlmeLio.Utilities;

using ConfigurationData = global::ConfigurationData;

internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes one camera-settings value as a single JSON value, either a null literal or a complete
    /// object. Key text comes from the PropName_ members shared across this partial class, so
    /// renaming a JSON key happens there, not here. No JsonSerializerOptions setting such as
    /// ignore-null or a naming policy is consulted. Every field is written on every call, in this
    /// order, whatever the options say.
    /// </summary>
    private void objectsCameraSettingsSerializeHandler(Utf8JsonWriter writer, ConfigurationData.objectsCameraSettings? value)
    {
        // A null settings reference becomes JSON null instead of an object. A parent that has
        // already written a property name still gets a well-formed value, and the member reads
        // below are never reached with a null reference.
        if (value == null)
        {
            writer.WriteNullValue();
            // Returning early skips WriteStartObject, so a null input never opens an object that
            // would then need closing.
            return;
        }

        // Opens the object that the final WriteEndObject closes. If any write or nested handler in
        // between throws, the writer is left inside an unfinished object.
        writer.WriteStartObject();
        // WriteNumber writes each numeric field as a bare, unquoted JSON number. The overload is
        // picked at compile time from the field's declared type, so changing a field's type
        // changes the output form with no edit here.
        writer.WriteNumber(PropName_usedbytes, value.usedbytes);
        writer.WriteNumber(PropName_sourceindex, value.sourceindex);
        writer.WriteNumber(PropName_iconindex, value.iconindex);
        // WriteString with a null string writes the JSON null literal rather than an empty string,
        // so an unset string field shows up as null instead of being left out.
        writer.WriteString(PropName_codec, value.codec);
        writer.WriteString(PropName_videosourcestring, value.videosourcestring);
        writer.WriteString(PropName_substream, value.substream);
        writer.WriteString(PropName_substreamoverride, value.substreamoverride);
        writer.WriteString(PropName_mainstream, value.mainstream);
        writer.WriteString(PropName_mainstreamoverride, value.mainstreamoverride);
        writer.WriteString(PropName_onvifident, value.onvifident);
        writer.WriteString(PropName_deviceuuid, value.deviceuuid);
        writer.WriteNumber(PropName_ndilevel, value.ndilevel);
        writer.WriteString(PropName_rtmpident, value.rtmpident);
        writer.WriteString(PropName_nestident, value.nestident);
        writer.WriteString(PropName_p2pident, value.p2pident);
        writer.WriteString(PropName_p2pmodel, value.p2pmodel);
        writer.WriteString(PropName_p2pid, value.p2pid);
        writer.WriteString(PropName_p2pkey, value.p2pkey);
        // Booleans are always written as true or false literals and never skipped, so a reader
        // sees false for an unset flag rather than an absent key.
        writer.WriteBoolean(PropName_p2pstreamhd, value.p2pstreamhd);
        writer.WriteBoolean(PropName_autoswitchtransport, value.autoswitchtransport);
        writer.WriteString(PropName_color, value.color);
        writer.WriteNumber(PropName_previewDurationSeconds, value.previewDurationSeconds);
        writer.WriteString(PropName_login, value.login);
        writer.WriteString(PropName_password, value.password);
        writer.WriteString(PropName_plugin, value.plugin);
        writer.WriteString(PropName_pluginconfig, value.pluginconfig);
        writer.WriteBoolean(PropName_pluginenabled, value.pluginenabled);
        writer.WriteBoolean(PropName_appendfake, value.appendfake);
        writer.WriteString(PropName_useragent, value.useragent);
        writer.WriteBoolean(PropName_suppressnoise, value.suppressnoise);
        writer.WriteString(PropName_audiomodel, value.audiomodel);
        writer.WriteString(PropName_tapocloudpassword, value.tapocloudpassword);
        writer.WriteString(PropName_v380deviceid, value.v380deviceid);
        writer.WriteString(PropName_sipaddress, value.sipaddress);
        writer.WriteString(PropName_rtpaddress, value.rtpaddress);
        writer.WriteString(PropName_rtpcodec, value.rtpcodec);
        writer.WriteNumber(PropName_talkport, value.talkport);
        writer.WriteNumber(PropName_talkchannel, value.talkchannel);
        writer.WriteNumber(PropName_talkgain, value.talkgain);
        writer.WriteBoolean(PropName_usehttp10, value.usehttp10);
        writer.WriteBoolean(PropName_validatecertificate, value.validatecertificate);
        writer.WriteBoolean(PropName_active, value.active);
        writer.WriteBoolean(PropName_notifyondisconnect, value.notifyondisconnect);
        writer.WriteString(PropName_emailondisconnect, value.emailondisconnect);
        writer.WriteNumber(PropName_framerate, value.framerate);
        writer.WriteString(PropName_smsnumber, value.smsnumber);
        writer.WriteString(PropName_emailaddress, value.emailaddress);
        writer.WriteNumber(PropName_micpair, value.micpair);
        writer.WriteBoolean(PropName_enablemask, value.enablemask);
        writer.WriteString(PropName_maskimage, value.maskimage);
        writer.WriteString(PropName_maskzonemap, value.maskzonemap);
        writer.WriteString(PropName_image, value.image);
        writer.WriteString(PropName_timestampformatter, value.timestampformatter);
        writer.WriteString(PropName_timestampappend, value.timestampappend);
        writer.WriteNumber(PropName_timestamplocation, value.timestamplocation);
        writer.WriteNumber(PropName_timestampfontsize, value.timestampfontsize);
        writer.WriteBoolean(PropName_timestampfontsizeauto, value.timestampfontsizeauto);
        writer.WriteString(PropName_timestampoutlinecolor, value.timestampoutlinecolor);
        writer.WriteNumber(PropName_timestampoutlinesize, value.timestampoutlinesize);
        writer.WriteNumber(PropName_timestampoffset, value.timestampoffset);
        writer.WriteString(PropName_timestampforecolor, value.timestampforecolor);
        writer.WriteString(PropName_timestampbackcolor, value.timestampbackcolor);
        writer.WriteBoolean(PropName_timestampshowback, value.timestampshowback);
        writer.WriteNumber(PropName_timestampopacity, value.timestampopacity);
        writer.WriteBoolean(PropName_timestampuseglobal, value.timestampuseglobal);
        writer.WriteNumber(PropName_fontfamilyindex, value.fontfamilyindex);
        writer.WriteString(PropName_fontfamily, value.fontfamily);
        writer.WriteNumber(PropName_fontalign, value.fontalign);
        writer.WriteBoolean(PropName_fontbold, value.fontbold);
        writer.WriteBoolean(PropName_fontitalic, value.fontitalic);
        writer.WriteString(PropName_tagsnv, value.tagsnv);
        writer.WriteString(PropName_desktoparea, value.desktoparea);
        writer.WriteBoolean(PropName_loopfile, value.loopfile);
        writer.WriteString(PropName_ptzusername, value.ptzusername);
        writer.WriteString(PropName_ptzpassword, value.ptzpassword);
        writer.WriteBoolean(PropName_ptzflipx, value.ptzflipx);
        writer.WriteBoolean(PropName_ptzflipy, value.ptzflipy);
        writer.WriteBoolean(PropName_ptzrotate90, value.ptzrotate90);
        writer.WriteNumber(PropName_ptzflipmode, value.ptzflipmode);
        writer.WriteNumber(PropName_ptzspin, value.ptzspin);
        writer.WriteString(PropName_ptzurlbase, value.ptzurlbase);
        writer.WriteNumber(PropName_ptzport, value.ptzport);
        writer.WriteString(PropName_ptzoscaddress, value.ptzoscaddress);
        writer.WriteString(PropName_ptzoscmodel, value.ptzoscmodel);
        writer.WriteNumber(PropName_ptzoscchannel, value.ptzoscchannel);
        writer.WriteNumber(PropName_ptzoscport, value.ptzoscport);
        writer.WriteString(PropName_ptzviscaaddress, value.ptzviscaaddress);
        writer.WriteNumber(PropName_ptzviscaport, value.ptzviscaport);
        writer.WriteString(PropName_ptzchannel, value.ptzchannel);
        writer.WriteBoolean(PropName_ptzautotrack, value.ptzautotrack);
        writer.WriteBoolean(PropName_ptzautotrackreverse, value.ptzautotrackreverse);
        writer.WriteBoolean(PropName_ptzautohome, value.ptzautohome);
        writer.WriteString(PropName_ptzautohomecommand, value.ptzautohomecommand);
        writer.WriteNumber(PropName_ptzautohomedelay, value.ptzautohomedelay);
        writer.WriteNumber(PropName_ptzautotrackmode, value.ptzautotrackmode);
        writer.WriteNumber(PropName_ptzmaxtrackdelay, value.ptzmaxtrackdelay);
        writer.WriteNumber(PropName_ptzzoomoutdelay, value.ptzzoomoutdelay);
        writer.WriteNumber(PropName_ptzzoomoutdelaydigital, value.ptzzoomoutdelaydigital);
        writer.WriteBoolean(PropName_ptzdigitalzoom, value.ptzdigitalzoom);
        writer.WriteNumber(PropName_imagereloadinterval, value.imagereloadinterval);
        writer.WriteNumber(PropName_urlreloadinterval, value.urlreloadinterval);
        writer.WriteNumber(PropName_maxframerate, value.maxframerate);
        writer.WriteNumber(PropName_maxframeraterecord, value.maxframeraterecord);
        writer.WriteNumber(PropName_reconnectinterval, value.reconnectinterval);
        writer.WriteString(PropName_namevaluesettings, value.namevaluesettings);
        writer.WriteString(PropName_accessgroups, value.accessgroups);
        writer.WriteBoolean(PropName_forcebasic, value.forcebasic);
        writer.WriteNumber(PropName_crossbarindex, value.crossbarindex);
        writer.WriteString(PropName_cookies, value.cookies);
        writer.WriteNumber(PropName_borderTimeout, value.borderTimeout);
        writer.WriteString(PropName_headers, value.headers);
        writer.WriteNumber(PropName_analyseduration, value.analyseduration);
        writer.WriteNumber(PropName_probesize, value.probesize);
        writer.WriteNumber(PropName_timeout, value.timeout);
        writer.WriteBoolean(PropName_ffmpegbuffer, value.ffmpegbuffer);
        writer.WriteNumber(PropName_rtspmode, value.rtspmode);
        writer.WriteString(PropName_rtspmodenew, value.rtspmodenew);
        writer.WriteBoolean(PropName_prefer_tcp, value.prefer_tcp);
        writer.WriteBoolean(PropName_http_tunneling, value.http_tunneling);
        writer.WriteString(PropName_transportverified, value.transportverified);
        writer.WriteBoolean(PropName_low_delay, value.low_delay);
        writer.WriteString(PropName_procAmpConfig, value.procAmpConfig);
        writer.WriteBoolean(PropName_messaging, value.messaging);
        writer.WriteNumber(PropName_directoryIndex, value.directoryIndex);
        writer.WriteNumber(PropName_order, value.order);
        writer.WriteString(PropName_ffmpegoptions, value.ffmpegoptions);
        writer.WriteString(PropName_ffmpegfilter, value.ffmpegfilter);
        writer.WriteString(PropName_vlcoptions, value.vlcoptions);
        writer.WriteString(PropName_dvrmodel, value.dvrmodel);
        writer.WriteNumber(PropName_dvrchannel, value.dvrchannel);
        writer.WriteBoolean(PropName_schedule, value.schedule);
        writer.WriteString(PropName_zPoint, value.zPoint);
        writer.WriteNumber(PropName_zFactor, value.zFactor);
        writer.WriteBoolean(PropName_findbeststream, value.findbeststream);
        writer.WriteNumber(PropName_audiostreamindex, value.audiostreamindex);
        writer.WriteNumber(PropName_videostreamindex, value.videostreamindex);
        writer.WriteNumber(PropName_scalemode, value.scalemode);
        writer.WriteNumber(PropName_p2pport, value.p2pport);
        writer.WriteBoolean(PropName_mqttpush, value.mqttpush);
        writer.WriteBoolean(PropName_geofenceevents, value.geofenceevents);
        writer.WriteBoolean(PropName_enableoverlay, value.enableoverlay);
        writer.WriteString(PropName_overlayimage, value.overlayimage);
        writer.WriteNumber(PropName_maxdelay, value.maxdelay);
        writer.WriteNumber(PropName_reordersize, value.reordersize);
        writer.WriteNumber(PropName_threadcount, value.threadcount);
        writer.WriteNumber(PropName_playspeed, value.playspeed);
        writer.WriteString(PropName_fillmode, value.fillmode);
        writer.WriteNumber(PropName_reconnectstrategy, value.reconnectstrategy);
        writer.WriteBoolean(PropName_usehdstreamwhenmax, value.usehdstreamwhenmax);
        writer.WriteNumber(PropName_usehdmode, value.usehdmode);
        writer.WriteBoolean(PropName_hdondemand, value.hdondemand);
        writer.WriteBoolean(PropName_useinternaldecoder, value.useinternaldecoder);
        writer.WriteNumber(PropName_audiooverlaylocation, value.audiooverlaylocation);
        writer.WriteNumber(PropName_audiodisplaymode, value.audiodisplaymode);
        writer.WriteBoolean(PropName_audioshowback, value.audioshowback);
        writer.WriteNumber(PropName_audiosizex, value.audiosizex);
        writer.WriteNumber(PropName_audiosizey, value.audiosizey);
        writer.WriteNumber(PropName_maxbitrate, value.maxbitrate);
        writer.WriteNumber(PropName_maxbitrateraw, value.maxbitrateraw);
        // Each nested sub-object is a property name followed by a delegated handler. That handler
        // must write exactly one JSON value, null included, because a validating Utf8JsonWriter
        // throws InvalidOperationException when a property name follows another property name with
        // no value between them.
        writer.WritePropertyName(PropName_youtube);
        this.objectsCameraSettingsYoutubeSerializeHandler(writer, value.youtube);
        writer.WritePropertyName(PropName_cloudprovider);
        // This cloud-provider handler is also registered as the SerializeHandler in that type's
        // metadata below. Changing its output therefore changes both this nested value and
        // standalone fast-path serialization of the cloud-provider type.
        this.objectsCameraSettingsCloudproviderSerializeHandler(writer, value.cloudprovider);
        writer.WritePropertyName(PropName_tokenconfig);
        this.objectsCameraSettingsTokenconfigSerializeHandler(writer, value.tokenconfig);
        writer.WritePropertyName(PropName_storagemanagement);
        this.objectsCameraSettingsStoragemanagementSerializeHandler(writer, value.storagemanagement);
        writer.WritePropertyName(PropName_pip);
        this.objectsCameraSettingsPipSerializeHandler(writer, value.pip);
        writer.WritePropertyName(PropName_pelco);
        this.objectsCameraSettingsPelcoSerializeHandler(writer, value.pelco);
        writer.WritePropertyName(PropName_onvif);
        // After the last nested sub-object, the flat fields resume. Key order thus interleaves
        // numbers, strings and nested objects exactly as these statements run, which only matters
        // to readers that depend on order.
        this.objectsCameraSettingsOnvifSerializeHandler(writer, value.onvif);
        writer.WriteNumber(PropName_resizewidth, value.resizewidth);
        writer.WriteNumber(PropName_resizeheight, value.resizeheight);
        writer.WriteNumber(PropName_dummywidth, value.dummywidth);
        writer.WriteNumber(PropName_dummyheight, value.dummyheight);
        writer.WriteNumber(PropName_rtbufsizekb, value.rtbufsizekb);
        writer.WriteBoolean(PropName_resize, value.resize);
        writer.WriteBoolean(PropName_desktopmouse, value.desktopmouse);
        writer.WriteBoolean(PropName_ignoreaudio, value.ignoreaudio);
        // Closes the object opened above. Every non-null call reaches this line unless a write
        // throws first.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Exposes the cloud-provider type's metadata and caches it in a backing field after the first
    /// read. The value comes from Options.GetTypeInfo and is cast to the generic JsonTypeInfo, so
    /// the cast throws InvalidCastException if the returned info is for some other type. Concurrent
    /// first reads may each call GetTypeInfo, and the field keeps whichever result is stored last.
    /// </summary>
    public JsonTypeInfo<ConfigurationData.objectsCameraSettingsCloudprovider> objectsCameraSettingsCloudprovider
    {
        // Example: the first read finds the field null, calls GetTypeInfo with the cloud-provider
        // type, then casts and stores the result. Every later read returns that stored object
        // without asking Options again.
        get => this._objectsCameraSettingsCloudprovider ??= (JsonTypeInfo<ConfigurationData.objectsCameraSettingsCloudprovider>)this.Options.GetTypeInfo(typeof(ConfigurationData.objectsCameraSettingsCloudprovider));
    }

    /// <summary>
    /// Builds cloud-provider metadata for the given options. If the runtime-converter helper
    /// reports a match, its info is used as is and the object description is skipped. Otherwise an
    /// object contract is assembled from a creator, a property initializer and the write handler.
    /// Either way, this context is stamped as the originating resolver before the result is
    /// returned.
    /// </summary>
    private JsonTypeInfo<ConfigurationData.objectsCameraSettingsCloudprovider> Create_objectsCameraSettingsCloudprovider(JsonSerializerOptions options)
    {
        // The helper's out value passes through only when it returns true. On false, jsonTypeInfo
        // is overwritten by the metadata built inside this block.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ConfigurationData.objectsCameraSettingsCloudprovider>(options, out JsonTypeInfo<ConfigurationData.objectsCameraSettingsCloudprovider> jsonTypeInfo))
        {
            // Deserialization creates instances with the parameterless constructor and fills them
            // through the property setters. No parameterized creator or constructor-parameter
            // metadata is given, so constructor arguments play no part. The property initializer
            // ignores its argument and captures options, so property metadata is built against the
            // same options as the object. The attribute-provider factory finds the parameterless
            // instance constructor by reflection, public or not, and only when attributes are
            // asked for.
            JsonObjectInfoValues<ConfigurationData.objectsCameraSettingsCloudprovider> objectInfo = new()
            {
                ObjectCreator = () => new ConfigurationData.objectsCameraSettingsCloudprovider(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => objectsCameraSettingsCloudproviderPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, [], modifiers: null),
                SerializeHandler = this.objectsCameraSettingsCloudproviderSerializeHandler
            };

            // CreateObjectInfo combines these values and the options into the typed metadata.
            // Property descriptors come from the initializer delegate when the library asks for
            // them, not from this call directly.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ConfigurationData.objectsCameraSettingsCloudprovider>(options, objectInfo);
            // A null type-level NumberHandling means no override for this type, so reading and
            // writing numbers follow the NumberHandling set on the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // This runs on both branches, so even converter-supplied metadata reports this context as
        // its source. The assignment must stay after the if block for that to hold.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the nine public members of the cloud-provider type in a fixed order, which sets
    /// each member's slot in the returned array. Each descriptor carries static getter and setter
    /// lambdas that cast the boxed object to the cloud-provider type, so they throw
    /// InvalidCastException for any other object. Converter is null and IgnoreCondition and
    /// NumberHandling are default throughout, so the options decide converters, ignore rules and
    /// number handling. JsonPropertyName is null, so the JSON key is PropertyName passed through
    /// the options' naming policy, if one is set.
    /// </summary>
    private static JsonPropertyInfo[] objectsCameraSettingsCloudproviderPropInit(JsonSerializerOptions options)
    {
        // The array length must equal the highest filled index plus one. Adding a member means
        // raising this size and filling the new slot, or that slot stays null.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

        // provider is typed string?, so a JSON null deserializes to a null reference rather than
        // failing. Its attribute lookup matches name, instance binding and return type string, so
        // renaming the property or changing its type makes the lookup return null.
        var objectInfo0 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).provider,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).provider = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "provider",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("provider", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), [], modifiers: null)
        };

        // CreatePropertyInfo binds the descriptor to the options. With Converter null, the
        // converter for string is resolved from those options.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo0);
        // recordings is a non-nullable bool, so a JSON null under this key fails deserialization
        // with JsonException instead of becoming false. A missing key leaves whatever value the
        // constructor set.
        var objectInfo1 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).recordings,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).recordings = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "recordings",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("recordings", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(bool), [], modifiers: null)
        };

        // Each slot must get its own descriptor. Assigning two descriptors to one index would
        // silently drop a member from the contract.
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo1);
        // images follows the same rules as recordings: only true or false literals read into it.
        var objectInfo2 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).images,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).images = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "images",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("images", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(bool), [], modifiers: null)
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo2);
        // path uses the same string lookup and null handling as provider. Only the name passed to
        // GetProperty and the accessor lambdas differ.
        var objectInfo3 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).path,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).path = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "path",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("path", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), [], modifiers: null)
        };

        // The slot index, not the JSON key, sets where path sits in the contract's member order.
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo3);
        var objectInfo4 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).recordingfilename,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).recordingfilename = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "recordingfilename",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("recordingfilename", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), [], modifiers: null)
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo4);
        // countermax is an int. With default number handling, 5 is read, but a quoted "5" is
        // rejected unless the options allow reading numbers from strings. A value outside the
        // Int32 range also fails with JsonException.
        var objectInfo5 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).countermax,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).countermax = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "countermax",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("countermax", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(int), [], modifiers: null)
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo5);
        // recordingimagefilename is another nullable string, so a JSON null for it reads as null
        // and a missing key leaves the constructor's value.
        var objectInfo6 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).recordingimagefilename,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).recordingimagefilename = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "recordingimagefilename",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("recordingimagefilename", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), [], modifiers: null)
        };

        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo6);
        // countermaximage follows the int rules of countermax. For example, 2.5 is not rounded to
        // 2; reading it fails because it is not a whole number.
        var objectInfo7 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).countermaximage,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).countermaximage = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "countermaximage",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("countermaximage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(int), [], modifiers: null)
        };

        properties[7] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo7);
        // remoteFolder already starts lowercase. With no naming policy its key is remoteFolder,
        // and a camel-case policy leaves it unchanged too.
        var objectInfo8 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ConfigurationData.objectsCameraSettingsCloudprovider),
            Converter = null,
            Getter = static obj => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).remoteFolder,
            Setter = static (obj, value) => ((ConfigurationData.objectsCameraSettingsCloudprovider)obj).remoteFolder = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "remoteFolder",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(ConfigurationData.objectsCameraSettingsCloudprovider).GetProperty("remoteFolder", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, returnType: typeof(string), [], modifiers: null)
        };

        // Index 8 is the last slot, which fills the nine-element array exactly.
        properties[8] = JsonMetadataServices.CreatePropertyInfo(options, objectInfo8);
        // The array order is the member order the library sees. When serialization goes through
        // metadata rather than the write handler, that order also sets the output key order.
        return properties;
    }
}
