namespace AlmeLio.Utilities
{
    using AlmeLio;
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    
    
    [JsonSourceGenerationOptionsAttribute(WriteIndented=true)]
    [JsonSerializable(typeof(ConfigurationData.objects))]
    [GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.32716")]
    internal partial class ObjectsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {
    }
}
