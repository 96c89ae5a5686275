using AlmeLio.Models.POCOs;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using static AlmeLio.Utilities.ConfigurationData;

namespace AlmeLio.Utilities
{
    [JsonSerializable(typeof(objects))]
    [JsonSourceGenerationOptions(WriteIndented = true)]
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
    }
}
