using System.Text.Json;
using System.Text.Json.Nodes;
using AgentMcp.Core.Client;

namespace AgentMcp.Core.Tools;

/// <summary>Reads an Agent command's JSON answer; an answer carrying "error" is a failure.</summary>
public static class AgentResponseParser
{
    public static AgentResult<JsonNode> Parse(string json, string cmd)
    {
        if (string.IsNullOrWhiteSpace(json))
            return AgentResult<JsonNode>.Error("'" + cmd + "' gave no answer");
        JsonNode node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return AgentResult<JsonNode>.Error("'" + cmd + "' did not answer with JSON: " + (json.Length > 200 ? json.Substring(0, 200) + "…" : json));
        }
        if (node is JsonObject o && o["error"] is JsonNode error)
            return AgentResult<JsonNode>.Error(error is JsonValue v && v.TryGetValue(out string s) ? s : error.ToJsonString());
        return AgentResult<JsonNode>.Ok(node);
    }
}
