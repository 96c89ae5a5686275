using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AlmeLio.Objects;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        #region objects

        /// <summary>The live state of one device as JSON, as the clients show it.</summary>
        public static string GetObjectData(IAgentControl io)
        {
            if (io == null)
                return "{}";
            return JsonSerializer.Serialize(ObjectState(io));
        }

        private static object ObjectState(IAgentControl io) => new
        {
            typeID = io.ObjectTypeID,
            id = io.ObjectID,
            name = io.ObjectName,
            deviceType = io.DeviceType,
            sourceType = io.SourceTypeName,
            location = io.Location,
            locationIndex = io.LocationIndex,
            groups = io.AccessGroups,
            icon = io.Icon,
            color = io.Color,
            online = io.IsEnabled,
            enabled = io.IsSetEnabled,
            connected = io.Connected,
            connecting = io.IsConnecting,
            errorState = io.ErrorState,
            errorMessage = io.ErrorMessage,
            function = io.Function,
            recording = io.Recording,
            recordMode = (int)io.RecordMode,
            detect = io.Detect,
            detected = io.ActivityDetected,
            alerts = io.Alerts,
            alerted = io.Alerted,
            alertCount = io.AlertCount,
            scheduleActive = io.ScheduleActive,
            talking = io.Talking,
            listening = io.Listening,
            canTalk = io.CanTalk,
            canListen = io.CanListen,
            canRecord = io.CanRecord,
            hasAudio = io.HasAudio,
            pairedTypeID = io.PairedControl?.ObjectTypeID ?? -1,
            pairedID = io.PairedControl?.ObjectID ?? -1,
        };

        /// <summary>Every device with its live state: the list the clients load.</summary>
        public static string GetObjectsListJson()
        {
            var list = Statics.Controls.ToList().OrderBy(c => c.ObjectTypeID).ThenBy(c => c.ObjectID).Select(ObjectState).ToList();
            return JsonSerializer.Serialize(list);
        }

        /// <summary>Every device with its configuration and its live state.</summary>
        public static string GetObjectsJson()
        {
            var sb = new StringBuilder("{\"objects\":[");
            bool first = true;
            foreach (var c in Statics.Controls.ToList().OrderBy(c => c.ObjectTypeID).ThenBy(c => c.ObjectID))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"typeID\":").Append(c.ObjectTypeID).Append(",\"id\":").Append(c.ObjectID)
                  .Append(",\"config\":").Append(GetObjectJson(c))
                  .Append(",\"state\":").Append(GetObjectData(c)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>One device's configuration (its camera or microphone entry of the objects file).</summary>
        public static string GetObjectJson(IAgentControl io)
        {
            var o = io?.DataObject;
            return o == null ? "{}" : JsonSerializer.Serialize(o, o.GetType());
        }

        /// <summary>Sets what a device does: none, monitor, modect, redect or record.</summary>
        public static void SetObjectState(IAgentControl io, string state)
        {
            if (io == null || string.IsNullOrEmpty(state))
                return;
            io.Function = state;
        }

        #endregion

        #region profiles, commands, storage

        /// <summary>The profiles as comma separated JSON objects, with their index and name.</summary>
        public static string GetProfiles()
        {
            var profiles = Statics.Profiles;
            return string.Join(",", profiles.Select((p, i) => "{\"ind\":" + i.ToString(CultureInfo.InvariantCulture) + ",\"name\":" + JsonSerializer.Serialize(p.name ?? "") + ",\"active\":" + (i == Statics.LastProfile ? "true" : "false") + "}"));
        }

        /// <summary>The profiles as a JSON option list; the value is the profile's index.</summary>
        private static string GetProfilesList()
        {
            var r = Statics.Profiles.Select((p, i) => string.Format(optionTemplate, JsonSerializer.Serialize(p.name ?? ""), JsonSerializer.Serialize(i.ToString(CultureInfo.InvariantCulture))));
            return "[" + string.Concat(r).Trim(',') + "]";
        }

        /// <summary>The RTMP servers as a JSON option list; the value is the server's ident.</summary>
        private static string GetRTMPList()
        {
            var r = Statics.Conf.RTMPServers.Select(s => string.Format(optionTemplate, JsonSerializer.Serialize(s.URL ?? ""), JsonSerializer.Serialize(s.ident ?? "")));
            return "[" + string.Concat(r).Trim(',') + "]";
        }

        /// <summary>
        /// The command files in the Commands folder, numbered in name order (the id executecmd
        /// takes). The template gets the id and the JSON name.
        /// </summary>
        private static string GetCommandOptionList(string template)
        {
            var files = Utilities.Helper.CommandFriendlyOptions();
            var sb = new StringBuilder();
            for (int i = 0; i < files.Count; i++)
                sb.Append(string.Format(template, i.ToString(CultureInfo.InvariantCulture), JsonSerializer.Serialize(Path.GetFileNameWithoutExtension(files[i]))));
            return sb.ToString().Trim(',');
        }

        /// <summary>
        /// Format storage display with customizable unlimited text
        /// </summary>
        private static string FormatStorage(ConfigurationData.configurationDirectory cfg, string lc)
        {
            var unlimitedText = LocRm.GetWebString("boundless", lc, "Unlimited");
            var maxMB = cfg.MaxSize;

            // A limit of 0 counts as unlimited.
            if (maxMB == 0)
            {
                return $"{cfg.Entry} ({unlimitedText}: {cfg.UsedBytes.FormatBytes()})";
            }

            // The limit is in megabytes, as the storage monitor reads it: 2 becomes 2,097,152
            // bytes.
            return $"{cfg.Entry} ({cfg.UsedBytes.FormatBytes()} / {(maxMB * 1024L * 1024L).FormatBytes()})";
        }

        // A byte count for people: 1536 gives "1.5 KB".
        private static string FormatBytes(this long bytes) => Statics.BytesToString(bytes);

        #endregion
    }
}
