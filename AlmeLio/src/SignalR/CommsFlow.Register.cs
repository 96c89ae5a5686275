#if !UNITY
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.SignalR
{
    public static partial class CommsFlow
    {
        /// <summary>
        /// Registers this server with the comms server: the account identifier (or the server's
        /// own key once it holds one), its id and name, and the settings the website shows for
        /// it. The comms server answers with registerResult (or serverKey when it refuses the key).
        /// </summary>
        public static void Register()
        {
            var d = new JsonObject
            {
                ["action"] = JsonValue.Create("register"),
                ["auth"] = JsonValue.Create(Statics.Identifier),
                ["guid"] = JsonValue.Create(Statics.Conf.UniqueID ?? ""),
                // tells a restart of this process apart from a second server with the same id
                ["instance"] = JsonValue.Create(_createGuid.ToString()),
                ["name"] = JsonValue.Create(Statics.Conf.MachineName ?? ""),
                ["version"] = JsonValue.Create(Statics.ProductVersion),
                ["platform"] = JsonValue.Create(Statics.Platform.ToString()),
                ["notifyEndpoint"] = JsonValue.Create(Statics.Conf.NotifyEndpoint ?? ""),
                ["notifyOnDisconnect"] = JsonValue.Create(Statics.Conf.NotifyOnDisconnect),
                ["disarmCode"] = JsonValue.Create(Statics.Conf.DisarmCode ?? "")
            };
            if (!string.IsNullOrEmpty(Statics.ServerKey))
                d["serverKey"] = JsonValue.Create(Statics.ServerKey);

            _ = Task.Run(async () =>
            {
                if (!await Send(d).ConfigureAwait(false))
                    Logger.LogWarning("Registration with the comms server could not be sent", null, "Register");
            });
        }
    }
}
#endif
