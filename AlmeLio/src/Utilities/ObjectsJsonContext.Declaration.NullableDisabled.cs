using System.ComponentModel.Design;
using System.Text.Json;
using System.Text.Json.Serialization;
using static AlmeLio.ConfigurationData;
#nullable disable
namespace AlmeLio.Utilities
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(objects))]
    internal partial class ObjectsJsonContext : JsonSerializerContext
    {
    }
}
