using System.Text.Json.Serialization;
using ConfigurationData;

namespace AlmeLio.Utilities;

// Source-generated JSON serializer context for the configuration 'objects' type.
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(objects))]
internal partial class ObjectsJsonContext : JsonSerializerContext;
