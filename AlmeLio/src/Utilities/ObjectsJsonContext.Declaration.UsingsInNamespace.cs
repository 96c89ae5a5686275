namespace AlmeLio.Utilities
{
	using System.Text.Json.Serialization;

	[JsonSourceGenerationOptions(WriteIndented = true)]
	[JsonSerializable(typeof(ConfigurationData.objects))]
	internal partial class ObjectsJsonContext : JsonSerializerContext
	{
	}
}
