using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AgentMcp.Core.Client;
using Microsoft.Extensions.Logging;

namespace AgentMcp.Core.Services;

/// <summary>The Agent the tools of a request work on.</summary>
public interface IAgentServiceProvider
{
    AgentService Service { get; }
}

/// <summary>A provider for one Agent.</summary>
public sealed class SingleAgentServiceProvider : IAgentServiceProvider
{
    /// <summary>
    /// cacheProvider keeps the device list the service reads for as long as this provider lives,
    /// rather than reading it again for every device a tool looks up.
    /// </summary>
    public SingleAgentServiceProvider(AgentService service, bool cacheProvider = false)
    {
        Service = service;
        Service.CacheDevices = cacheProvider;
    }

    public AgentService Service { get; }
}

/// <summary>A camera or microphone: its object type (2 camera, 1 microphone), id and name.</summary>
public sealed record AgentDevice(int Ot, int Oid, string Name);

/// <summary>The commands the tools run on one Agent, and the lookups they share.</summary>
public sealed class AgentService
{
    private readonly ILogger<AgentService> _logger;
    private List<AgentDevice> _devices;

    public AgentService(IAgentClient client, ILogger<AgentService> logger)
    {
        Client = client;
        _logger = logger;
    }

    public IAgentClient Client { get; }

    internal bool CacheDevices { get; set; }

    public async Task<AgentResult<JsonNode>> QueryAsync(string cmd, AgentDevice device = null, IReadOnlyDictionary<string, string> args = null, string body = null, CancellationToken ct = default)
    {
        var r = await Client.QueryAsync(cmd, device?.Oid ?? 0, device?.Ot ?? 0, args, body, ct).ConfigureAwait(false);
        if (!r.Success)
            _logger.LogDebug("{Command} failed: {Error}", cmd, r.ErrorMessage);
        return r;
    }

    /// <summary>Every camera and microphone, from the device list the web client loads.</summary>
    public async Task<AgentResult<List<AgentDevice>>> DevicesAsync(CancellationToken ct = default)
    {
        if (CacheDevices && _devices != null)
            return AgentResult<List<AgentDevice>>.Ok(_devices);
        var r = await QueryAsync("loadobjects", null, null, null, ct).ConfigureAwait(false);
        if (!r.Success)
            return AgentResult<List<AgentDevice>>.Error(r.ErrorMessage);
        var list = (r.Value as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(o => new AgentDevice((int?)o["typeID"] ?? 0, (int?)o["id"] ?? 0, o["name"]?.ToString() ?? ""))
            .ToList();
        _devices = list;
        return AgentResult<List<AgentDevice>>.Ok(list);
    }

    /// <summary>A device by its name (any case) or by "ot:oid" such as "2:1".</summary>
    public async Task<AgentResult<AgentDevice>> FindDeviceAsync(string device, CancellationToken ct = default)
    {
        device = (device ?? "").Trim();
        if (device.Length == 0)
            return AgentResult<AgentDevice>.Error("Name the device (its name, or ot:oid such as 2:1)");
        var all = await DevicesAsync(ct).ConfigureAwait(false);
        if (!all.Success)
            return AgentResult<AgentDevice>.Error(all.ErrorMessage);
        var parts = device.Split(':');
        AgentDevice found = null;
        if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ot)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int oid))
            found = all.Value.FirstOrDefault(d => d.Ot == ot && d.Oid == oid);
        found ??= all.Value.FirstOrDefault(d => string.Equals(d.Name, device, StringComparison.OrdinalIgnoreCase));
        return found != null
            ? AgentResult<AgentDevice>.Ok(found)
            : AgentResult<AgentDevice>.Error("No device '" + device + "'. Devices: " + string.Join(", ", all.Value.Select(d => d.Name + " (" + d.Ot + ":" + d.Oid + ")")));
    }
}
