#pragma warning disable CS0162, CS0169, CS0219, CS0414, CS1591, IL3050, IL2026, SYSLIB1206, CS8795

using ConfigurationData;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using static ConfigurationData.ConfigData;

namespace AlmeLio.Utilities
{
	#region JsonContext
	[JsonSourceGenerationOptions(WriteIndented = true)]
	[JsonSerializable(typeof(ConfigurationData.objects))]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.32716")]
	internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
	{
		private void objectsCameraRecorderSerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsCameraRecorder value)
		{
			if (value == null)
			{
				writer.WriteNullValue();
				return;
			}
			writer.WriteStartObject();
			writer.WriteBoolean(PropName_exactColor, value.exactColor);
			writer.WriteBoolean(PropName_aidescribe, value.aidescribe);
			writer.WriteBoolean(PropName_savethumbs, value.savethumbs);
			writer.WriteBoolean(PropName_recording, value.recording);
			writer.WriteNumber(PropName_inactiverecord, value.inactiverecord);
			writer.WriteNumber(PropName_minrecordtime, value.minrecordtime);
			writer.WriteNumber(PropName_maxrecordtime, value.maxrecordtime);
			writer.WriteString(PropName_filename, value.filename);
			writer.WriteString(PropName_timelapsefilename, value.timelapsefilename);
			writer.WriteNumber(PropName_timelapse, value.timelapse);
			writer.WriteNumber(PropName_timelapseframes, value.timelapseframes);
			writer.WriteBoolean(PropName_timelapseenabled, value.timelapseenabled);
			writer.WriteBoolean(PropName_timelapseusephotourl, value.timelapseusephotourl);
			writer.WriteNumber(PropName_timelapsesave, value.timelapsesave);
			writer.WriteNumber(PropName_timelapseframerate, value.timelapseframerate);
			writer.WriteNumber(PropName_profile, value.profile);
			writer.WriteNumber(PropName_quality, value.quality);
			writer.WriteString(PropName_trigger, value.trigger);
			writer.WriteBoolean(PropName_ftpenabled, value.ftpenabled);
			writer.WriteString(PropName_ftpfilename, value.ftpfilename);
			writer.WriteNumber(PropName_ftpcountermax, value.ftpcountermax);
			writer.WriteNumber(PropName_buffer, value.buffer);
			writer.WriteNumber(PropName_adaptiveframeratedefault, value.adaptiveframeratedefault);
			writer.WriteBoolean(PropName_applyTransformsToPlayback, value.applyTransformsToPlayback);
			writer.WriteBoolean(PropName_applyDigitalZoom, value.applyDigitalZoom);
			writer.WriteBoolean(PropName_generatePTS, value.generatePTS);
			writer.WriteNumber(PropName_triggeredduration, value.triggeredduration);
			writer.WriteNumber(PropName_resize, value.resize);
			writer.WriteEndObject();
		}

		public JsonTypeInfo<global::ConfigurationData.objectsCameraSavelocal> objectsCameraSavelocal
		{

			get => _objectsCameraSavelocal ?? (_objectsCameraSavelocal = (JsonTypeInfo<global::ConfigurationData.objectsCameraSavelocal>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraSavelocal)));
		}

		private JsonTypeInfo<global::ConfigurationData.objectsCameraSavelocal> Create_objectsCameraSavelocal(JsonSerializerOptions options)
		{
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraSavelocal>(options, out JsonTypeInfo<global::ConfigurationData.objectsCameraSavelocal> jsonTypeInfo))
			{
				JsonObjectInfoValues<global::ConfigurationData.objectsCameraSavelocal> objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsCameraSavelocal>
				{
					ObjectCreator = static () => new global::ConfigurationData.objectsCameraSavelocal(),
					ObjectWithParameterizedConstructorCreator = null,
					PropertyMetadataInitializer = _ => objectsCameraSavelocalPropInit(options),
					ConstructorParameterMetadataInitializer = null,
					ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetConstructor(
					System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public |
					System.Reflection.BindingFlags.Instance, binder: null, System.Type.EmptyTypes, modifiers: null),
					SerializeHandler = objectsCameraSavelocalSerializeHandler
				};

				jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraSavelocal>(options, objectInfo);
				jsonTypeInfo.NumberHandling = null;
			}
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}

		private static JsonPropertyInfo[] objectsCameraSavelocalPropInit(JsonSerializerOptions options)
		{
			var properties = new JsonPropertyInfo[13];
			var info0 = new JsonPropertyInfoValues<bool>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).enabled,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).enabled = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "enabled",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("enabled", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(bool), System.Type.EmptyTypes, modifiers: null)
			};
			properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
			var info1 = new JsonPropertyInfoValues<bool>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).ftp,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).ftp = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "ftp",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("ftp", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(bool), System.Type.EmptyTypes, modifiers: null)
			};
			properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);
			var info2 = new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).ftppath,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).ftppath = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "ftppath",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("ftppath", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
			};
			properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
			var info3 = new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).photourl,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).photourl = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "photourl",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("photourl", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
			};
			properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
			var info4 = new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).filename,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).filename = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "filename",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("filename", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
			};
			properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
			var info5 = new JsonPropertyInfoValues<double>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).intervalnew,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).intervalnew = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "intervalnew",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("intervalnew", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(double), System.Type.EmptyTypes, modifiers: null)
			};
			properties[5] = JsonMetadataServices.CreatePropertyInfo<double>(options, info5);
			var info6 = new JsonPropertyInfoValues<int>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).countermax,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).countermax = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "countermax",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("countermax", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(int), System.Type.EmptyTypes, modifiers: null)
			};
			properties[6] = JsonMetadataServices.CreatePropertyInfo<int>(options, info6);
			var info7 = new JsonPropertyInfoValues<double>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).minimumdelay,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).minimumdelay = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "minimumdelay",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("minimumdelay", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(double), System.Type.EmptyTypes, modifiers: null)
			};
			properties[7] = JsonMetadataServices.CreatePropertyInfo<double>(options, info7);
			var info8 = new JsonPropertyInfoValues<int>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).mode,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).mode = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "mode",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("mode", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(int), System.Type.EmptyTypes, modifiers: null)
			};
			properties[8] = JsonMetadataServices.CreatePropertyInfo<int>(options, info8);
			var info9 = new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).text,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).text = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "text",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("text", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
			};
			properties[9] = JsonMetadataServices.CreatePropertyInfo<string>(options, info9);
			var info10 = new JsonPropertyInfoValues<int>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).quality,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).quality = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "quality",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("quality", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(int), System.Type.EmptyTypes, modifiers: null)
			};
			properties[10] = JsonMetadataServices.CreatePropertyInfo<int>(options, info10);
			var info11 = new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).aiident,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).aiident = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "aiident",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("aiident", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(string), System.Type.EmptyTypes, modifiers: null)
			};
			properties[11] = JsonMetadataServices.CreatePropertyInfo<string>(options, info11);
			var info12 = new JsonPropertyInfoValues<bool>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::ConfigurationData.objectsCameraSavelocal),
				Converter = null,
				Getter = static obj => ((global::ConfigurationData.objectsCameraSavelocal)obj).applydigitalzoom,
				Setter = static (obj, value) => ((global::ConfigurationData.objectsCameraSavelocal)obj).applydigitalzoom = value,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "applydigitalzoom",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSavelocal).GetProperty("applydigitalzoom", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance), binder: null, typeof(bool), System.Type.EmptyTypes, modifiers: null)
			};
			properties[12] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info12);
			return properties;
		}

		private void objectsCameraSavelocalSerializeHandler(Utf8JsonWriter writer, global::ConfigurationData.objectsCameraSavelocal value)
		{
			if (value == null)
			{
				writer.WriteNullValue();
				return;
			}
			writer.WriteStartObject();
			writer.WriteBoolean(PropName_enabled, value.enabled);
			writer.WriteBoolean(PropName_ftp, value.ftp);
			writer.WriteString(PropName_ftppath, value.ftppath);
			writer.WriteString(PropName_photourl, value.photourl);
			writer.WriteString(PropName_filename, value.filename);
			writer.WriteNumber(PropName_intervalnew, value.intervalnew);
			writer.WriteNumber(PropName_countermax, value.countermax);
			writer.WriteNumber(PropName_minimumdelay, value.minimumdelay);
			writer.WriteNumber(PropName_mode, value.mode);
			writer.WriteString(PropName_text, value.text);
			writer.WriteNumber(PropName_quality, value.quality);
			writer.WriteString(PropName_aiident, value.aiident);
			writer.WriteBoolean(PropName_applydigitalzoom, value.applydigitalzoom);
			writer.WriteEndObject();
		}

		public JsonTypeInfo<global::ConfigurationData.objectsCameraSettings> objectsCameraSettings
		{

			get => _objectsCameraSettings ?? (_objectsCameraSettings = (JsonTypeInfo<global::ConfigurationData.objectsCameraSettings>)Options.GetTypeInfo(typeof(global::ConfigurationData.objectsCameraSettings)));
		}

		private JsonTypeInfo<global::ConfigurationData.objectsCameraSettings> Create_objectsCameraSettings(JsonSerializerOptions options)
		{
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::ConfigurationData.objectsCameraSettings>(options, out JsonTypeInfo<global::ConfigurationData.objectsCameraSettings> jsonTypeInfo))
			{
				JsonObjectInfoValues<global::ConfigurationData.objectsCameraSettings> objectInfo = new JsonObjectInfoValues<global::ConfigurationData.objectsCameraSettings>
				{
					ObjectCreator = static () => new global::ConfigurationData.objectsCameraSettings(),
					ObjectWithParameterizedConstructorCreator = null,
					PropertyMetadataInitializer = _ => objectsCameraSettingsPropInit(options),
					ConstructorParameterMetadataInitializer = null,
					ConstructorAttributeProviderFactory = static () => typeof(global::ConfigurationData.objectsCameraSettings).GetConstructor(
					System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public |
					System.Reflection.BindingFlags.Instance, binder: null, System.Type.EmptyTypes, modifiers: null),
					SerializeHandler = objectsCameraSettingsSerializeHandler
				};

				jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ConfigurationData.objectsCameraSettings>(options, objectInfo);
				jsonTypeInfo.NumberHandling = null;
			}
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}

	}
	#endregion JsonContext
}
#pragma warning restore CS0162, CS0169, CS0219, CS0414, CS1591, IL3050, IL2026, SYSLIB1206, CS8795
