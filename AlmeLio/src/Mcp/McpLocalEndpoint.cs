/*
 * Hosts an MCP server inside the Agent's existing ASP.NET Core app at /mcp. AddServices runs on
 * the builder and registers four things: log forwarding, a per-request agent service provider, the
 * MCP server with stateless HTTP transport and a tool-call filter, and the tool and prompt
 * classes. Map runs on the built app and puts a gate in front of the mapped MCP endpoint. The gate
 * checks that the endpoint is enabled, that a remote caller is licensed, and that the caller is
 * authorised. The private helpers only build debug-log text and refusal responses.
 * McpLoggerProvider sends the library's own log entries to the Agent's Logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.LocalServer;
using AlmeLio.Mcp;
using AlmeLio.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;

namespace AlmeLio.Mcp
{
    // The MCP endpoint served by the Agent's own Kestrel web server, at /mcp. The server and its tools are in the
    // Agent MCP library; this file wires them into the Agent's existing web server instead of starting a second one.
    public static class McpLocalEndpoint
    {
        /// <summary>
        /// Used both by the gate in Map and as the MapMcp route, so changing it moves both
        /// together. StartsWithSegments matches /mcp and /mcp/anything but not /mcpx.
        /// </summary>
        public const string Path = "/mcp";

        public static void AddServices(WebApplicationBuilder builder)
        {
            // The library's log output, Warning and above, goes to the Agent's own Logger.
            builder.Logging.AddProvider(new McpLoggerProvider());
            // This filter covers only the library's categories. ForwardingLogger separately drops
            // anything below Warning, so lowering this filter alone does not forward more.
            builder.Logging.AddFilter("ModelContextProtocol", LogLevel.Warning);

            // Tools and prompts reach the Agent through an in-process client, addressed with the current request's base URL.
            builder.Services.AddHttpContextAccessor();
            // Scoped, so a new provider and client are built for each request scope, from that
            // request's address.
            builder.Services.AddScoped<AgentMcp.Core.Services.IAgentServiceProvider>(sp =>
            {
                HttpContext? ctx = sp.GetRequiredService<IHttpContextAccessor>().HttpContext;
                string baseUrl = ctx is null ? "" : ctx.Request.Scheme + "://" + ctx.Request.Host;
                return new AgentMcp.Core.Services.SingleAgentServiceProvider(
                    new AgentMcp.Core.Services.AgentService(new InProcessAgentClient(baseUrl), Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentMcp.Core.Services.AgentService>.Instance),
                    cacheProvider: true);
            });

            // The transport below is stateless, so each request is handled without a server-side
            // session between calls.
            builder.Services
                .AddMcpServer(o =>
                {
                    // Reported to clients in the server info, with the version taken from the
                    // running product.
                    o.ServerInfo = new Implementation { Name = "agentdvr", Version = Statics.ProductVersion };
                    // Sent to clients as guidance. It names tools such as get_activity_summary and
                    // prompts such as morning_briefing, so renaming or removing a tool or prompt
                    // means updating this text too.
                    o.ServerInstructions = "Agent DVR camera server tools (this server only). Start with get_activity_summary for 'what happened' questions (counts per camera per hour), then get_events_overview to see a time window in one image, get_event_frames for one recording, get_timeline to see a camera across a day, get_snapshot for the live view, get_alerts for the alert log, list_api_commands for everything else. Prompts (morning_briefing, door_report, wildlife_report, camera_health, day_in_review, counting_report, set_up_a_rule) are ready-made workflows; if your client does not show prompts, get_workflow returns the same steps as text. If you cannot view images, rely on get_alerts descriptions and get_activity_summary. Counting: for 'how many people came in', 'how many cars today', 'how long is the queue' or 'how many are inside', use get_analytics_counts (counting lines and zones over a period) and get_analytics_live (who is in view now) - they read Agent's Analytics, which counts people and vehicles. get_activity_summary counts recordings and alerts, not people: do not answer a counting question from it when Analytics is set up. Analytics has alerts of its own (too many in a zone, a queue too long, a line crossed the wrong way...): get_analytics_alerts lists those rules and what they have raised - get_alerts is the cameras' alerts. 'How long do people wait / stay' is get_analytics_time_in_zone; 'how fast do cars go' is get_analytics_speeds. To set counting up for the user - 'keep a count of how many are in the shop', 'tell me when the queue is over 5', 'alert me if someone is by the gate for two minutes' - call get_analytics_setup for the lines and zones there are, then create_analytics_counter, create_analytics_speed_measurement ('how fast do cars go down the drive' - ask for the distance between the two lines, never guess it) or create_analytics_alert; update_analytics_counter, update_analytics_speed_measurement and update_analytics_alert change one by name ('make the queue alert 8 instead of 5', 'switch it off for now' = enabled false, 'the door line counts the wrong way'), and delete_analytics_counter and delete_analytics_alert remove one - only when the user asks. The lines and zones themselves are drawn by the user in the web UI (Analytics > Cameras): say so when one is missing rather than approximating with create_rule. Sales: 'what was our conversion rate on Saturday', 'how much did each visitor spend' is get_analytics_conversion (visitors over the entrance lines set against the sales figures kept on the server); 'we took £2,400 from 96 sales yesterday' is record_analytics_sales. Rules: create_rule turns a sentence into a standing rule that runs on the server with no assistant connected. It can trigger on anything a camera detects, optionally confirmed by a vision AI question for details a detector cannot see ('a RED car'), or look at a set time ('if the bins are not out on Sunday at 6pm'), or on something NOT happening ('let me know if there is no movement on the kitchen camera in the next 2 minutes', 'by 9am', 'for an hour during the day'); cover one camera, a group, a location or the system itself ('arm at 10pm every night'); and notify, speak or play a sound through the camera, record, move a PTZ camera, call a URL or apply a profile. For 'tell me if X does not happen', create a quiet rule (create_rule quiet_minutes, or at_time + quiet_since) and say what it will do - do not schedule a later check of your own and do not ask the user to switch alerts or recording on: the server watches the detector itself, which needs neither, and you would be reading logs that may be empty. Call describe_rule_options first to see what this server can do; list_rules, pause_rule and delete_rule manage rules; the set_up_a_rule prompt walks through it. When the user asks about something they would plainly want to know next time too ('did anyone come to the door?', 'has the parcel arrived?'), answer the question first, then offer once to set up a rule for it. Do not offer again in the same conversation, and never create a rule the user has not asked for.";
                })
                .WithHttpTransport(o => { o.SessionMode = HttpServerSessionMode.Stateless; })
                // A failing tool is reported inside its own result rather than as a JSON-RPC error, so the client sees
                // what broke.
                .WithRequestFilters(f => f.AddCallToolFilter(next => async (ctx, ct) =>
                {
                    // Used only in log and error text, with "?" when the call carries no name.
                    string tool = ctx.Params?.Name ?? "?";
                    // Started before the tool runs, so both the success log and the exception log
                    // report the full time taken.
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    // OperationCanceledException is excluded from the catch, so a cancelled call
                    // propagates as a cancellation instead of becoming an error result.
                    try
                    {
                        // Runs the tool itself. Any other filters or handlers are reached through
                        // next.
                        CallToolResult result = await next(ctx, ct).ConfigureAwait(false);
                        // Guarded so the message is only built when it will be logged.
                        if (Logger.LogLevel >= Enums.LogLevels.Debug)
                            Logger.LogDebug($"MCP tool {tool}({DescribeArgs(ctx.Params?.Arguments)}) -> {DescribeResult(result)} in {sw.ElapsedMilliseconds} ms");
                        return result;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The exception is logged in full here; the client receives only its type
                        // name and message.
                        Logger.LogException(ex, $"MCP tool {tool}({DescribeArgs(ctx.Params?.Arguments)}) after {sw.ElapsedMilliseconds} ms");
                        // For example, an InvalidOperationException in get_snapshot reaches the
                        // client as a result with IsError true and the text "Tool 'get_snapshot'
                        // failed inside the Agent: InvalidOperationException: " followed by the
                        // exception's message.
                        return new CallToolResult
                        {
                            IsError = true,
                            Content = [new TextContentBlock { Text = $"Tool '{tool}' failed inside the Agent: {ex.GetType().Name}: {ex.Message}" }]
                        };
                    }
                }))
                .WithTools<AgentMcp.Core.Tools.ReadTools>()
                .WithTools<AgentMcp.Core.Tools.ControlTools>()
                .WithTools<AgentMcp.Core.Tools.RuleTools>()
                .WithPrompts<AgentMcp.Core.Prompts.AgentPrompts>();
        }

        /// <summary>
        /// Must be called on the app built from a builder that went through AddServices, because
        /// MapMcp needs the services registered there.
        /// </summary>
        public static void Map(WebApplication app, AgentDVRServer server)
        {
            // Routing, then the gate, then endpoints: the explicit order makes every /mcp request
            // pass the gate before the MCP handler runs.
            app.UseRouting();

            // Gates /mcp: the endpoint must be enabled, remote callers need a license, and every caller must pass
            // the server's own authorisation.
            app.Use(async (ctx, next) =>
            {
                // Only requests under /mcp are gated here.
                if (!ctx.Request.Path.StartsWithSegments(Path))
                {
                    // Other paths go straight on, untouched by any check below.
                    await next().ConfigureAwait(false);
                    return;
                }

                if (!Statics.Conf.McpEnabled)
                {
                    // A disabled endpoint answers 404, as if it did not exist.
                    await Refuse(ctx, HttpStatusCode.NotFound, "The MCP endpoint is disabled in Server Settings.").ConfigureAwait(false);
                    return;
                }

                KestrelHttpContext hctx = new(ctx);
                // The caller's address comes back through ip and is used only in the log lines
                // below.
                bool isLocal = AgentDVRServer.IsLocalRequest(hctx, out string ip);
                // Either a perpetual license or a subscription counts.
                bool licensed = Statics.HasPerpetualLicense || Statics.Subscribed;
                // Local callers skip the license check; a remote caller without either license
                // gets 403.
                if (!isLocal && !licensed)
                {
                    Logger.LogMessage("MCP: refused non-local caller " + ip + " (no license)");
                    await Refuse(ctx, HttpStatusCode.Forbidden, "Remote access to this Agent requires a license.").ConfigureAwait(false);
                    return;
                }

                bool requirePassword = Statics.Conf.APIPassword;
                // When this fails, the middleware returns without writing a response of its own,
                // and the request never reaches the MCP handler.
                if (!await server.Authorised(hctx, true, isLocal, requirePassword).ConfigureAwait(false))
                {
                    Logger.LogDebug($"MCP: refused {ctx.Request.Method} from {ip} (not authorised)");
                    return;
                }

                // Guarded because describing the request means reading and rebuffering its body.
                if (Logger.LogLevel >= Enums.LogLevels.Debug)
                {
                    // Reading the body here is safe for the handler because DescribeRequestAsync
                    // rewinds it.
                    string what = await DescribeRequestAsync(ctx).ConfigureAwait(false);
                    Logger.LogDebug("MCP: " + what + " from " + ip + (isLocal ? "" : " (remote)"));
                }

                // Only requests that passed every check above get this far.
                await next().ConfigureAwait(false);
            });
            app.MapMcp(Path);
            // An empty UseEndpoints closes the pipeline after the gate; the actual endpoint is the
            // one MapMcp added.
            app.UseEndpoints(_ => { });
        }

        // Reads a POST's body to say which JSON-RPC method it carries and, for tools/call, the tool name, leaving the
        // body readable for whatever runs next. A body that cannot be parsed is reported as such.
        private static async Task<string> DescribeRequestAsync(Microsoft.AspNetCore.Http.HttpContext ctx)
        {
            // Non-POST requests are described by their method alone, for example "GET", and their
            // body is never read.
            if (!Microsoft.AspNetCore.Http.HttpMethods.IsPost(ctx.Request.Method))
                return ctx.Request.Method;
            try
            {
                // Buffering makes the body seekable, so rewinding it afterwards lets the MCP
                // handler read it from the start.
                ctx.Request.EnableBuffering();
                Stream body = ctx.Request.Body;
                // The buffer holds at most 64 KiB. A 1,200-byte body gets a 1,200-byte buffer, and
                // a missing Content-Length gets the full 65,536. A larger body is cut off, fails
                // to parse and is reported as unreadable.
                byte[] buffer = new byte[Math.Min(ctx.Request.ContentLength ?? 65536, 65536)];
                int read = 0, chunk;
                // A single read may return less than requested, so the loop keeps reading until
                // the buffer is full or the stream ends.
                while (read < buffer.Length && (chunk = await body.ReadAsync(buffer, read, buffer.Length - read).ConfigureAwait(false)) > 0)
                    read += chunk;
                // Rewound before parsing, so a parse failure below still leaves the body at its
                // start.
                body.Position = 0;
                // Content-Length 0 gives a zero-length buffer, so the loop never runs and this
                // case is hit.
                if (read == 0)
                    return "POST (empty)";
                // JsonNode.Parse throws on malformed JSON; the catch below turns that into "POST
                // (unreadable body)".
                JsonNode? root = JsonNode.Parse(buffer.AsSpan(0, read));
                // A batch is an array of requests; the first one is described.
                if (root is JsonArray batch)
                    root = batch.Count > 0 ? batch[0] : null;
                // An empty batch or a body without a method field gives "(no method)".
                string? method = root?["method"]?.ToString() ?? "(no method)";
                // Only requests that carry params.name, such as tools/call, add a tool. The output
                // then reads, for example, "POST tools/call get_snapshot".
                string? tool = root?["params"]?["name"]?.ToString();
                return "POST " + method + (string.IsNullOrEmpty(tool) ? "" : " " + tool);
            }
            catch
            {
                // The body is rewound again here in case the exception was thrown before the
                // rewind above.
                if (ctx.Request.Body.CanSeek)
                    ctx.Request.Body.Position = 0;
                return "POST (unreadable body)";
            }
        }

        // Arguments as JSON, capped at 300 characters.
        private static string DescribeArgs(IDictionary<string, JsonElement>? args)
        {
            // No arguments leave the parentheses empty in the log line.
            if (args is null || args.Count == 0)
                return "";
            string json;
            // If serialization throws, the count is logged instead, for example "3 args".
            try { json = JsonSerializer.Serialize(args); }
            catch { json = args.Count + " args"; }
            // A 450-character JSON string becomes its first 300 characters plus "…", 301
            // characters in all.
            return json.Length <= 300 ? json : json.Substring(0, 300) + "…";
        }

        // A short summary of a tool result for the debug log: ok or error, and how many text and image blocks it holds.
        private static string DescribeResult(CallToolResult? result)
        {
            // A null result is written as "null" rather than counted.
            if (result is null)
                return "null";
            int text = 0, images = 0, textChars = 0;
            // Checked before the loop so a missing Content list is reported, not iterated.
            if (result.Content is null)
                return result.IsError == true ? "error: no content" : "ok: no content";
            // Only text and image blocks are counted; any other block kind is skipped.
            foreach (ContentBlock block in result.Content)
            {
                if (block is TextContentBlock t) { text++; textChars += t.Text?.Length ?? 0; }
                else if (block is ImageContentBlock) images++;
            }
            string kind = result.IsError == true ? "error" : "ok";
            // For example: "ok: 2 text block(s) 540 chars, 1 image(s)". The image part is left out
            // when the count is 0.
            return $"{kind}: {text} text block(s) {textChars} chars" + (images > 0 ? $", {images} image(s)" : "");
        }

        // Refused as a plain HTTP response with a JSON error body rather than a JSON-RPC error.
        private static async Task Refuse(Microsoft.AspNetCore.Http.HttpContext ctx, HttpStatusCode status, string message)
        {
            // The status is set before the body is written, because it cannot change once the
            // response has started.
            ctx.Response.StatusCode = (int)status;
            ctx.Response.ContentType = "application/json";
            // Serializing the message escapes any quotes, so the body is always valid JSON of the
            // form {"error":"..."}.
            await ctx.Response.WriteAsync("{\"error\":" + JsonSerializer.Serialize(message) + "}", Encoding.UTF8).ConfigureAwait(false);
        }
    }

    // Forwards the MCP library's log output, Warning and above, to the Agent's own Logger.
    internal sealed class McpLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// A new forwarding logger is created for each category the logging system asks for.
        /// </summary>
        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new ForwardingLogger(categoryName);
        /// <summary>
        /// The provider holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose() { }

        private sealed class ForwardingLogger : Microsoft.Extensions.Logging.ILogger
        {
            private readonly string _category;
            private readonly bool _enabled;

            public ForwardingLogger(string category)
            {
                _category = category;
                // The library's own categories and this namespace's, and nothing else.
                _enabled = category.StartsWith("ModelContextProtocol", StringComparison.Ordinal) || category.StartsWith("AlmeLio.Mcp", StringComparison.Ordinal);
            }

            /// <summary>
            /// Scopes are not supported; one shared no-op object is returned for every scope.
            /// </summary>
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;
            /// <summary>
            /// Requires both a matching category and Warning or higher, so Debug and Information
            /// entries from the library never reach the Agent's log.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => _enabled && logLevel >= LogLevel.Warning;

            // Exceptions and errors are logged as such, everything else as a warning.
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // Checked again here because Log can be called without a prior IsEnabled check.
                if (!IsEnabled(logLevel))
                    return;
                // The "MCP: " prefix marks these entries in the Agent's log.
                string message = "MCP: " + formatter(state, exception);
                // An entry with an exception goes through LogException whatever its level, even
                // when that level is Warning.
                if (exception is not null)
                    Logger.LogException(exception, message);
                else if (logLevel >= LogLevel.Error)
                    Logger.LogError(message);
                else
                    Logger.LogWarning(message);
            }

            private sealed class NullScope : IDisposable
            {
                /// <summary>
                /// A single shared instance serves every BeginScope call.
                /// </summary>
                public static readonly NullScope Instance = new NullScope();
                public void Dispose() { }
            }
        }
    }
}
