using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// JSON serialization context for the ConfigurationData object tree.
    /// Uses System.Text.Json source generation so no reflection is needed at runtime.
    /// </summary>
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(ConfigurationData.objects))]
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
    }
}
