/*
 * Part of a System.Text.Json serializer context for the ConfigurationData objects graph, with
 * indented output. It writes an alert-group entry straight to a Utf8JsonWriter and supplies
 * serialization metadata for the camera type. The camera metadata is cached lazily in a property
 * that asks Options for it, while Create_objectsCamera builds it.
 */
#pragma warning disable CS0162, CS0219, CS1591, IDE0059, IDE1006
namespace AlmeLio.Utilities
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented=true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ConfigurationData.objects))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.32716")]
    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        ///  Serialization handler for type `ConfigurationData+objectsAlertGroupsEntry`.
        /// </summary>
        private void objectsAlertGroupsEntrySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ConfigurationData.objectsAlertGroupsEntry value)
        {
            // A null entry becomes a JSON null rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // The three properties are always written in the same order: name, minimumInterval,
            // lastAlert. Their names come from the shared PropName_ fields, so they are not
            // encoded again on each call.
            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.name);
            writer.WriteNumber(PropName_minimumInterval, value.minimumInterval);
            writer.WriteString(PropName_lastAlert, value.lastAlert);
            writer.WriteEndObject();
        }

        /// <summary>
        ///  The serialization metadata for type `ConfigurationData+objectsCamera`.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCamera> objectsCamera
        {
            // The ??= stores the first result in _objectsCamera, so later reads skip the Options
            // lookup and the cast.
            get => _objectsCamera ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCamera>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCamera));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCamera> Create_objectsCamera(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options supply a custom converter for the camera type at runtime, that
            // metadata is used and the object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCamera>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ConfigurationData.objectsCamera> jsonTypeInfo))
            {
                // Instances come from the public parameterless constructor. Property metadata is
                // built lazily by objectsCameraPropInit with these same options.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ConfigurationData.objectsCamera> objectInfo = new()
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsCamera(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsCameraPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => (global::System.Reflection.ICustomAttributeProvider)typeof(global::ConfigurationData.objectsCamera).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = objectsCameraSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Clears any number-handling setting on the type level.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches record this context as the resolver that produced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS1591, IDE0059, IDE1006
