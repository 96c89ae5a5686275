using System.Text.Json.Serialization;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Source-generated JSON serializer context for the root configuration object.
    /// This class is primarily used during JSON serialization and deserialization operations.
    ///</summary>
    [JsonSerializable(typeof(ConfigurationData.objects))]
    [JsonSourceGenerationOptions(WriteIndented = true)]
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
    }
}
