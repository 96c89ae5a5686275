using System.Text.Json.Serialization;
using static ConfigurationData;

namespace AlmeLio.Utilities;

internal partial class ObjectsJsonContext : JsonSerializerContext
{
}
