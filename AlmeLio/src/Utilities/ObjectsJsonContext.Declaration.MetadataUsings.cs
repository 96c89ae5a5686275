using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ConfigurationData;

namespace AlmeLio.Utilities;

[JsonSerializable(typeof(ConfigurationData.objects))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal partial class ObjectsJsonContext : JsonSerializerContext
{
}
