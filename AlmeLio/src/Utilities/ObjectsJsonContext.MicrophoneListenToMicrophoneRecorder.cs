using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(ConfigurationData.objects))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.32716")]
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] objectsMicrophoneListenPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[8];

            JsonPropertyInfoValues<bool> info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).enabled,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).enabled = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "enabled",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).findobject!,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).findobject = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "findobject",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("findobject", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            JsonPropertyInfoValues<int> info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).confidence,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).confidence = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "confidence",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("confidence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            JsonPropertyInfoValues<int> info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).mode,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).mode = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "mode",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            JsonPropertyInfoValues<bool> info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).overlay,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).overlay = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "overlay",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("overlay", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            JsonPropertyInfoValues<bool> info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).overlayall,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).overlayall = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "overlayall",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("overlayall", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            JsonPropertyInfoValues<bool> info6 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).usegpu,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).usegpu = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "usegpu",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("usegpu", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            JsonPropertyInfoValues<string> info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ConfigurationData.objectsMicrophoneListen),
                Converter = null!,
                Getter = static obj => ((global::ConfigurationData.objectsMicrophoneListen)obj).device!,
                Setter = static (obj, value) => ((global::ConfigurationData.objectsMicrophoneListen)obj).device = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "device",
                JsonPropertyName = null!,
                AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneListen).GetProperty("device", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            return properties;
        }
        private void objectsMicrophoneListenSerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsMicrophoneListen? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteBoolean(PropName_enabled, value.enabled);
            writer.WriteString(PropName_findobject, value.findobject);
            writer.WriteNumber(PropName_confidence, value.confidence);
            writer.WriteNumber(PropName_mode, value.mode);
            writer.WriteBoolean(PropName_overlay, value.overlay);
            writer.WriteBoolean(PropName_overlayall, value.overlayall);
            writer.WriteBoolean(PropName_usegpu, value.usegpu);
            writer.WriteString(PropName_device, value.device);
            writer.WriteEndObject();
        }
        public JsonTypeInfo<global::ConfigurationData.objectsMicrophoneRecorder> objectsMicrophoneRecorder => _objectsMicrophoneRecorder ??= (JsonTypeInfo<global::ConfigurationData.objectsMicrophoneRecorder>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsMicrophoneRecorder));
        private JsonTypeInfo<global::ConfigurationData.objectsMicrophoneRecorder> Create_objectsMicrophoneRecorder(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsMicrophoneRecorder>(options, out JsonTypeInfo<global::ConfigurationData.objectsMicrophoneRecorder> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::ConfigurationData.objectsMicrophoneRecorder> objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsMicrophoneRecorder>
                {
                    ObjectCreator = static () => new ConfigurationData.objectsMicrophoneRecorder(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => objectsMicrophoneRecorderPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsMicrophoneRecorder).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [], modifiers: null),
                    SerializeHandler = objectsMicrophoneRecorderSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsMicrophoneRecorder>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
