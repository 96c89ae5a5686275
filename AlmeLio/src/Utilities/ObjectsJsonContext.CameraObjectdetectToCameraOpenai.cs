/*
 * Part of a System.Text.Json serializer context that turns camera object-detection settings into
 * JSON and supplies serialization metadata for the OpenAI camera settings type. A fast-path
 * handler writes one detection-settings object straight to a Utf8JsonWriter, property by property,
 * in a fixed order. For the OpenAI settings type, a public property returns cached type info that
 * it fetches through the context's options. The options in turn call a factory that builds that
 * type info once, or uses a converter registered at runtime if one is present.
 */
#pragma warning disable CS1591

namespace AlmeLio.Utilities
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes the value without building any metadata, so the JSON property order is exactly
        /// the order of the calls below. Booleans, strings and numbers each use the writer overload
        /// for that kind, and the property names come from the PropName_ members shared across the
        /// context.
        /// </summary>
        private void objectsCameraObjectdetectSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsCameraObjectdetect value)
        {
            // A null settings object becomes the JSON literal null, and no properties are written
            // for it.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every write that follows adds a named property inside this one object, so adding a
            // setting means adding one write pair between here and the closing call.
            writer.WriteStartObject();

            // Serialize property: 'showconfidence'
            writer.WriteBoolean(PropName_showconfidence, value.showconfidence);

            // Serialize property: 'labelcolor'
            writer.WriteString(PropName_labelcolor, value.labelcolor);

            // Serialize property: 'label'
            writer.WriteBoolean(PropName_label, value.label);

            // Serialize property: 'linewidth'
            writer.WriteNumber(PropName_linewidth, value.linewidth);

            // Serialize property: 'color'
            writer.WriteString(PropName_color, value.color);

            // Serialize property: 'modelident'
            writer.WriteString(PropName_modelident, value.modelident);

            // Serialize property: 'aiident'
            writer.WriteString(PropName_aiident, value.aiident);

            // Serialize property: 'enabled'
            writer.WriteBoolean(PropName_enabled, value.enabled);

            // Serialize property: 'feedback'
            writer.WriteBoolean(PropName_feedback, value.feedback);

            // Serialize property: 'usegpu'
            writer.WriteBoolean(PropName_usegpu, value.usegpu);

            // Serialize property: 'device'
            writer.WriteString(PropName_device, value.device);

            // Serialize property: 'mode'
            writer.WriteNumber(PropName_mode, value.mode);

            // Serialize property: 'interval'
            writer.WriteNumber(PropName_interval, value.interval);

            // Serialize property: 'processrate'
            writer.WriteNumber(PropName_processrate, value.processrate);

            // Serialize property: 'confidence'
            writer.WriteNumber(PropName_confidence, value.confidence);

            // Serialize property: 'findobject'
            writer.WriteString(PropName_findobject, value.findobject);

            // Serialize property: 'snapshots'
            writer.WriteBoolean(PropName_snapshots, value.snapshots);

            // Serialize property: 'minSnapshotInterval'
            writer.WriteNumber(PropName_minSnapshotInterval, value.minSnapshotInterval);

            // Serialize property: 'aisnapshotslabel'
            writer.WriteBoolean(PropName_aisnapshotslabel, value.aisnapshotslabel);

            // Serialize property: 'norepeatphoto'
            writer.WriteBoolean(PropName_norepeatphoto, value.norepeatphoto);

            // Serialize property: 'norepeatalert'
            writer.WriteBoolean(PropName_norepeatalert, value.norepeatalert);

            // Serialize property: 'usesnapshoturi'
            writer.WriteBoolean(PropName_usesnapshoturi, value.usesnapshoturi);

            // Serialize property: 'checkCorners'
            writer.WriteNumber(PropName_checkCorners, value.checkCorners);

            // Serialize property: 'ftpsnapshots'
            writer.WriteBoolean(PropName_ftpsnapshots, value.ftpsnapshots);

            // Serialize property: 'aicrop'
            writer.WriteBoolean(PropName_aicrop, value.aicrop);

            // Serialize property: 'overlay'
            writer.WriteBoolean(PropName_overlay, value.overlay);

            // Serialize property: 'blur'
            writer.WriteBoolean(PropName_blur, value.blur);

            // Serialize property: 'objects'
            writer.WriteString(PropName_objects, value.objects);

            // Serialize property: 'modelEndpoint'
            writer.WriteString(PropName_modelEndpoint, value.modelEndpoint);

            // Serialize property: 'zonematch'
            writer.WriteString(PropName_zonematch, value.zonematch);

            // Serialize property: 'alertonfailure'
            writer.WriteBoolean(PropName_alertonfailure, value.alertonfailure);

            // Serialize property: 'ignorestatics'
            writer.WriteBoolean(PropName_ignorestatics, value.ignorestatics);

            // Serialize property: 'movingonly'
            writer.WriteBoolean(PropName_movingonly, value.movingonly);

            // Serialize property: 'resizemode'
            writer.WriteNumber(PropName_resizemode, value.resizemode);

            // Serialize property: 'motionpassthrough'
            writer.WriteBoolean(PropName_motionpassthrough, value.motionpassthrough);

            // Serialize property: 'statictolerance'
            writer.WriteNumber(PropName_statictolerance, value.statictolerance);

            // Pairs with the earlier WriteStartObject. Without it the writer would be left inside
            // an open object and any later output would be malformed.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Callers use this to get the metadata for the OpenAI settings type, without building it
        /// themselves.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraOpenai> objectsCameraOpenai
        {
            // The first read asks the options to resolve the type, which can end up in
            // Create_objectsCameraOpenai below. The result is stored in the backing field, so
            // later reads skip the lookup. Two threads reading at the same moment may each resolve
            // it, and the last assignment stays.
            get => this._objectsCameraOpenai ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraOpenai>)this.Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraOpenai));
        }

        /// <summary>
        /// Builds the type info for the OpenAI settings when the options resolve that type through
        /// this context.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCameraOpenai> Create_objectsCameraOpenai(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the helper finds a runtime custom converter for the type, the info it returns is
            // used as is and the object metadata below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraOpenai>(options, out JsonTypeInfo<global::ConfigurationData.objectsCameraOpenai> jsonTypeInfo))
            {
                // Creates instances through the parameterless constructor, leaves the
                // constructor-parameter hooks null, and gets the property list lazily from
                // objectsCameraOpenaiPropInit. The attribute provider is found by reflection: it
                // is the public or non-public parameterless instance constructor.
                JsonObjectInfoValues<global::ConfigurationData.objectsCameraOpenai> objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsCameraOpenai>
                {
                    // Because the parameterized creator is null, deserialization always starts
                    // from a new instance made here and then fills in its properties.
                    ObjectCreator = static () => new global::ConfigurationData.objectsCameraOpenai(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraOpenaiPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraOpenai).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = objectsCameraOpenaiSerializeHandler
                };
                // Combines the options with the values above into the final object metadata.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraOpenai>(options, objectInfo);
                // Sets no number handling of its own for this type, so the handling configured on
                // the options applies.
                jsonTypeInfo.NumberHandling = default;
            }
            // Runs on both paths, so whichever type info is returned is marked as coming from this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591
