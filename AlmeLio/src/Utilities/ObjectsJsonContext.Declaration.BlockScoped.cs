using System.Text.Json.Serialization;

namespace AlmeLio.Utilities
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(ConfigurationData.objects))]
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
    }
}
