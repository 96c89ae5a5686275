using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Onvif;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.PTZController.Providers
{
    // VISCA over TCP PTZ implementation
    internal class VISCAProvider : PTZBase, IPTZProvider, IDisposable
    {
        private string _ipAddress;
        private int _port;
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private bool _needsZoomStop = false;

        
        public bool CanFocus => true; 
        private readonly SemaphoreSlim _ioLock = new(1, 1);

        public VISCAProvider(Objects.Camera owner) : base(owner)
        {
        }

        public bool IsContinuous => true; // VISCA supports continuous PTZ movement

        public string PTZType => "VISCA";

        public List<PTZCommand> PTZCommands => PTZCommand.GenerateCommands(_camera);

        public bool DigitalZoom => _camera.CameraObject.settings.onvif.digitalzoom;

        /// <summary>
        /// Move command for VISCA PTZ implementation
        /// </summary>
        /// <param name="command">PTZ command to execute</param>
        /// <param name="speed">Movement speed (0.1 to 1.0)</param>
        public async Task Move(PtzCommand command, float speed)
        {
            try
            {
                await EnsureConnected();

                // All PTZ commands use address 1 for the camera controller

                byte[] viscaCommand = command switch
                {
                    // Pan/Tilt movements 
                    PtzCommand.Up => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x03, 0x01, 0xFF],
                    PtzCommand.Down => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x03, 0x02, 0xFF],
                    PtzCommand.Left => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x01, 0x03, 0xFF],
                    PtzCommand.Right => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x02, 0x03, 0xFF],
                    PtzCommand.UpLeft => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x01, 0x01, 0xFF],
                    PtzCommand.UpRight => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x02, 0x01, 0xFF],
                    PtzCommand.DownLeft => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x01, 0x02, 0xFF],
                    PtzCommand.DownRight => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x02, 0x02, 0xFF],
                    PtzCommand.Stop => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x03, 0x03, 0xFF],
                    PtzCommand.Center => [0x81, 0x01, 0x06, 0x04, 0xFF], // Pan/tilt home position

                    // Zoom controls 
                    PtzCommand.ZoomIn => [0x81, 0x01, 0x04, 0x07, 0x02, 0xFF],
                    PtzCommand.ZoomOut => [0x81, 0x01, 0x04, 0x07, 0x03, 0xFF],

                    // Focus controls 
                    PtzCommand.FocusNear => [0x81, 0x01, 0x04, 0x08, 0x03, 0xFF],
                    PtzCommand.FocusFar => [0x81, 0x01, 0x04, 0x08, 0x02, 0xFF],

                    _ => [0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x03, 0x03, 0xFF]
                };

                // Apply speed modifications if specified
                // Speed parameter affects the VV and WW bytes in movement commands
                if (speed != 1.0f && viscaCommand.Length >= 6)
                {
                    // Only pan/tilt and zoom commands are rewritten; a speed of exactly 1.0 keeps
                    // the fixed 0x10 pan and tilt speed bytes from the table.
                    viscaCommand = ApplySpeedModification(viscaCommand, speed);
                }

                // For zoom commands, ensure we send a stop command when the command changes
                if (command is PtzCommand.ZoomIn or PtzCommand.ZoomOut)
                {
                    // Zoom runs until stopped, so the flag records that a later non-zoom command
                    // must first send zoom stop.
                    _needsZoomStop = true;
                }
                else
                {
                    // Send zoom stop command first if previous command was zoom
                    if (_needsZoomStop)
                    {
                        // Sent before the new command so the lens stops zooming before the next
                        // move or focus command starts.
                        await SendVISCACommand([0x81, 0x01, 0x04, 0x07, 0x00, 0xFF]); // Zoom stop
                    }
                    _needsZoomStop = false;
                }

                await SendVISCACommand(viscaCommand);
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogException(ex);
                // Dropping the socket makes the next call reconnect through EnsureConnected.
                Disconnect(); // Reset connection on error for robustness
            }
        }

        public async Task CommandAsync(string command)
        {
            try
            {
                var ptz = _camera.TokenHelper.GetNameToken(command);
                if (ptz != null)
                {
                    // For VISCA cameras, recall the preset using the token as preset number
                    await RecallPreset(Convert.ToInt32(ptz.Token, CultureInfo.InvariantCulture));
                }

                // Runs after the camera recall, and also when the token is unknown, where it
                // returns without change.
                base.Command(command); // Handle base camera position commands (ZFactor, virtual camera, etc.)
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public async Task AddPreset(string name)
        {
            try
            {
                // Find an available preset number (1-255)
                int presetNumber = GetAvailablePresetNumber();
                // Zero means all of 1-255 are taken; the preset is then neither stored on the
                // camera nor saved by name.
                if (presetNumber > 0)
                {
                    // The camera slot is written before the name is saved, so a failed send leaves
                    // no local entry pointing at it.
                    await SetPreset(presetNumber);
                    _camera.TokenHelper.SaveNameToken(name, presetNumber.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public bool DeletePreset(string token)
        {
            try
            {
                // Try to delete the preset from camera first
                var preset = _camera.TokenHelper.GetNameToken(token);
                if (preset != null)
                {
                    // Fire-and-forget: the local entry is deleted and true is returned without
                    // waiting for the camera, and errors from this task are not logged here.
                    Task.Run(async () => await ResetPreset(Convert.ToInt32(preset.Token)));
                }

                // Remove from local storage
                _camera.TokenHelper.DeleteNameToken(token);
                Statics.SaveObjectsSchedule();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
        }

        public void Reset()
        {
            // For VISCA, use the Pan/Tilt reset command
            Task.Run(async () =>
            {
                try
                {
                    await EnsureConnected();
                    byte[] viscaCommand = [0x81, 0x01, 0x06, 0x05, 0xFF];
                    await SendVISCACommand(viscaCommand);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });
        }

        // VISCA Protocol Implementation Methods

        private async Task EnsureConnected()
        {
            // A client that has dropped reports Connected as false, which also triggers a fresh
            // connection.
            if (_tcpClient == null || _tcpClient.Connected != true)
            {
                await Connect();
            }
        }

        private async Task Connect()
        {
            try
            {
                // Clears any half-open socket so the new client and stream always replace it.
                Disconnect();

                if (!string.IsNullOrEmpty(_camera.CameraObject.settings.ptzviscaaddress))
                {
                    _ipAddress = _camera.CameraObject.settings.ptzviscaaddress;
                }
                else
                {
                    // Parse camera URI to get VISCA server endpoint
                    try
                    {
                        // With no configured address and no media URL, _ipAddress keeps its
                        // previous value, which is null on the first connect.
                        if (!string.IsNullOrEmpty(_camera.MediaURL))
                        {
                            var uri = new Uri(_camera.MediaURL);
                            _ipAddress = uri.Host;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, _camera);
                        Logger.LogWarning("Failed to parse camera media URL for VISCA address, using default");
                        _ipAddress = "127.0.0.1";
                    }
                }

                _port = _camera.CameraObject.settings.ptzviscaport;

                _tcpClient = new TcpClient();
                await _tcpClient.ConnectAsync(_ipAddress, _port);

                _stream = _tcpClient.GetStream();
                Logger.LogMessage($"VISCA connected to {_ipAddress}:{_port}");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // Rethrown so callers such as Move reach their own catch and reset the connection.
                throw;
            }
        }
        private void Disconnect()
        {
            try
            {
                _stream?.Close();
                _tcpClient?.Close();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                _stream = null;
                _tcpClient = null;
            }
        }

        private async Task SendVISCACommand(byte[] command)
        {
            // Serialises write and response read so replies from concurrent commands are not
            // interleaved on the one stream.
            await _ioLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Check if stream is valid
                if (_stream?.CanWrite == true)
                {
                    await _stream.WriteAsync(command, 0, command.Length).ConfigureAwait(false);
                    await _stream.FlushAsync().ConfigureAwait(false);
                    // Consumes the camera's reply so it is not read as the answer to a later
                    // command.
                    await ReadResponse().ConfigureAwait(false);
                }
            }
            finally
            {
                _ioLock.Release();
            }
        }


        private async Task<byte[]> ReadResponse()
        {
            try
            {
                if (_stream?.CanRead == true)
                {
                    // A camera that does not answer delays each command by at most two seconds;
                    // the timeout yields an empty array.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    // One read of up to 16 bytes; a longer or split reply is not reassembled.
                    var buffer = new byte[16];
                    var bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false);

                    if (bytesRead > 0)
                    {
                        var response = new byte[bytesRead];
                        Array.Copy(buffer, response, bytesRead);
                        return response;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Timeout occurred, no response received
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return Array.Empty<byte>();
        }

        private byte[] ApplySpeedModification(byte[] command, float speed)
        {
            // For movement commands, modify the speed parameters in bytes 4 and 5 (pan/tilt speeds)
            if (command.Length >= 6 && command[2] == 0x06 && command[3] == 0x01)
            {
                var modifiedCommand = (byte[])command.Clone();
                // Speed scales by 16 and is clamped to 1-24; for example 0.5 gives 8 and 2.0 gives
                // 24.
                byte viscaSpeed = (byte)Math.Max(1, Math.Min(24, speed * 16)); // VISCA speed range 1-24
                modifiedCommand[4] = viscaSpeed; // Pan speed
                modifiedCommand[5] = viscaSpeed; // Tilt speed
                return modifiedCommand;
            }

            // For zoom commands, speed modification involves byte 4 (1-7 speed)
            if (command.Length >= 5 && command[2] == 0x04 && command[3] == 0x07)
            {
                var modifiedCommand = (byte[])command.Clone();
                // Clamped to 0-7 and truncated by the cast; for example 0.5 gives 3.5, sent as 3.
                byte zoomSpeed = (byte)Math.Max(0, Math.Min(7, speed * 7)); // VISCA zoom speed 0-7

                if (command[4] == 0x02) // Zoom in
                    modifiedCommand[4] = (byte)(0x20 | zoomSpeed); // Bit 5 set for direction + speed
                else if (command[4] == 0x03) // Zoom out
                    modifiedCommand[4] = (byte)(0x30 | zoomSpeed); // Bits 4,5 set for direction + speed

                return modifiedCommand;
            }

            return command; // Return unchanged if no speed modification needed
        }

        // Preset Management methods using VISCA commands

        private async Task SetPreset(int presetNumber)
        {
            // Preset numbers outside 1-255 are ignored, since the number must fit one byte of the
            // command.
            if (presetNumber >= 1 && presetNumber <= 255)
            {
                await EnsureConnected();
                byte[] viscaCommand = [0x81, 0x01, 0x04, 0x3F, 0x01, (byte)presetNumber, 0xFF];
                await SendVISCACommand(viscaCommand);
            }
        }

        private async Task RecallPreset(int presetNumber)
        {
            if (presetNumber >= 1 && presetNumber <= 255)
            {
                await EnsureConnected();
                byte[] viscaCommand = [0x81, 0x01, 0x04, 0x3F, 0x02, (byte)presetNumber, 0xFF];
                await SendVISCACommand(viscaCommand);
            }
        }

        private async Task ResetPreset(int presetNumber)
        {
            if (presetNumber >= 1 && presetNumber <= 255)
            {
                await EnsureConnected();
                byte[] viscaCommand = [0x81, 0x01, 0x04, 0x3F, 0x00, (byte)presetNumber, 0xFF];
                await SendVISCACommand(viscaCommand);
            }
        }

        // Additional VISCA-specific methods

        public async Task SetFocusMode(bool autoFocus)
        {
            await EnsureConnected();
            byte[] viscaCommand = autoFocus
                ? [0x81, 0x01, 0x04, 0x38, 0x02, 0xFF] // Auto focus
                : [0x81, 0x01, 0x04, 0x38, 0x03, 0xFF]; // Manual focus

            await SendVISCACommand(viscaCommand);
        }

        /// <summary>
        /// Sets the white balance (color temperature) mode of the camera.
        /// Supports VISCA White Balance modes: Auto, Indoor, Outdoor, OnePush, Manual.
        /// </summary>
        /// <param name="mode">The desired white balance mode to set.</param>
        public async Task SetWhiteBalance(WhiteBalanceMode mode)
        {
            await EnsureConnected();
            byte wbModeValue = mode switch
            {
                WhiteBalanceMode.Auto => 0x00,
                WhiteBalanceMode.Indoor => 0x01,
                WhiteBalanceMode.Outdoor => 0x02,
                WhiteBalanceMode.OnePush => 0x03,
                WhiteBalanceMode.Manual => 0x05,
                _ => 0x00
            };

            byte[] viscaCommand = [0x81, 0x01, 0x04, 0x35, wbModeValue, 0xFF];
            await SendVISCACommand(viscaCommand);
        }

        /// <summary>
        /// The white balance (color temperature) modes supported by VISCA cameras.
        /// </summary>
        public enum WhiteBalanceMode
        {
            Auto,     // Automatic color temperature detection
            Indoor,   // Optimized for indoor lighting (e.g., fluorescent/incandescent)
            Outdoor,  // Optimized for outdoor/natural lighting
            OnePush,  // Manual one-push white balance adjustment
            Manual    // Direct setting of R/B gain values
        }

        public async Task GetCameraPosition()
        {
            await EnsureConnected();
            byte[] viscaCommand = [0x81, 0x09, 0x06, 0x12, 0xFF]; // Pan/tilt position inquiry
            await SendVISCACommand(viscaCommand);
            // This second read waits for another reply after SendVISCACommand has already read
            // one, and its result is discarded.
            await ReadResponse();
        }

        public async Task GetZoomPosition()
        {
            await EnsureConnected();
            byte[] viscaCommand = [0x81, 0x09, 0x04, 0x47, 0xFF]; // Zoom position inquiry
            await SendVISCACommand(viscaCommand);
            // This second read waits for another reply after SendVISCACommand has already read
            // one, and its result is discarded.
            await ReadResponse();
        }

        public void Dispose()
        {
            Disconnect();
            // Called after Disconnect, so no later command can wait on the lock; a command already
            // in flight can still try to release it.
            _ioLock?.Dispose();
        }
    }
}
