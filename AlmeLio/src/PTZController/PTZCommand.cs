using AgentOnvif;
using AlmeLio.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlmeLio.PTZController
{
    /// <summary>
    /// A named PTZ command as offered to the user: a preset, or a command a provider understands.
    /// Name is what lists show and what callers pass back; Command is what goes to the provider
    /// (a preset token, or a provider command such as "obsbot:zoom:25").
    /// </summary>
    public class PTZCommand
    {
        public PTZCommand(string name, string command)
        {
            Name = name;
            Command = command;
        }

        public string Name { get; }

        public string Command { get; }

        /// <summary>
        /// The presets of a camera. With the device's ONVIF presets each preset is listed under the
        /// name saved for its token, else the device's own name; without them the camera's saved
        /// presets are listed.
        /// </summary>
        public static List<PTZCommand> GenerateCommands(Camera camera, PTZPreset[] presets = null)
        {
            var saved = camera.TokenHelper.GetTokens();
            if (presets == null)
                return saved.Where(p => !string.IsNullOrEmpty(p.Token))
                    .Select(p => new PTZCommand(string.IsNullOrEmpty(p.Name) ? p.Token : p.Name, p.Token)).ToList();

            var list = new List<PTZCommand>();
            foreach (var preset in presets.Where(p => !string.IsNullOrEmpty(p.token)))
            {
                var name = saved.FirstOrDefault(p => p.Token == preset.token)?.Name;
                if (string.IsNullOrEmpty(name))
                    name = string.IsNullOrEmpty(preset.Name) ? preset.token : preset.Name;
                list.Add(new PTZCommand(name, preset.token));
            }
            return list;
        }

        /// <summary>
        /// The command a caller means by <paramref name="name"/>: by name, else by command, ignoring
        /// case and surrounding white space. Null when none fits or there is no list.
        /// </summary>
        public static PTZCommand Resolve(List<PTZCommand> commands, string name)
        {
            if (commands == null || string.IsNullOrWhiteSpace(name))
                return null;
            name = name.Trim();
            return commands.FirstOrDefault(c => string.Equals(c.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                   ?? commands.FirstOrDefault(c => string.Equals(c.Command?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
