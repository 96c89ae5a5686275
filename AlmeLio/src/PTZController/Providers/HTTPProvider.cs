using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using ConfigurationData;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace AlmeLio.PTZController.Providers
{
    /// <summary>
    /// PTZ over HTTP requests, from the command set of the camera's make in the PTZ list
    /// (Statics.PTZs, the entry whose id is the camera's ptz). A request address is the camera's
    /// host with the entry's CommandURL (or the camera's own ptzurlbase) and the command; the
    /// tokens [USERNAME], [PASSWORD], [CHANNEL] and [SPEED] are filled in.
    /// </summary>
    internal class HTTPProvider : PTZBase, IPTZProvider, IDisposable
    {
        private HttpClient _http;
        private string _httpUser, _httpPassword;
        private PtzCommand _lastCommand = PtzCommand.Stop;

        public HTTPProvider(Camera owner) : base(owner)
        {
        }

        private PTZSettingsCamera Entry => Statics.PTZs.FirstOrDefault(p => p.id == _camera.CameraObject.ptz);

        public bool IsContinuous => !string.IsNullOrEmpty(Entry?.Commands?.Stop);

        public bool DigitalZoom => _camera.CameraObject.settings.ptzdigitalzoom;

        public string PTZType => "HTTP";

        public bool CanFocus => false;

        /// <summary>The make's extended commands, then the camera's saved presets.</summary>
        public List<PTZCommand> PTZCommands
        {
            get
            {
                var list = (Entry?.ExtendedCommands ?? new List<PTZSettingsCameraExtendedCommandsCommand>())
                    .Where(c => !string.IsNullOrEmpty(c.Value))
                    .Select(c => new PTZCommand(c.Name, c.Value)).ToList();
                list.AddRange(PTZCommand.GenerateCommands(_camera));
                return list;
            }
        }

        public async Task Move(PtzCommand command, float speed)
        {
            var commands = Entry?.Commands;
            if (commands == null)
                return;
            string cmd = command switch
            {
                PtzCommand.Center => commands.Center,
                PtzCommand.Left => commands.Left,
                PtzCommand.UpLeft => commands.LeftUp,
                PtzCommand.Right => commands.Right,
                PtzCommand.UpRight => commands.RightUp,
                PtzCommand.Up => commands.Up,
                PtzCommand.Down => commands.Down,
                PtzCommand.DownLeft => commands.LeftDown,
                PtzCommand.DownRight => commands.RightDown,
                PtzCommand.ZoomIn => commands.ZoomIn,
                PtzCommand.ZoomOut => commands.ZoomOut,
                // A zoom is ended by its own stop command where the make has one.
                PtzCommand.Stop when _lastCommand == PtzCommand.ZoomIn && !string.IsNullOrEmpty(commands.ZoomInStop) => commands.ZoomInStop,
                PtzCommand.Stop when _lastCommand == PtzCommand.ZoomOut && !string.IsNullOrEmpty(commands.ZoomOutStop) => commands.ZoomOutStop,
                PtzCommand.Stop => commands.Stop,
                _ => ""
            };
            _lastCommand = command;
            await Send(cmd, speed).ConfigureAwait(false);
        }

        /// <summary>Sends an extended command of the make; anything else is a saved preset.</summary>
        public override void Command(string command)
        {
            if (Entry?.ExtendedCommands?.Any(c => c.Value == command) == true)
            {
                _ = Task.Run(() => Send(command, 1));
                return;
            }
            base.Command(command);
        }

        public void Reset()
        {
            _ = Task.Run(() => Move(PtzCommand.Center, 1));
        }

        private async Task Send(string command, float speed)
        {
            var entry = Entry;
            if (entry == null || string.IsNullOrEmpty(command))
                return;
            try
            {
                var s = _camera.CameraObject.settings;
                string user = string.IsNullOrEmpty(s.ptzusername) ? s.login : s.ptzusername;
                string password = string.IsNullOrEmpty(s.ptzusername) ? s.password : s.ptzpassword;

                string url = command;
                if (!url.Contains("://"))
                {
                    string path = string.IsNullOrEmpty(s.ptzurlbase) ? entry.CommandURL ?? "" : s.ptzurlbase;
                    if (!command.StartsWith('/'))
                        url = path + command;
                    if (!url.Contains("://"))
                    {
                        var host = new Uri(_camera.MediaURL).Host;
                        int port = s.ptzport > 0 ? s.ptzport : entry.portSpecified && entry.port > 0 ? entry.port : 80;
                        url = "http://" + host + ":" + port.ToString(CultureInfo.InvariantCulture) + (url.StartsWith('/') ? "" : "/") + url;
                    }
                }
                if (!string.IsNullOrEmpty(entry.AppendAuth))
                    url += (url.Contains('?') ? "&" : "?") + entry.AppendAuth;

                float value = entry.SpeedMin + (entry.SpeedMax - entry.SpeedMin) * Math.Clamp(speed, 0, 1);
                string speedText = entry.SpeedIsInteger
                    ? ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture)
                    : value.ToString(CultureInfo.InvariantCulture);
                string Fill(string text) => text.Replace("[USERNAME]", Uri.EscapeDataString(user ?? ""))
                    .Replace("[PASSWORD]", Uri.EscapeDataString(password ?? ""))
                    .Replace("[CHANNEL]", s.ptzchannel ?? "")
                    .Replace("[SPEED]", speedText);
                url = Fill(url);

                var http = Client(user, password);
                bool post = entry.POST || string.Equals(entry.Method, "POST", StringComparison.OrdinalIgnoreCase);
                using var request = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get, url);
                if (!string.IsNullOrEmpty(entry.Cookies))
                    request.Headers.TryAddWithoutValidation("Cookie", Fill(entry.Cookies));
                using var response = await http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    Logger.LogMessage($"PTZ command returned HTTP {(int)response.StatusCode}", _camera);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera, "PTZ HTTP");
            }
        }

        /// <summary>One client per set of credentials; HTTP Basic and Digest are answered by its handler.</summary>
        private HttpClient Client(string user, string password)
        {
            if (_http == null || _httpUser != user || _httpPassword != password)
            {
                _http?.Dispose();
                _http = new HttpClient(new HttpClientHandler { Credentials = new NetworkCredential(user ?? "", password ?? "") })
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };
                _httpUser = user;
                _httpPassword = password;
            }
            return _http;
        }

        public void Dispose()
        {
            _http?.Dispose();
        }
    }
}
