using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;

namespace AlmeLio.PTZController.Providers
{
    /// <summary>
    /// Pelco-D over the serial port of the camera's Pelco settings (settings.pelco). Each command
    /// is a frame of seven bytes: 0xFF, the camera's address, two command bytes, the pan and tilt
    /// speeds (scaled between minspeed and maxspeed) and a checksum, the sum of bytes 2 to 6
    /// modulo 256. With supportspresets the camera stores the presets (numbers 1-255); without,
    /// they are saved digital zoom positions.
    /// </summary>
    internal class PelcoProvider : PTZBase, IPTZProvider, IDisposable
    {
        private readonly object _portLock = new();
        private SerialPort _port;

        public PelcoProvider(Camera owner) : base(owner)
        {
        }

        public bool IsContinuous => true;

        public bool DigitalZoom => _camera.CameraObject.settings.ptzdigitalzoom;

        public string PTZType => "Pelco";

        public bool CanFocus => false;

        public List<PTZCommand> PTZCommands => PTZCommand.GenerateCommands(_camera);

        private ConfigurationData.objectsCameraSettingsPelco Settings => _camera.CameraObject.settings.pelco;

        /// <summary>
        /// Moves or zooms until the next command; Stop (and anything Pelco-D has no bit for) sends
        /// the frame with no command bits. Speed runs from 0 (minspeed) to 1 (maxspeed).
        /// </summary>
        public Task Move(PtzCommand command, float speed)
        {
            // Command 2: right 0x02, left 0x04, up 0x08, down 0x10, zoom in 0x20, zoom out 0x40.
            byte pan = command switch
            {
                PtzCommand.Right or PtzCommand.UpRight or PtzCommand.DownRight => 0x02,
                PtzCommand.Left or PtzCommand.UpLeft or PtzCommand.DownLeft => 0x04,
                _ => 0
            };
            byte tilt = command switch
            {
                PtzCommand.Up or PtzCommand.UpLeft or PtzCommand.UpRight => 0x08,
                PtzCommand.Down or PtzCommand.DownLeft or PtzCommand.DownRight => 0x10,
                _ => 0
            };
            byte zoom = command switch { PtzCommand.ZoomIn => 0x20, PtzCommand.ZoomOut => 0x40, _ => 0 };
            var s = Settings;
            byte value = (byte)Math.Round(s.minspeed + (s.maxspeed - s.minspeed) * Math.Clamp(speed, 0, 1));
            Send(0, (byte)(pan | tilt | zoom), pan != 0 ? value : (byte)0, tilt != 0 ? value : (byte)0);
            return Task.CompletedTask;
        }

        /// <summary>Goes to the camera's preset when it stores them, then to the saved position.</summary>
        public override void Command(string token)
        {
            if (Settings.supportspresets && _camera.TokenHelper.GetNameToken(token) != null && byte.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var preset))
                Send(0, 0x07, 0, preset);
            base.Command(token);
        }

        /// <summary>
        /// Stores the position on the camera as the lowest free preset number and saves it under
        /// <paramref name="name"/>; gives its token, or "" when 1-255 are all taken.
        /// </summary>
        public string AddPreset(string name)
        {
            int preset = GetAvailablePresetNumber();
            if (preset == 0)
                return "";
            Send(0, 0x03, 0, (byte)preset);
            var token = preset.ToString(CultureInfo.InvariantCulture);
            _camera.TokenHelper.SaveNameToken(name, token);
            return token;
        }

        /// <summary>Clears the camera's preset and removes its saved name.</summary>
        public bool DeletePreset(string token)
        {
            if (byte.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var preset))
                Send(0, 0x05, 0, preset);
            _camera.TokenHelper.DeleteNameToken(token);
            return true;
        }

        public void Reset()
        {
            _ = Move(PtzCommand.Stop, 1);
        }

        /// <summary>
        /// Writes one frame, opening the port from the settings when it is not open; a failure is
        /// logged and closes the port, so the next command opens it again.
        /// </summary>
        private void Send(byte command1, byte command2, byte data1, byte data2)
        {
            var s = Settings;
            byte[] frame = [0xFF, (byte)s.address, command1, command2, data1, data2, 0];
            frame[6] = (byte)(frame[1] + frame[2] + frame[3] + frame[4] + frame[5]);
            try
            {
                lock (_portLock)
                {
                    if (_port?.IsOpen != true)
                    {
                        _port?.Dispose();
                        _port = new SerialPort(s.comport, s.baudrate, Enum.Parse<Parity>(s.parity, true), s.databit, Enum.Parse<StopBits>(s.stopbit, true));
                        _port.Open();
                    }
                    _port.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera, "Pelco");
                Dispose();
            }
        }

        public void Dispose()
        {
            lock (_portLock)
            {
                _port?.Dispose();
                _port = null;
            }
        }
    }
}
