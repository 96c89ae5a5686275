using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace AlmeLio.Utilities
{
    internal partial class ObjectsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] objectsLocationsEntryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];
            var info0 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsLocationsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsLocationsEntry)obj).name,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsLocationsEntry)obj).name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsLocationsEntry).GetProperty("name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsLocationsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsLocationsEntry)obj).color,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsLocationsEntry)obj).color = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsLocationsEntry).GetProperty("color", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsLocationsEntry),
                Converter = null,
                Getter = static obj => ((global::ConfigurationData.objectsLocationsEntry)obj).latlng,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsLocationsEntry)obj).latlng = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "latlng",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsLocationsEntry).GetProperty("latlng", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            return properties;
        }
        private void objectsLocationsEntrySerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsLocationsEntry? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.name);
            writer.WriteString(PropName_color, value.color);
            writer.WriteString(PropName_latlng, value.latlng);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::ConfigurationData.objectsMicrophone> objectsMicrophone => _objectsMicrophone ?? (_objectsMicrophone = (JsonTypeInfo<global::ConfigurationData.objectsMicrophone>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsMicrophone)));

        private JsonTypeInfo<global::ConfigurationData.objectsMicrophone> Create_objectsMicrophone(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsMicrophone>(options, out JsonTypeInfo<global::ConfigurationData.objectsMicrophone> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsMicrophone>
                {
                    ObjectCreator = static () => new global::ConfigurationData.objectsMicrophone(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsMicrophonePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophone).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = objectsMicrophoneSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsMicrophone>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
