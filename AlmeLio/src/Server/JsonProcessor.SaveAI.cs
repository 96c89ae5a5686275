/*
 * Handles save commands from the AI settings forms by switching on the command string and
 * returning a result to the caller. Module edits read the remote AI server's current settings
 * first, then post each bound field whose value differs, one form request per field. Server and
 * model edits make a new entry with a GUID ident when the incoming ident is "new", copy the
 * submitted JSON onto that entry and save the configuration. Provider edits copy the JSON straight
 * onto the root configuration object. Unrecognised commands return CommandResult.Unhandled without
 * touching any state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.AI.Models;
namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// d carries the submitted form. response starts as ok and is replaced by an actionResult
        /// JSON string in the server, model and Gemini cases.
        /// </summary>
        private static async Task<CommandResult> SaveAI(
            string command,
            System.Text.Json.Nodes.JsonNode d,
            int oid, int ot, string lc, WebRTC.RTCSession session,
            Objects.IAgentControl io
        ) {
            string response = ok;
            bool refreshListing = false;
            bool refreshMenu = false;
            bool refreshAudioCodecs = false;
            switch (command) {
                case "editaimodule":
                    {
                        string serverid = d["ident"]?.ToString();
                        string moduleId = d["moduleId"]?.ToString();
                        // First throws if no configured server has this ident, so an unknown ident
                        // stops the command before any HTTP request is made.
                        ConfigurationData.configurationAIServer serverConfig = Statics.Conf.AIServers.First(x => x.ident == serverid);
                        HttpClient client = AlmeLio.AI.AIBase.AIClient(serverid);

                        /* we need to get the current module settings from the ai server */
                        JsonObject moduleSettings = Utilities.Json.Parse(
                            await client.GetStringAsync(
                                new Uri(AlmeLio.Extensions.CombineURL(serverConfig.URL, $"/v1/settings/{moduleId}"))
                            )
                        )?.AsObject();

                        // Only the items of the first section are read. When that section has no
                        // items, the fallback empty array means nothing is posted.
                        foreach (System.Text.Json.Nodes.JsonNode option in d["sections"][0]["items"]?.AsArray()
                                                                        ?? new System.Text.Json.Nodes.JsonArray()) {
                            if (option["bindto"] is null)
                                continue;

                            // The list is rebuilt for each option, so every POST carries the
                            // api_key plus exactly one name/value pair.
                            List<KeyValuePair<string, string>> formFields = new List<KeyValuePair<string,string>> {
                                new KeyValuePair<string, string>(
                                   "api_key",
                                   serverConfig.APIKey
                                )
                            };

                            string updateBinding = option["bindto"]?.ToString();
                            // The full dotted binding is the key used for the comparison, while
                            // only its last segment is sent as the name. For example, "stt.model"
                            // is compared against moduleSettings["stt.model"] and posted as name
                            // "model".
                            string[] chunks = updateBinding.Split('.');
                            string field = chunks[chunks.Length - 1];
                            string value = option["value"]?.ToString();

                            // A binding is posted only when the server already reports that key
                            // and the string forms differ. Unchanged values and keys the server
                            // does not report cause no request.
                            if (moduleSettings.ContainsKey(updateBinding)
                                && moduleSettings[updateBinding]?.ToString() != value
                            ) {
                                formFields.Add(new KeyValuePair<string, string>("name", field));
                                formFields.Add(new KeyValuePair<string, string>("value", value));

                                var content = new FormUrlEncodedContent(formFields.ToArray());

                                BaseResponse formResult = Utilities.Json.Deserialize<BaseResponse>(
                                    await (await client.PostAsync(
                                        AlmeLio.Extensions.CombineURL(
                                            serverConfig.URL,
                                            $"/v1/settings/{moduleId}"
                                        ),
                                        content
                                    ).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false)
                                );

                                // A failed update is only logged. The loop then goes on to the
                                // next option and the command still returns ok.
                                if (formResult is null || formResult.success != true)
                                    Utilities.Logger.LogError($"Update {updateBinding} failed ({formResult?.error ?? formResult?.title ?? "unknown"})", null, false, "SaveAI");
                            }
                        }

                        break;
                    }
                case "editaiserver":
                    {
                        // save
                        response = "{\"actionResult\":\"reloadAIServers\"}";
                        // The "new" ident is overwritten inside d itself, so the lookups below
                        // that match on d["ident"] find the entry that was just added.
                        if (d["ident"]?.ToString() == "new") {
                            d.AsObject()["ident"] = System.Text.Json.Nodes.JsonValue.Create(Guid.NewGuid().ToString());

                            Statics.Conf.AIServers.Add(new ConfigurationData.configurationAIServer {
                                ident = d["ident"]?.ToString()
                            });
                        }

                        // PopulateObject copies the submitted fields onto the configured server
                        // whose ident matches the request.
                        PopulateObject(
                            d,
                            Statics.Conf.AIServers.First(
                                x => x.ident == d["ident"]?.ToString()
                            )
                        );

                        // tidy the url format a bit
                        var serverSettings = Statics.Conf.AIServers.First(x => x.ident == d["ident"]?.ToString());

                        serverSettings.URL = serverSettings.URL.Trim();

                        if (!serverSettings.URL.EndsWith("/"))
                            serverSettings.URL += "/";

                        if (!serverSettings.URL.ToLower().StartsWith("http"))
                            serverSettings.URL = "http://" + serverSettings.URL;

                        Statics.SaveConfig();
                        AlmeLio.AI.AIBase.ResetClient(serverSettings.ident); // may have changed api key/url, clear cached
                        break;
                    }
                case "editinternalmodel":
                    {
                        // save
                        response = "{\"actionResult\":\"reloadAIModels\"}";
                        // This follows the same new-entry path as AI servers, but models get no
                        // URL normalisation and no client reset.
                        if (d["ident"]?.ToString() == "new") {
                            d.AsObject()["ident"] = System.Text.Json.Nodes.JsonValue.Create(Guid.NewGuid().ToString());

                            Statics.Conf.AIModels.Add(new ConfigurationData.configurationAIModel {
                                ident = d["ident"]?.ToString()
                            });
                        }

                        PopulateObject(
                            d,
                            Statics.Conf.AIModels.First(
                                x => x.ident == d["ident"]?.ToString()
                            )
                        );

                        Statics.SaveConfig();
                        break;
                    }
                case "editgeminiserver":
                    // Gemini settings are written onto the root configuration object. Unlike the
                    // providers below, this case replies with aiProviderSaved.
                    PopulateObject(d, Statics.Conf);
                    Statics.SaveConfig();
                    response = "{\"actionResult\":\"aiProviderSaved\"}";
                    break;
                case "editclaudeserver":
                case "editopenaiserver":
                case "editollamaserver":
                case "editlprserver":
                case "editinternalfaceserver":
                case "editinternallprserver":
                case "editdoubletakeserver":
                case "editdeepseekserver":
                case "editlmstudioserver":
                case "editvllmserver":
                    // Each provider listed here shares this handling: the form is copied onto the
                    // root configuration, the configuration is saved and the plain ok response is
                    // kept.
                    PopulateObject(d, Statics.Conf);
                    Statics.SaveConfig();
                    break;
                default:
                    return CommandResult.Unhandled;
            }

            if (refreshAudioCodecs)
                io?.Apply();

            // The response is ok for module edits and for the grouped providers, and otherwise the
            // actionResult set by the matching case.
            return CommandResult.Ok(response, refreshListing, refreshMenu);
        }
    }
}
