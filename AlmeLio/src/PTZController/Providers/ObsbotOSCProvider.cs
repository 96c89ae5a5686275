/*
 * Drives a pan-tilt-zoom webcam by sending OSC messages over UDP with CoreOSC. The connection is
 * lazy: Move and Command call InitializeOSC while no client is connected, and it reads address,
 * port, channel and model from the camera settings, connects a UdpClient and announces itself.
 * Move turns directional commands into gimbal-direction messages. Command parses preset and
 * colon-separated text commands into private senders, each of which puts the configured device id
 * first in its message. PTZCommands builds the menu of those text commands from the model string,
 * zoom is tracked locally, and Dispose sends a disconnect message and frees the socket.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using CoreOSC;
using CoreOSC.IO;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.PTZController.Providers
{
    internal class ObsbotOSCProvider : PTZBase, IPTZProvider, IDisposable
    {
        /// <summary>
        /// Created by InitializeOSC and cleared by Dispose; every sender writes to it directly, so
        /// it must be non-null before any message is sent.
        /// </summary>
        private UdpClient _udpClient;
        private string _oscAddress;
        private int _oscPort;
        /// <summary>
        /// Set only after UdpClient.Connect succeeds. For UDP, Connect fixes the default remote
        /// endpoint without a handshake, so true means messages have a destination, not that a
        /// device answered.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Taken from the channel setting and sent as the first argument of every device message;
        /// the connect and disconnect announcements send 0 instead.
        /// </summary>
        private int _deviceId;
        /// <summary>
        /// Assigned only in InitializeOSC, so it stays null until the first Move or Command call
        /// triggers initialization.
        /// </summary>
        private string _cameraModel;
        /// <summary>
        /// Local estimate of the zoom percentage (0 to 100); the device is never queried. It starts
        /// at 50 and is updated by every absolute or relative zoom call.
        /// </summary>
        private int _currentZoom = 50;

        public ObsbotOSCProvider(Camera owner) : base(owner)
        {
        }

        public bool CanFocus => false;
        public bool DigitalZoom => false;
        /// <summary>
        /// True because movement is split into a start and a stop: Move sends a direction with a
        /// speed, and PtzCommand.Stop sends speed 0 to all four directions.
        /// </summary>
        public bool IsContinuous => true;
        public string PTZType => "OBSBOT OSC";

        /// <summary>
        /// Re-reads every setting on each call, so settings changed since the last attempt are used
        /// by the next reconnect.
        /// </summary>
        private void InitializeOSC()
        {
            try
            {
                _deviceId = _camera.CameraObject.settings.ptzoscchannel;
                _oscAddress = GetOSCAddress();
                _oscPort = GetOSCPort();
                _cameraModel = GetCameraModel();
                
                // A missing address or a port of 0 or below leaves _isConnected false, so the next
                // Move or Command tries again.
                if (!string.IsNullOrEmpty(_oscAddress) && _oscPort > 0)
                {
                    _udpClient = new UdpClient();
                    _udpClient.Connect(_oscAddress, _oscPort);
                    _isConnected = true;
                    
                    // Called only after _isConnected is set, and it catches its own exceptions. A
                    // failed announcement therefore still leaves the provider marked connected.
                    ConnectToObsbotCenter();
                    
                    Logger.LogMessage($"OBSBOT OSC Provider initialized for {_cameraModel} id:{_deviceId} at {_oscAddress}:{_oscPort}", null, "InitializeOSC");
                }
                else
                {
                    Logger.LogMessage("OBSBOT OSC Provider: Invalid address or port configuration", null, "InitializeOSC");
                }
            }
            catch (Exception ex)
            {
                // Catches failures such as an unresolvable host name in Connect. Initialization
                // errors are logged and never thrown to Move or Command.
                Logger.LogException(ex, null, "InitializeOSC", false);
                _isConnected = false;
            }
        }

        private string GetCameraModel()
        {
            return _camera.CameraObject.settings.ptzoscmodel;
        }

        /// <summary>
        /// Picks the target host in order: the explicit address setting, then the host part of the
        /// camera media URL, then the loopback address.
        /// </summary>
        private string GetOSCAddress()
        {
            if (!string.IsNullOrEmpty(_camera.CameraObject.settings.ptzoscaddress))
            {
                return _camera.CameraObject.settings.ptzoscaddress;
            }
            
            try
            {
                if (!string.IsNullOrEmpty(_camera.MediaURL))
                {
                    // The Uri constructor throws on a malformed URL, so a bad media URL drops
                    // through the catch to the loopback fallback.
                    var uri = new Uri(_camera.MediaURL);
                    return uri.Host;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error parsing camera URL, using localhost");
            }
            
            return "127.0.0.1";
        }

        /// <summary>
        /// A non-positive value from this setting makes InitializeOSC skip the connection.
        /// </summary>
        private int GetOSCPort()
        {
            return _camera.CameraObject.settings.ptzoscport;
        }

        /// <summary>
        /// Sends the connected announcement with 0 as its only argument rather than the device id,
        /// and blocks until the send completes.
        /// </summary>
        private void ConnectToObsbotCenter()
        {
            try
            {
                var connectMsg = new OscMessage(new Address("/OBSBOT/WebCam/General/Connected"), new object[] { 0 });
                _udpClient.SendMessageAsync(connectMsg).Wait();
                Logger.LogMessage("OBSBOT OSC: Connected to OBSBOT Center");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "ConnectToObsbotCenter", false);
            }
        }

        /// <summary>
        /// Returns without sending anything if a connection still cannot be made after one
        /// initialization attempt. Exceptions from sending are logged rather than thrown.
        /// </summary>
        public async Task Move(PtzCommand command, float speed)
        {
            if (!_isConnected || _udpClient == null)
            {
                InitializeOSC();
            }
            
            if (!_isConnected || _udpClient == null)
            {
                Logger.LogMessage("OBSBOT OSC Provider: Not connected");
                return;
            }
            
            try
            {
                // Maps a 0.0 to 1.0 speed to an integer with a minimum of 1. For example, 0.25
                // gives 25 and 0.004 truncates to 0 and is raised to 1. Only Stop sends 0, and
                // values above 1.0 are not capped, so 1.5 gives 150.
                int obsbotSpeed = Math.Max(1, (int)(speed * 100));
                
                switch (command)
                {
                    case PtzCommand.Left:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalLeft", obsbotSpeed);
                        break;
                    case PtzCommand.Right:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalRight", obsbotSpeed);
                        break;
                    case PtzCommand.Up:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalUp", obsbotSpeed);
                        break;
                    case PtzCommand.Down:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalDown", obsbotSpeed);
                        break;
                    // Diagonals have no single message, so they send two messages, horizontal
                    // first, with the same speed for both axes.
                    case PtzCommand.UpLeft:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalLeft", obsbotSpeed);
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalUp", obsbotSpeed);
                        break;
                    case PtzCommand.UpRight:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalRight", obsbotSpeed);
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalUp", obsbotSpeed);
                        break;
                    case PtzCommand.DownLeft:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalLeft", obsbotSpeed);
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalDown", obsbotSpeed);
                        break;
                    case PtzCommand.DownRight:
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalRight", obsbotSpeed);
                        await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalDown", obsbotSpeed);
                        break;
                    case PtzCommand.ZoomIn:
                        // Zoom buttons step the locally tracked level by 10 points: from the
                        // starting 50, ZoomIn sends 60; from 95 it sends 100.
                        await ZoomRelative(10);
                        break;
                    case PtzCommand.ZoomOut:
                        await ZoomRelative(-10);
                        break;
                    case PtzCommand.Center:
                        // Absolute move at speed 30 to pan 0 and pitch 0, the same values as the
                        // "Center Position" menu entry.
                        await SendGimbalMotorDegree(30, 0, 0);
                        break;
                    case PtzCommand.Stop:
                        await StopAllMovement();
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "Move", false);
            }
        }

        private async Task SendGimbalDirection(string address, int speed)
        {
            var message = new OscMessage(new Address(address), new object[] { _deviceId, speed });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: {address} speed={speed}");
        }

        private async Task SendGimbalMotorDegree(int speed, int pan, int pitch)
        {
            var message = new OscMessage(
                new Address("/OBSBOT/WebCam/General/SetGimMotorDegree"), 
                new object[] { _deviceId, speed, pan, pitch });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetGimMotorDegree speed={speed}, pan={pan}, pitch={pitch}");
        }

        /// <summary>
        /// Sends speed 0 on each of the four direction addresses, because Move cannot know which
        /// axes are still moving. Zoom is not touched.
        /// </summary>
        private async Task StopAllMovement()
        {
            await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalLeft", 0);
            await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalRight", 0);
            await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalUp", 0);
            await SendGimbalDirection("/OBSBOT/WebCam/General/SetGimbalDown", 0);
        }

        /// <summary>
        /// Clamps the new level to 0 to 100 before storing it. At 0, ZoomOut keeps sending 0
        /// instead of going negative.
        /// </summary>
        private async Task ZoomRelative(int zoomChange)
        {
            _currentZoom = Math.Max(0, Math.Min(100, _currentZoom + zoomChange));
            await SetZoom(_currentZoom);
        }

        private async Task SetZoom(int zoomPercent)
        {
            // Clamps again because Command can pass any parsed integer here; "obsbot:zoom:150"
            // sends 100.
            zoomPercent = Math.Max(0, Math.Min(100, zoomPercent));
            _currentZoom = zoomPercent;
            var message = new OscMessage(new Address("/OBSBOT/WebCam/General/SetZoom"), new object[] { _deviceId, zoomPercent });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetZoom {zoomPercent}%");
        }

        /// <summary>
        /// Unlike Move, this does not return when initialization fails. Every command string,
        /// whether handled here or not, is passed to the base class afterwards.
        /// </summary>
        public override void Command(string command)
        {
            if (!_isConnected || _udpClient == null)
            {
                InitializeOSC();
            }
            
            try
            {
                // Checked before the general preset prefix because tail preset strings also begin
                // with that prefix. Checking the general prefix first would parse "tail_N" as a
                // number, fail, and ignore the command.
                if (command.StartsWith("preset_tail_"))
                {
                    if (int.TryParse(command.Replace("preset_tail_", ""), out int preset))
                    {
                        // Preset numbers in command strings start at 1 and are converted to the
                        // 0-based index the message carries. For example, "preset_tail_2" sends
                        // index 1.
                        TriggerTailPreset(preset - 1).Wait();
                    }
                }
                else if (command.StartsWith("preset_"))
                {
                    if (int.TryParse(command.Replace("preset_", ""), out int preset))
                    {
                        TriggerPreset(preset - 1).Wait();
                    }
                }
                else if (command.StartsWith("obsbot:"))
                {
                    // Substring(7) strips the seven-character prefix; the remaining fields are
                    // split on ':' into a verb followed by its arguments.
                    var parts = command.Substring(7).Split(':');
                    if (parts.Length >= 1)
                    {
                        // The verb match ignores case, but argument parsing is strict. A missing
                        // or non-numeric argument fails TryParse and the command is silently
                        // skipped.
                        switch (parts[0].ToLower())
                        {
                            case "zoom":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int zoomVal))
                                    SetZoom(zoomVal).Wait();
                                break;
                            case "zoomspeed":
                                // Takes two integers, the zoom percentage and then the speed:
                                // "obsbot:zoomspeed:75:5" zooms to 75% at speed 5.
                                if (parts.Length >= 3 && int.TryParse(parts[1], out int zoomSpeed) && int.TryParse(parts[2], out int speed))
                                    SetZoomWithSpeed(zoomSpeed, speed).Wait();
                                break;
                            case "aimode":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int aiMode))
                                    SetAIMode(aiMode).Wait();
                                break;
                            case "aitracking":
                                // bool.TryParse accepts only "true" or "false" in any case; "1" or
                                // "on" is ignored.
                                if (parts.Length >= 2 && bool.TryParse(parts[1], out bool aiTrack))
                                    SetAITracking(aiTrack).Wait();
                                break;
                            case "fov":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int fov))
                                    SetFieldOfView(fov).Wait();
                                break;
                            case "mirror":
                                if (parts.Length >= 2 && bool.TryParse(parts[1], out bool mirror))
                                    SetMirror(mirror).Wait();
                                break;
                            case "wake":
                                WakeSleep(true).Wait();
                                break;
                            case "sleep":
                                WakeSleep(false).Wait();
                                break;
                            case "reset":
                                ResetGimbal().Wait();
                                break;
                            case "move":
                                // Needs three integers in the order speed, pan, pitch, matching
                                // the SendGimbalMotorDegree parameter order.
                                if (parts.Length >= 4 && int.TryParse(parts[1], out int moveSpeed) && int.TryParse(parts[2], out int pan) && int.TryParse(parts[3], out int pitch))
                                    SendGimbalMotorDegree(moveSpeed, pan, pitch).Wait();
                                break;
                            case "virtualbg":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int bgMode))
                                    SetVirtualBackground(bgMode).Wait();
                                break;
                            case "autoframing":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int frameMode))
                                    SetAutoFraming(frameMode).Wait();
                                break;
                            case "standardmode":
                                SetStandardMode().Wait();
                                break;
                            case "recording":
                                if (parts.Length >= 2 && bool.TryParse(parts[1], out bool recording))
                                    SetRecording(recording).Wait();
                                break;
                            case "snapshot":
                                TakeSnapshot().Wait();
                                break;
                            case "tailaimode":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int tailAiMode))
                                    SetTailAirAIMode(tailAiMode).Wait();
                                break;
                            case "tail2aimode":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int tail2AiMode))
                                    SetTail2AIMode(tail2AiMode).Wait();
                                break;
                            case "trackingspeed":
                                if (parts.Length >= 2 && int.TryParse(parts[1], out int trackSpeed))
                                    SetTrackingSpeed(trackSpeed).Wait();
                                break;
                            case "panaxislock":
                                if (parts.Length >= 2 && bool.TryParse(parts[1], out bool panLock))
                                    SetPanAxisLock(panLock).Wait();
                                break;
                            case "tiltaxislock":
                                if (parts.Length >= 2 && bool.TryParse(parts[1], out bool tiltLock))
                                    SetTiltAxisLock(tiltLock).Wait();
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "Command", false);
            }

            base.Command(command);
        }

        /// <summary>
        /// Sends a gimbal reset only when already connected; unlike Move and Command, it never
        /// starts a connection.
        /// </summary>
        public void Reset()
        {
            try
            {
                if (_isConnected && _udpClient != null)
                {
                    ResetGimbal().Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "Reset", false);
            }
        }

        /// <summary>
        /// Rebuilt on every read: base commands generated for the camera come first, then entries
        /// chosen from the current model string.
        /// </summary>
        public List<PTZCommand> PTZCommands
        {
            get
            {
                var commands = new List<PTZCommand>();
                commands.AddRange(PTZCommand.GenerateCommands(_camera));
                AddModelSpecificCommands(commands);
                return commands;
            }
        }

        private void AddModelSpecificCommands(List<PTZCommand> commands)
        {
            // Lower-casing makes every Contains check below case-insensitive. A null model, which
            // is the case before the first initialization, falls back to the default family token.
            string model = _cameraModel?.ToLower() ?? "tiny";

            commands.Add(new PTZCommand("Reset Gimbal", "obsbot:reset"));
            commands.Add(new PTZCommand("Center Position", "obsbot:move:30:0:0"));
            commands.Add(new PTZCommand("Mirror On", "obsbot:mirror:true"));
            commands.Add(new PTZCommand("Mirror Off", "obsbot:mirror:false"));
            commands.Add(new PTZCommand("Sleep", "obsbot:sleep"));
            commands.Add(new PTZCommand("Wake", "obsbot:wake"));

            // All checks are substring matches and the blocks are not exclusive, so one model
            // string can collect entries from several blocks. Example: a model containing both
            // tokens checked in this line would get the zoom and FOV entries plus both sets of
            // preset entries.
            if (model.Contains("tiny") || model.Contains("meet") || model.Contains("tail"))
            {
                commands.Add(new PTZCommand("Zoom 25%", "obsbot:zoom:25"));
                commands.Add(new PTZCommand("Zoom 50%", "obsbot:zoom:50"));
                commands.Add(new PTZCommand("Zoom 75%", "obsbot:zoom:75"));
                commands.Add(new PTZCommand("Zoom 100%", "obsbot:zoom:100"));
                // The FOV index sent is 0, 1 or 2; SetFieldOfView clamps to that range and logs
                // the same degree labels used here.
                commands.Add(new PTZCommand("FOV 86°", "obsbot:fov:0"));
                commands.Add(new PTZCommand("FOV 78°", "obsbot:fov:1"));
                commands.Add(new PTZCommand("FOV 65°", "obsbot:fov:2"));
            }

            if (model.Contains("tiny"))
            {
                for (int i = 1; i <= 3; i++)
                {
                    commands.Add(new PTZCommand($"Preset {i}", $"preset_{i}"));
                }

                commands.Add(new PTZCommand("AI Tracking On", "obsbot:aitracking:true"));
                commands.Add(new PTZCommand("AI Tracking Off", "obsbot:aitracking:false"));

                // The second-generation models get all ten modes unless the name also contains a
                // lite or SE token. Because Contains matches anywhere, any name containing "se" as
                // a substring takes the reduced branch.
                if (model.Contains("tiny 2") && !model.Contains("lite") && !model.Contains("se"))
                {
                    string[] aiModes = { "No Tracking", "Normal", "Upper Body", "Close-up", "Headless", "Lower Body", "Desk Mode", "Whiteboard", "Hand", "Group" };
                    for (int i = 0; i < aiModes.Length; i++)
                        commands.Add(new PTZCommand("AI Mode: " + aiModes[i], $"obsbot:aimode:{i}"));
                }
                else if (model.Contains("lite") || model.Contains("se"))
                {
                    // This reduced list skips numbers 4 to 8, so each entry carries its explicit
                    // mode number rather than its list position; "Group" still sends 9.
                    var litemodes = new[] { (0, "No Tracking"), (1, "Normal"), (2, "Upper Body"), (3, "Close-up"), (9, "Group") };
                    foreach (var (i, name) in litemodes)
                        commands.Add(new PTZCommand("AI Mode: " + name, $"obsbot:aimode:{i}"));
                }
                else
                {
                    // Without the tokens above, only the first five modes (0 to 4) are offered. In
                    // this list, "Group" sends 4, while in the full list it sends 9.
                    string[] aiModes = { "No Tracking", "Normal", "Upper Body", "Close-up", "Group" };
                    for (int i = 0; i < aiModes.Length; i++)
                        commands.Add(new PTZCommand("AI Mode: " + aiModes[i], $"obsbot:aimode:{i}"));
                }
            }

            if (model.Contains("meet"))
            {
                commands.Add(new PTZCommand("Virtual Background Off", "obsbot:virtualbg:0"));
                commands.Add(new PTZCommand("Virtual Background Blur", "obsbot:virtualbg:1"));
                commands.Add(new PTZCommand("Virtual Background Green Screen", "obsbot:virtualbg:2"));
                commands.Add(new PTZCommand("Virtual Background Replacement", "obsbot:virtualbg:3"));
                commands.Add(new PTZCommand("Auto Framing Off", "obsbot:autoframing:0"));
                commands.Add(new PTZCommand("Auto Framing Single", "obsbot:autoframing:1"));
                commands.Add(new PTZCommand("Auto Framing Group", "obsbot:autoframing:2"));
                commands.Add(new PTZCommand("Standard Mode", "obsbot:standardmode"));
            }

            if (model.Contains("tail"))
            {
                for (int i = 1; i <= 3; i++)
                {
                    // Uses the tail preset prefix so that Command routes these to the tail preset
                    // address instead of the general one.
                    commands.Add(new PTZCommand($"Preset {i}", $"preset_tail_{i}"));
                }

                commands.Add(new PTZCommand("Start Recording", "obsbot:recording:true"));
                commands.Add(new PTZCommand("Stop Recording", "obsbot:recording:false"));
                commands.Add(new PTZCommand("Take Snapshot", "obsbot:snapshot"));

                if (model.Contains("tail air"))
                {
                    // Eight modes map to values 0 to 7, matching the clamp in SetTailAirAIMode.
                    string[] aiModes = { "No Tracking", "Normal", "Upper Body", "Close-up", "Headless", "Lower Body", "Animal", "Group" };
                    for (int i = 0; i < aiModes.Length; i++)
                        commands.Add(new PTZCommand("AI Mode: " + aiModes[i], $"obsbot:tailaimode:{i}"));
                }
                else if (model.Contains("tail 2"))
                {
                    // Four modes map to values 0 to 3, matching the clamp in SetTail2AIMode. The
                    // axis-lock entries below are added only in this branch.
                    string[] aiModes = { "Human Single", "Human Group", "Animal Normal", "Animal Close-up" };
                    for (int i = 0; i < aiModes.Length; i++)
                        commands.Add(new PTZCommand("AI Mode: " + aiModes[i], $"obsbot:tail2aimode:{i}"));

                    commands.Add(new PTZCommand("Pan Axis Lock On", "obsbot:panaxislock:true"));
                    commands.Add(new PTZCommand("Pan Axis Lock Off", "obsbot:panaxislock:false"));
                    commands.Add(new PTZCommand("Tilt Axis Lock On", "obsbot:tiltaxislock:true"));
                    commands.Add(new PTZCommand("Tilt Axis Lock Off", "obsbot:tiltaxislock:false"));
                }

                // Tracking speed values 0 to 2 are listed here, but SetTrackingSpeed does not
                // clamp, so a hand-typed value outside that range is sent unchanged.
                commands.Add(new PTZCommand("Tracking Speed Slow", "obsbot:trackingspeed:0"));
                commands.Add(new PTZCommand("Tracking Speed Standard", "obsbot:trackingspeed:1"));
                commands.Add(new PTZCommand("Tracking Speed Fast", "obsbot:trackingspeed:2"));
            }

            // Only these families get speed-controlled zoom. The second argument (8, 5, 2) falls
            // inside the 0 to 11 range that SetZoomWithSpeed clamps to.
            if (model.Contains("tiny 2") || model.Contains("tail air") || model.Contains("meet2") || model.Contains("tail 2"))
            {
                commands.Add(new PTZCommand("Zoom with Speed (50%, Fast)", "obsbot:zoomspeed:50:8"));
                commands.Add(new PTZCommand("Zoom with Speed (75%, Medium)", "obsbot:zoomspeed:75:5"));
                commands.Add(new PTZCommand("Zoom with Speed (25%, Slow)", "obsbot:zoomspeed:25:2"));
            }
        }

        private async Task TriggerPreset(int presetNumber)
        {
            // The index is clamped to the three presets the menu offers: "preset_5" becomes 4,
            // then 2, and logs as preset 3; "preset_0" becomes -1, then 0.
            presetNumber = Math.Max(0, Math.Min(2, presetNumber));
            var message = new OscMessage(new Address("/OBSBOT/WebCam/Tiny/TriggerPreset"), new object[] { _deviceId, presetNumber });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: TriggerPreset {presetNumber + 1}");
        }

        private async Task SetAITracking(bool enable)
        {
            // The boolean is encoded as integer 1 or 0, as in the other toggle messages.
            var message = new OscMessage(new Address("/OBSBOT/WebCam/Tiny/ToggleAILock"), 
                new object[] { _deviceId, enable ? 1 : 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: AI Tracking {(enable ? "enabled" : "disabled")}");
        }

        private async Task SetAIMode(int mode)
        {
            // The clamp's upper bound of 9 is the highest mode number in the menu lists.
            mode = Math.Max(0, Math.Min(9, mode));
            var message = new OscMessage(new Address("/OBSBOT/WebCam/Tiny/SetAiMode"), new object[] { _deviceId, mode });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetAiMode {mode}");
        }

        private async Task SetFieldOfView(int fov)
        {
            fov = Math.Max(0, Math.Min(2, fov));
            var message = new OscMessage(new Address("/OBSBOT/WebCam/General/SetView"), new object[] { _deviceId, fov });
            await _udpClient.SendMessageAsync(message);
            // Logs the angle label for the clamped index; any value above 1 is logged as the
            // narrowest view.
            Logger.LogMessage($"OBSBOT OSC: SetView {(fov == 0 ? "86°" : fov == 1 ? "78°" : "65°")}");
        }

        private async Task ResetGimbal()
        {
            var message = new OscMessage(new Address("/OBSBOT/WebCam/General/ResetGimbal"), new object[] { _deviceId, 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage("OBSBOT OSC: ResetGimbal");
        }

        private async Task SetMirror(bool mirror)
        {
            var message = new OscMessage(new Address("/OBSBOT/WebCam/General/SetMirror"), new object[] { _deviceId, mirror ? 1 : 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetMirror {mirror}");
        }

        private async Task WakeSleep(bool wake)
        {
            var message = new OscMessage(new Address("/OBSBOT/WebCam/General/WakeSleep"), new object[] { _deviceId, wake ? 1 : 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: {(wake ? "Wake" : "Sleep")}");
        }

        /// <summary>
        /// Both values are clamped before sending. The zoom percentage also updates _currentZoom,
        /// so later relative zoom steps start from here.
        /// </summary>
        private async Task SetZoomWithSpeed(int zoomPercent, int speed)
        {
            zoomPercent = Math.Max(0, Math.Min(100, zoomPercent));
            speed = Math.Max(0, Math.Min(11, speed));
            _currentZoom = zoomPercent;
            var message = new OscMessage(
                new Address("/OBSBOT/WebCam/General/SetZoomSpeed"), 
                new object[] { _deviceId, zoomPercent, speed });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetZoomSpeed zoom={zoomPercent}%, speed={speed}");
        }

        private async Task SetVirtualBackground(int mode)
        {
            mode = Math.Max(0, Math.Min(3, mode));
            var message = new OscMessage(new Address("/OBSBOT/WebCam/Meet/SetVirtualBackground"), new object[] { _deviceId, mode });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetVirtualBackground {mode}");
        }

        private async Task SetAutoFraming(int mode)
        {
            mode = Math.Max(0, Math.Min(2, mode));
            var message = new OscMessage(new Address("/OBSBOT/WebCam/Meet/SetAutoFraming"), new object[] { _deviceId, mode });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetAutoFraming {mode}");
        }

        private async Task SetStandardMode()
        {
            var message = new OscMessage(new Address("/OBSBOT/WebCam/Meet/SetStandardMode"), new object[] { _deviceId, 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage("OBSBOT OSC: SetStandardMode");
        }

        private async Task SetRecording(bool record)
        {
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/SetRecording"), new object[] { _deviceId, record ? 1 : 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetRecording {record}");
        }

        private async Task TakeSnapshot()
        {
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/Snapshot"), new object[] { _deviceId, 1 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage("OBSBOT OSC: TakeSnapshot");
        }

        private async Task TriggerTailPreset(int presetNumber)
        {
            presetNumber = Math.Max(0, Math.Min(2, presetNumber));
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/TriggerPreset"), new object[] { _deviceId, presetNumber });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: TriggerTailPreset {presetNumber + 1}");
        }

        /// <summary>
        /// Shares its address with SetTail2AIMode; the two methods differ only in the allowed
        /// range, 0 to 7 here and 0 to 3 there.
        /// </summary>
        private async Task SetTailAirAIMode(int mode)
        {
            mode = Math.Max(0, Math.Min(7, mode));
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/SetAiMode"), new object[] { _deviceId, mode });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetTailAirAIMode {mode}");
        }

        private async Task SetTail2AIMode(int mode)
        {
            mode = Math.Max(0, Math.Min(3, mode));
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/SetAiMode"), new object[] { _deviceId, mode });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetTail2AIMode {mode}");
        }

        /// <summary>
        /// Passes the parsed value through without clamping, unlike the other numeric setters.
        /// </summary>
        private async Task SetTrackingSpeed(int speed)
        {
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/SetTrackingSpeed"), new object[] { _deviceId, speed });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetTrackingSpeed {speed}");
        }

        private async Task SetPanAxisLock(bool locked)
        {
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/SetPanAxisLock"), new object[] { _deviceId, locked ? 1 : 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetPanAxisLock {locked}");
        }

        private async Task SetTiltAxisLock(bool locked)
        {
            var message = new OscMessage(new Address("/OBSBOT/Camera/Tail/SetTiltAxisLock"), new object[] { _deviceId, locked ? 1 : 0 });
            await _udpClient.SendMessageAsync(message);
            Logger.LogMessage($"OBSBOT OSC: SetTiltAxisLock {locked}");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A managed call sends a disconnect announcement first; the finalizer path only closes the
        /// socket. Resetting the fields lets a later Move or Command reinitialize with a new
        /// client.
        /// </summary>
        private void Dispose(bool disposing)
        {
            try
            {
                if (disposing && _isConnected && _udpClient != null)
                {
                    try
                    {
                        var disconnectMsg = new OscMessage(new Address("/OBSBOT/WebCam/General/Disconnected"), new object[] { 0 });
                        // Waits at most 500 ms for the send. Any exception is swallowed so that
                        // the socket is still closed below.
                        _udpClient.SendMessageAsync(disconnectMsg).Wait(500);
                    }
                    catch { }
                }

                _udpClient?.Close();
                _udpClient?.Dispose();
                _udpClient = null;
                _isConnected = false;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "Dispose", false);
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization; it skips
        /// the network send.
        /// </summary>
        ~ObsbotOSCProvider()
        {
            Dispose(false);
        }
    }
}
