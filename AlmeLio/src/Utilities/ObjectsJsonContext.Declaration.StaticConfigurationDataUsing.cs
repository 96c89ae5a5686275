using ConfigurationData;
using System.Text.Json.Serialization;

namespace AlmeLio.Utilities
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(objects))]
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
    }
}
