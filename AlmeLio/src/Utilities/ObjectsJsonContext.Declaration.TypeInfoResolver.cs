using ConfigurationData;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlmeLio.Utilities
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(objects))]
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
    }
}
