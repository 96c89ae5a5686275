using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AgentMcp.Core.Client;

/// <summary>
/// How the MCP tools reach an Agent: its API commands, and pictures of its cameras. The Agent's
/// own web server supplies an in-process one.
/// </summary>
public interface IAgentClient
{
    /// <summary>Runs an API command, with oid/ot naming the device and body a posted JSON request.</summary>
    Task<AgentResult<JsonNode>> QueryAsync(string cmd, int oid = 0, int ot = 0, IReadOnlyDictionary<string, string> args = null, string body = null, CancellationToken ct = default);

    /// <summary>A JPEG of a camera: kind "grab" (live, args oid and size WxH) or "filethumb" (args oid and fn).</summary>
    Task<AgentResult<byte[]>> GetImageAsync(string kind, IReadOnlyDictionary<string, string> args = null, CancellationToken ct = default);
}

/// <summary>A value, or the reason there is none.</summary>
public sealed class AgentResult<T>
{
    public bool Success { get; private init; }
    public T Value { get; private init; }
    public string ErrorMessage { get; private init; }

    public static AgentResult<T> Ok(T value) => new() { Success = true, Value = value };

    public static AgentResult<T> Error(string message) => new() { Success = false, ErrorMessage = message };
}
