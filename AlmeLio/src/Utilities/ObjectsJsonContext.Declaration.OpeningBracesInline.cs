using System.Text.Json.Serialization;
using static ConfigurationData;

namespace AlmeLio.Utilities {
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(objects))]
    internal partial class ObjectsJsonContext : JsonSerializerContext {
    }
}
