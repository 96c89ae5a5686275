using System.Text.Json.Serialization;

namespace AlmeLio.Utilities;

[JsonSerializable(typeof(global::ConfigurationData.objects))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal partial class ObjectsJsonContext : JsonSerializerContext { }
