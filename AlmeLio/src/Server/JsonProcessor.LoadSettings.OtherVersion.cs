using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Handles the read side of the AI, advanced and web-link settings screens.
        /// </summary>
        private static async Task<CommandResult> LoadSettings(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl io)
        {
            string response = "";
            bool saveObjects = false;
            bool updateOnline = false;
            // Each entry ends with a comma; callers strip the last one with Trim(',') before
            // wrapping the list in brackets.
            static string makeTextAndValue(string text, string value)
            {
                return $$"""
                    {
                    "text":{{JsonSerializer.Serialize(text)}},
                    "value":{{JsonSerializer.Serialize(value)}}
                    },
                    """;
            }

            switch (command)
            {
                case "aiadvanced":
                    response = Helper.GetResourceText($"api/aiadvanced.json");
                    var c0 = await LLMs.Ollama.RemoteModels().ConfigureAwait(false);
                    // The value joins name and size as "name *size*", so the save side receives
                    // both in one string.
                    var models = c0.listed.Aggregate("", (current, model) => current + makeTextAndValue($"{model.published} ({model.size})", $"{model.name} *{model.size}*"));
                    response = response.Replace(@"""MODELS""", $"[{models.Trim(',')}]");
                    response = JsonSerializer.Serialize(PopulateResponse(response, io, lc));
                    break;

                case "aihelp":
                    response = Helper.GetResourceText($"api/aihelp.json");
                    response = JsonSerializer.Serialize(PopulateResponse(response, io, lc));
                    break;

                case "advanced":
                    response = Helper.GetResourceText($"api/advanced.json");
                    var pwd1 = Statics.Conf.RecordingKey;
                    if (!String.IsNullOrEmpty(pwd1))
                    {
                        Statics.Conf.RecordingKey = "NOTCHANGED";
                        // The expiry placeholders are filled only when a key exists and
                        // OneTimeRecordingKey is set past DateTime.MinValue; otherwise they stay
                        // as in the template.
                        if (Statics.Conf.OneTimeRecordingKey > DateTime.MinValue)
                        {
                            response = response.Replace("\"EXPIRYVALUE\"", $$"""{"value":1,"noTranslate":true}""");
                            response = response.Replace("\"EXPIRYTEXT\"", $$"""{"text":"{{LocRm.GetString("ExpiresIn", lc)}}","noTranslate":true}""");
                        }
                    }
                    response = JsonSerializer.Serialize(PopulateResponse(response, Statics.Conf, lc));
                    Statics.Conf.RecordingKey = pwd1;
                    break;

                case "aiobject":
                    response = Helper.GetResourceText($"api/aiobject.json");
                    // First throws when no camera has this oid.
                    var cam = Statics.Cameras.First(p => p.id == oid);
                    var ct = LLMs.AI.GetContextObjects(cam);
                    var n = PopulateResponse(response, cam.Conf.Ai, lc);
                    ((JsonNode)n.AsObject())["ICODE"] = JsonValue.Create(cam.oid);
                    ((JsonNode)n.AsObject())["ITYPE"] = JsonValue.Create(cam.otype);
                    ((JsonNode)n.AsObject())["APIURL"] = JsonValue.Create(Statics.APIURL);
                    var contexts = ct.Aggregate("", (current, model) => current + makeTextAndValue($"{model.region} - {(model.readOnly ? "READONLY" : "***")}", $"{model.subject}::::{model.region}"));
                    response = JsonSerializer.Serialize(n);
                    // Contexts are spliced into the serialized text after serialization, so the
                    // "CONTEXTS" placeholder must survive PopulateResponse unchanged.
                    response = response.Replace(@"""CONTEXTS""", $"[{contexts.Trim(',')}]");
                    break;

                case "aifilter":
                    response = Helper.GetResourceText($"api/aifilter.json");
                    var n1 = PopulateResponse(response, Statics.Conf.Ai, lc);
                    ((JsonNode)n1.AsObject())["ICODE"] = JsonValue.Create(-1);
                    response = JsonSerializer.Serialize(n1);
                    break;

                case "ainotification":
                    response = Helper.GetResourceText($"api/ainotification.json");
                    var n2 = PopulateResponse(response, Statics.Conf.Ai, lc);
                    ((JsonNode)n2.AsObject())["ICODE"] = JsonValue.Create(-1);
                    response = JsonSerializer.Serialize(n2);
                    break;

                case "aimeeting":
                    response = Helper.GetResourceText($"api/aimeeting.json");
                    var n3 = PopulateResponse(response, Statics.Conf, lc);
                    ((JsonNode)n3.AsObject())["ICODE"] = JsonValue.Create(-2);
                    response = JsonSerializer.Serialize(n3);
                    break;

                case "weblinkMail":
                    response = Helper.GetResourceText($@"api/weblinkMail.json");

                    // SMTP password and Telegram token use the same mask-and-restore pattern as
                    // the LDAP password.
                    var pwd = Statics.Conf.Web.SMTP.Password;
                    if (!String.IsNullOrEmpty(pwd))
                    {
                        Statics.Conf.Web.SMTP.Password = "NOTCHANGED";
                    }
                    response = JsonSerializer.Serialize(PopulateResponse(response, Statics.Conf, lc));
                    Statics.Conf.Web.SMTP.Password = pwd;
                    break;

                case "weblinkTelegram":
                    response = Helper.GetResourceText($@"api/weblinkTelegram.json");

                    pwd = Statics.Conf.Web.TelegramToken;
                    if (!String.IsNullOrEmpty(pwd))
                    {
                        Statics.Conf.Web.TelegramToken = "NOTCHANGED";
                    }
                    response = JsonSerializer.Serialize(PopulateResponse(response, Statics.Conf, lc));
                    Statics.Conf.Web.TelegramToken = pwd;
                    break;

                case "weblink":
                    response = Helper.GetResourceText($@"api/weblink.json");
                    break;

                default:
                    return CommandResult.Unhandled;
            }
            return CommandResult.Ok(response, saveObjects, updateOnline);
        }
    }
}
