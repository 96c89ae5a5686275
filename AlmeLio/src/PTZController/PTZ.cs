using AgentOnvif;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Onvif;
using AlmeLio.PTZController.Providers;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeLio.PTZController
{
    /// <summary>
    /// A camera's PTZ control. It sends moves, commands and preset changes to the provider the
    /// camera's ptzprovider names (ONVIF, the HTTP command list of its make, VISCA over TCP, OSC
    /// over UDP or Pelco-D over a serial port; any other value keeps presets as saved digital zoom
    /// positions) and runs the camera's PTZ schedule and patrol (through <see cref="PTZHub"/>).
    /// </summary>
    public class PTZ
    {
        /// <summary>The values of objectsCamera.ptzprovider.</summary>
        public enum PTZProvider
        {
            None = -1,
            Onvif = -5,
            /// <summary>The HTTP command list of the camera's make (Statics.PTZs).</summary>
            InternalDB = -9,
            VISCA = -10,
            OSC = -11,
            /// <summary>Pelco-D over the serial port of settings.pelco.</summary>
            Pelco = -12
        }

        private readonly Camera _camera;
        private readonly object _providerLock = new();
        private IPTZProvider _provider;
        private PTZProvider _providerType;
        // Schedule and patrol wait until then after a manual move.
        private DateTime _suspendedUntilUtc = DateTime.MinValue;
        private DateTime _nextPatrol = DateTime.MinValue;
        private int _patrolIndex;
        private int _sunDay = -1;

        public PTZ(Camera camera)
        {
            _camera = camera;
            // An ONVIF camera connects now, so its presets are there when first asked for.
            if (ProviderType == PTZProvider.Onvif)
                _ = Task.Run(EnsureOnvif);
        }

        /// <summary>The name of the last preset or command run; null after a manual move.</summary>
        public string ActivePreset { get; private set; }

        private PTZProvider ProviderType => (PTZProvider)_camera.CameraObject.ptzprovider;

        /// <summary>
        /// The provider object for VISCA, OSC, Pelco and the HTTP list, made on first use and made
        /// anew when the camera's provider changes; null for ONVIF and none.
        /// </summary>
        private IPTZProvider Provider
        {
            get
            {
                lock (_providerLock)
                {
                    var type = ProviderType;
                    if (_provider != null && _providerType == type)
                        return _provider;
                    (_provider as IDisposable)?.Dispose();
                    _providerType = type;
                    _provider = type switch
                    {
                        PTZProvider.VISCA => new VISCAProvider(_camera),
                        PTZProvider.OSC => new ObsbotOSCProvider(_camera),
                        PTZProvider.Pelco => new PelcoProvider(_camera),
                        PTZProvider.InternalDB => new HTTPProvider(_camera),
                        _ => null
                    };
                    return _provider;
                }
            }
        }

        /// <summary>The presets and commands the camera offers.</summary>
        public List<PTZCommand> PTZCommands
        {
            get
            {
                if (ProviderType == PTZProvider.Onvif)
                    return _camera.OnvifDevice?.OnvifPTZ.PTZCommands ?? new List<PTZCommand>();
                return Provider?.PTZCommands ?? PTZCommand.GenerateCommands(_camera);
            }
        }

        public bool CanFocus => ProviderType == PTZProvider.Onvif
            ? _camera.OnvifDevice?.OnvifImaging.FocusAvailable == true
            : Provider?.CanFocus == true;

        /// <summary>
        /// The camera's ONVIF device, connected on the profile its stream uses; null when it has
        /// none or it can't connect.
        /// </summary>
        private async Task<ONVIFDevice> EnsureOnvif()
        {
            var device = _camera.OnvifDevice;
            if (device == null)
                return null;
            if (!device.Initialized)
            {
                var s = _camera.CameraObject.settings;
                int index = 0;
                if (s.sourceindex == (int)DeviceTypesVideo.ONVIF)
                    int.TryParse(s.substream, out index);
                if (!await device.SelectProfile(index, false).ConfigureAwait(false))
                    return null;
            }
            return device;
        }

        /// <summary>
        /// Moves the camera. <paramref name="manual"/> marks a move by a user, which suspends the
        /// PTZ schedule and patrol when the schedule says so. Speed runs from 0 to 1.
        /// </summary>
        public async Task Move(PtzCommand command, bool manual, float speed)
        {
            if (manual)
            {
                ActivePreset = null;
                var schedule = _camera.CameraObject.ptzschedule;
                if (schedule != null && schedule.suspend)
                    _suspendedUntilUtc = DateTime.UtcNow.AddSeconds(schedule.movementsuspend);
            }
            command = Orient(command);
            try
            {
                if (ProviderType == PTZProvider.Onvif)
                {
                    var device = await EnsureOnvif().ConfigureAwait(false);
                    if (device != null)
                        await MoveOnvif(device, command, speed).ConfigureAwait(false);
                    return;
                }
                var provider = Provider;
                if (provider != null)
                    await provider.Move(command, speed).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera, "PTZ Move");
            }
        }

        /// <summary>
        /// Turns a direction as seen in the picture into the camera's direction, by the camera's
        /// PTZ flip (mirrors left/right, up/down) and spin (degrees the picture is turned).
        /// </summary>
        private PtzCommand Orient(PtzCommand command)
        {
            (int x, int y) = command switch
            {
                PtzCommand.Left => (-1, 0),
                PtzCommand.UpLeft => (-1, 1),
                PtzCommand.Right => (1, 0),
                PtzCommand.UpRight => (1, 1),
                PtzCommand.Up => (0, 1),
                PtzCommand.Down => (0, -1),
                PtzCommand.DownLeft => (-1, -1),
                PtzCommand.DownRight => (1, -1),
                _ => (0, 0)
            };
            if (x == 0 && y == 0)
                return command;

            var s = _camera.CameraObject.settings;
            var flip = (ImageFlipMode)s.ptzflipmode;
            if (flip is ImageFlipMode.Horizontal or ImageFlipMode.Both)
                x = -x;
            if (flip is ImageFlipMode.Vertical or ImageFlipMode.Both)
                y = -y;
            // A quarter turn at a time: (x, y) -> (-y, x).
            for (int turns = ((s.ptzspin / 90) % 4 + 4) % 4; turns > 0; turns--)
                (x, y) = (-y, x);

            return Direction(x, y);
        }

        /// <summary>
        /// The move toward a direction: x -1 (left), 0 or 1 (right), y -1 (down), 0 or 1 (up);
        /// (0, 0) stops.
        /// </summary>
        internal static PtzCommand Direction(int x, int y) => (x, y) switch
        {
            (-1, 0) => PtzCommand.Left,
            (-1, 1) => PtzCommand.UpLeft,
            (1, 0) => PtzCommand.Right,
            (1, 1) => PtzCommand.UpRight,
            (0, 1) => PtzCommand.Up,
            (0, -1) => PtzCommand.Down,
            (-1, -1) => PtzCommand.DownLeft,
            (1, -1) => PtzCommand.DownRight,
            _ => PtzCommand.Stop
        };

        /// <summary>
        /// An ONVIF move in the space the device offers: a velocity in the continuous space, or a
        /// step of a tenth of the range in the relative space. The camera's pan, tilt and zoom
        /// speeds (percent) scale it.
        /// </summary>
        private async Task MoveOnvif(ONVIFDevice device, PtzCommand command, float speed)
        {
            var ptz = device.OnvifPTZ;
            switch (command)
            {
                case PtzCommand.Stop:
                    await ptz.PTZStop().ConfigureAwait(false);
                    await device.OnvifImaging.StopFocus().ConfigureAwait(false);
                    return;
                case PtzCommand.Center:
                    await ptz.PTZHome().ConfigureAwait(false);
                    return;
                case PtzCommand.FocusNear:
                case PtzCommand.FocusFar:
                    await device.OnvifImaging.Focus(command == PtzCommand.FocusNear).ConfigureAwait(false);
                    return;
            }

            var onvif = _camera.CameraObject.settings.onvif;
            float x = command is PtzCommand.Left or PtzCommand.UpLeft or PtzCommand.DownLeft ? -1
                : command is PtzCommand.Right or PtzCommand.UpRight or PtzCommand.DownRight ? 1 : 0;
            float y = command is PtzCommand.Up or PtzCommand.UpLeft or PtzCommand.UpRight ? 1
                : command is PtzCommand.Down or PtzCommand.DownLeft or PtzCommand.DownRight ? -1 : 0;
            float z = command == PtzCommand.ZoomIn ? 1 : command == PtzCommand.ZoomOut ? -1 : 0;
            speed = Math.Clamp(speed, 0, 1);

            if (z != 0)
            {
                var space = ptz.DefaultZVector;
                float zv = z * space.XRange.Max * onvif.zoomspeed / 100f * speed;
                if (ptz.ZoomMode == ONVIFPTZModel.Velocity)
                    await ptz.PTZContinuousMoveAsync(new PTZSpeed { Zoom = new Vector1D { x = zv, space = space.URI } }).ConfigureAwait(false);
                else
                    await ptz.PTZRelativeMoveAsync(new PTZVector { Zoom = new Vector1D { x = zv / 10, space = space.URI } }, null).ConfigureAwait(false);
                return;
            }

            var pt = ptz.DefaultPTVector;
            float xv = x * pt.XRange.Max * onvif.panspeed / 100f * speed;
            float yv = y * pt.YRange.Max * onvif.tiltspeed / 100f * speed;
            if (ptz.PanTiltMode == ONVIFPTZModel.Velocity)
                await ptz.PTZContinuousMoveAsync(new PTZSpeed { PanTilt = new Vector2D { x = xv, y = yv, space = pt.URI } }).ConfigureAwait(false);
            else
                await ptz.PTZRelativeMoveAsync(new PTZVector { PanTilt = new Vector2D { x = xv / 10, y = yv / 10, space = pt.URI } }, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs a preset or command, named as the lists give it (its command works too).
        /// <paramref name="manual"/> (a user's or the API's) suspends the schedule and patrol as a
        /// move does; the schedule and patrol themselves pass false.
        /// </summary>
        public void Command(string name, bool manual = true)
        {
            var commands = PTZCommands;
            var cmd = PTZCommand.Resolve(commands, name);
            string token = cmd?.Command ?? name;
            ActivePreset = cmd?.Name ?? name;
            if (manual)
            {
                var schedule = _camera.CameraObject.ptzschedule;
                if (schedule != null && schedule.suspend)
                    _suspendedUntilUtc = DateTime.UtcNow.AddSeconds(schedule.movementsuspend);
            }

            switch (ProviderType)
            {
                case PTZProvider.Onvif:
                    _ = Task.Run(async () =>
                    {
                        var device = await EnsureOnvif().ConfigureAwait(false);
                        if (device != null)
                            await device.OnvifPTZ.PTZGoToPreset(token).ConfigureAwait(false);
                    });
                    break;
                case PTZProvider.VISCA:
                    _ = ((VISCAProvider)Provider).CommandAsync(token);
                    break;
                default:
                    if (Provider != null)
                        Provider.Command(token);
                    else
                        new PTZBase(_camera).Command(token);
                    break;
            }
        }

        /// <summary>
        /// Saves the current position as a preset and gives its token, or "" when the camera
        /// refuses. On ONVIF, VISCA and Pelco with supportspresets the camera stores it; otherwise
        /// it is a saved digital zoom position under <paramref name="token"/> (a new one when
        /// empty).
        /// </summary>
        public async Task<string> AddPreset(string name, string token)
        {
            try
            {
                switch (ProviderType)
                {
                    case PTZProvider.Onvif:
                        var device = await EnsureOnvif().ConfigureAwait(false);
                        return device == null ? "" : await device.OnvifPTZ.PTZAddPreset(name, token).ConfigureAwait(false);
                    case PTZProvider.VISCA:
                        await ((VISCAProvider)Provider).AddPreset(name).ConfigureAwait(false);
                        return _camera.TokenHelper.GetTokens().LastOrDefault(t => t.Name == name)?.Token ?? "";
                    case PTZProvider.Pelco when _camera.CameraObject.settings.pelco.supportspresets:
                        return ((PelcoProvider)Provider).AddPreset(name);
                    default:
                        if (string.IsNullOrEmpty(token))
                            token = Guid.NewGuid().ToString("N");
                        _camera.TokenHelper.SaveNameToken(name, token);
                        return token;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera, "PTZ AddPreset");
                return "";
            }
        }

        /// <summary>Removes a preset, given by name or token.</summary>
        public async Task<bool> DeletePreset(string preset)
        {
            string token = PTZCommand.Resolve(PTZCommands, preset)?.Command ?? preset;
            switch (ProviderType)
            {
                case PTZProvider.Onvif:
                    var device = await EnsureOnvif().ConfigureAwait(false);
                    return device != null && await device.OnvifPTZ.PTZDeletePreset(token).ConfigureAwait(false);
                case PTZProvider.VISCA:
                    return ((VISCAProvider)Provider).DeletePreset(token);
                case PTZProvider.Pelco when _camera.CameraObject.settings.pelco.supportspresets:
                    return ((PelcoProvider)Provider).DeletePreset(token);
                default:
                    _camera.TokenHelper.DeleteNameToken(token);
                    return true;
            }
        }

        /// <summary>Stores the current picture as the preset's thumbnail.</summary>
        public Task<bool> PhotoPreset(string name, string token)
        {
            var provider = ProviderType == PTZProvider.Onvif ? null : Provider;
            if (provider != null)
                return Task.FromResult(provider.PhotoPreset(name, token));
            return Task.FromResult(new PTZBase(_camera).PhotoPreset(name, token));
        }

        /// <summary>Renames a preset.</summary>
        public async Task<bool> EditPreset(string name, string token)
        {
            if (ProviderType != PTZProvider.Onvif)
            {
                var provider = Provider;
                return provider != null ? provider.EditPreset(name, token) : new PTZBase(_camera).EditPreset(name, token);
            }
            bool done = new PTZBase(_camera).EditPreset(name, token);
            var device = await EnsureOnvif().ConfigureAwait(false);
            if (device != null)
                await device.OnvifPTZ.PopulatePresets().ConfigureAwait(false);
            return done;
        }

        /// <summary>Drops the provider object, as after a change of the camera's provider.</summary>
        public void Reset()
        {
            lock (_providerLock)
            {
                (_provider as IDisposable)?.Dispose();
                _provider = null;
            }
            ActivePreset = null;
        }

        /// <summary>
        /// Sets the time of each schedule entry tied to sunrise (timetype 1) or sunset (2) to
        /// today's, moved by its offset in minutes, at the camera's location.
        /// </summary>
        public void UpdateSunRiseSchedule()
        {
            _sunDay = DateTime.Now.DayOfYear;
            var entries = _camera.CameraObject.ptzschedule?.entries;
            if (entries == null)
                return;
            var (rise, set) = ScheduleController.SunTimes(_camera.LocationIndex);
            foreach (var e in entries)
            {
                int basis = e.timetype switch { 1 => rise, 2 => set, _ => -1 };
                if (basis >= 0)
                    e.time = DateTime.Today.AddMinutes(Math.Clamp(basis + e.offset, 0, 1439));
            }
        }

        /// <summary>
        /// One second of the schedule and patrol: runs each schedule entry due at
        /// <paramref name="now"/> and the next patrol step when its delay has passed, unless a
        /// manual move suspended them.
        /// </summary>
        internal void RunSchedule(DateTime now)
        {
            if (DateTime.UtcNow < _suspendedUntilUtc)
                return;
            if (_sunDay != now.DayOfYear)
                UpdateSunRiseSchedule();

            var schedule = _camera.CameraObject.ptzschedule;
            if (schedule?.active == true && schedule.entries != null)
            {
                foreach (var entry in schedule.entries.ToList())
                {
                    if (PTZHub.CheckRunPTZEntry(entry, now))
                        Command(entry.command, false);
                }
            }

            var patrol = _camera.CameraObject.ptzpatrol;
            if (patrol?.active == true && patrol.entries?.Count > 0 && now >= _nextPatrol)
            {
                var step = patrol.entries[_patrolIndex % patrol.entries.Count];
                _patrolIndex = (_patrolIndex + 1) % patrol.entries.Count;
                Command(step.command, false);
                _nextPatrol = now.AddSeconds(Math.Max(1, step.delay));
            }
        }
    }
}
