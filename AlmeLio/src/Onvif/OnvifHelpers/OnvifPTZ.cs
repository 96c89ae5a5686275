/*
 * Wraps a device's ONVIF PTZ SOAP service for one camera. Init replaces any earlier client,
 * creates a new one, reads the first PTZ configuration and its options, and from them picks the
 * pan/tilt and zoom spaces, their movement model and the default move timeout. HasPTZ is true
 * while a client exists, and every other call checks it first. Move, stop, home and preset calls
 * send a SOAP request carrying the owner's profile token under a short timeout, log any failure
 * and return false, empty or nothing. Adding or deleting a preset ends by calling PopulatePresets,
 * which reconciles device preset tokens with the camera's token helper and rebuilds PTZCommands.
 */
using AgentOnvif;
using AlmeLio.Objects;
using AlmeLio.Onvif.Soap;
using AlmeLio.PTZController;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlmeLio.Onvif.OnvifHelpers
{
    internal class OnvifPTZ
    {
        private const string Ns = "http://www.onvif.org/ver20/ptz/wsdl";
        private static readonly XNamespace Tptz = Ns;
        /// <summary>
        /// Upper bound on each move, stop, home, go-to-preset and delete request, so an
        /// unresponsive device cannot hold a caller for long.
        /// </summary>
        private static readonly TimeSpan MoveTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Supplies the media profile, connection parameters, camera and URI adjustment that every
        /// request here relies on.
        /// </summary>
        private readonly ONVIFDevice _owner;
        /// <summary>
        /// Null until Init builds it and again after Close; null means the device is treated as
        /// having no PTZ.
        /// </summary>
        private OnvifSoapClient? _soap;

        /// <summary>
        /// An xs:duration string, "PT1S" meaning one second, sent as the Timeout of each
        /// ContinuousMove; Init replaces it with the device's default when one is given.
        /// </summary>
        public string DefaultPTZTimeout = "PT1S";
        public List<PTZCommand> PTZCommands = new();
        public Space1DDescription DefaultZVector;
        public Space2DDescription DefaultPTVector;
        public Enums.ONVIFPTZModel PanTiltMode;
        public Enums.ONVIFPTZModel ZoomMode;
        private readonly Enums.ONVIFPTZModel PTZPreferredModel;

        public OnvifPTZ(ONVIFDevice owner)
        {
            _owner = owner;
        }

        public void Close()
        {
            _soap?.Dispose();
            _soap = null;
        }

        public bool HasPTZ => _soap != null;

        /// <summary>
        /// Uses Profile without a null check, so every caller tests _owner.Profile for null before
        /// building a request.
        /// </summary>
        private XElement ProfileTokenElement()
            => OnvifSoapClient.Text(Tptz + "ProfileToken", _owner.Profile!.token);

        public async Task Init(string ptzServiceUri, CancellationTokenSource cts)
        {
            try
            {
                // Defaults are set before any request, so callers still see -1..1 ranges when the
                // service URI is empty or any later step fails.
                DefaultPTVector = new Space2DDescription
                {
                    XRange = new FloatRange { Max = 1, Min = -1 },
                    YRange = new FloatRange { Max = 1, Min = -1 },
                    URI = null
                };

                DefaultZVector = new Space1DDescription
                {
                    XRange = new FloatRange { Max = 1, Min = -1 },
                    URI = null
                };

                // Disposing the previous client first lets Init be called again; with an empty URI
                // the object stays without PTZ.
                Close();
                if (string.IsNullOrEmpty(ptzServiceUri)) return;

                // The URI is passed by ref, so the owner may rewrite the address before the client
                // is created from it.
                _owner.AdjustURI(ref ptzServiceUri, 0, 0);

                _soap = new OnvifSoapClient(new Uri(ptzServiceUri),
                                            _owner._connectionParameters.Credentials,
                                            _owner._connectionParameters.ConnectionTimeout,
                                            _owner, _owner._camera);

                var cfgXml = await _soap.CallAsync(
                    Ns + "/GetConfigurations", new XElement(Tptz + "GetConfigurations"),
                    cts.Token).ConfigureAwait(false);

                // Only the first returned configuration is used. If there is none, the throw lands
                // in the catch below, which keeps the defaults but leaves _soap set, so HasPTZ
                // stays true.
                PTZConfiguration cfg = OnvifSoapClient.ReadAll<PTZConfiguration>(cfgXml, "PTZConfiguration").FirstOrDefault();
                if (cfg == null) throw new ApplicationException("PTZ configuration not returned by device.");

                var optXml = await _soap.CallAsync(
                    Ns + "/GetConfigurationOptions",
                    new XElement(Tptz + "GetConfigurationOptions",
                        OnvifSoapClient.Text(Tptz + "ConfigurationToken", cfg.token)),
                    cts.Token).ConfigureAwait(false);

                PTZConfigurationOptions opts = OnvifSoapClient.Read<PTZConfigurationOptions>(optXml, "PTZConfigurationOptions");
                if (opts?.Spaces == null) throw new ApplicationException("PTZ configuration options not returned by device.");

                // The out argument writes the chosen model straight into PanTiltMode even when no
                // space is found; only the vector keeps its default in that case.
                Space2DDescription pt = GetSpace2DDescription(opts.Spaces, out PanTiltMode);
                if (pt != null)
                    DefaultPTVector = pt;

                Space1DDescription z = GetSpace1DDescription(opts.Spaces, out ZoomMode);
                if (z != null)
                    DefaultZVector = z;

                // An empty device timeout falls back to one second, so ContinuousMove always sends
                // a Timeout value.
                DefaultPTZTimeout = string.IsNullOrEmpty(cfg.DefaultPTZTimeout) ? "PT1S" : cfg.DefaultPTZTimeout;
                Logger.LogMessage($"ONVIF Using {PanTiltMode} Pan/Tilt and {ZoomMode} Zoom", _owner._camera, "Init");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _owner._camera, "Init");
                Logger.LogMessage("Could not get PTZ config for Onvif Device - using defaults", _owner._camera, "Init");
            }
        }

        /// <summary>
        /// Flattens the auxiliary commands of all PTZ nodes into one array, skipping nodes with
        /// none. No PTZ or a failed request gives an empty array.
        /// </summary>
        public async Task<string[]> GetAuxiliaryCommands(CancellationToken token)
        {
            if (!HasPTZ) return Array.Empty<string>();
            try
            {
                var xml = await _soap!.CallAsync(Ns + "/GetNodes",
                    new XElement(Tptz + "GetNodes"), token).ConfigureAwait(false);

                return OnvifSoapClient.ReadAll<PTZNode>(xml, "PTZNode")
                    .SelectMany(n => n.AuxiliaryCommands ?? Array.Empty<string>())
                    .ToArray();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _owner._camera, "GetAuxiliaryCommands");
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Rebuilds PTZCommands from the device presets. On any early exit or exception the list
        /// becomes empty, never stale.
        /// </summary>
        public async Task PopulatePresets()
        {
            if (_owner.Profile == null || !HasPTZ)
            {
                PTZCommands = new List<PTZCommand>();
                return;
            }

            try
            {
                // ONVIFPresets catches its own failures and returns null, so a failed request
                // skips token reconciliation below.
                PTZPreset[] presets = await ONVIFPresets(_owner.Profile.token).ConfigureAwait(false);
                // An empty array, returned when the profile token is empty, still reconciles with
                // an empty token list; only null, meaning a failed request, skips it.
                if (presets != null)
                {
                    var onvifTokens = new List<string>(presets.Length);
                    foreach (var p in presets) onvifTokens.Add(p.token);
                    _owner._camera.TokenHelper.ReconcileTokens(onvifTokens);
                }
                // May receive null presets after a failed request and still generate the camera's
                // commands.
                PTZCommands = PTZCommand.GenerateCommands(_owner._camera, presets);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _owner._camera, "PopulatePresets");
                PTZCommands = new List<PTZCommand>();
            }
        }

        /// <summary>
        /// Returns the preferred space list's first entry: the continuous velocity space when the
        /// preferred model is Velocity, otherwise the relative translation space. For example, with
        /// Velocity preferred and a device listing only a relative space, the fallback loop sets
        /// model to Relative and returns that space. If no space exists, model keeps the preferred
        /// value and null is returned.
        /// </summary>
        private Space2DDescription GetSpace2DDescription(PTZSpaces spaces, out Enums.ONVIFPTZModel model)
        {
            var preferred = PTZPreferredModel == Enums.ONVIFPTZModel.Velocity
                ? spaces.ContinuousPanTiltVelocitySpace
                : spaces.RelativePanTiltTranslationSpace;

            model = PTZPreferredModel;
            Space2DDescription chosen = null;
            if (preferred?.Length > 0) chosen = preferred[0];
            else
            {
                foreach (var fallback in new[] { spaces.ContinuousPanTiltVelocitySpace, spaces.RelativePanTiltTranslationSpace })
                {
                    // The fallback order is continuous velocity first, then relative translation,
                    // and model is set to match whichever list supplied the space.
                    if (fallback?.Length > 0) { model = fallback == spaces.ContinuousPanTiltVelocitySpace ? Enums.ONVIFPTZModel.Velocity : Enums.ONVIFPTZModel.Relative; chosen = fallback[0]; break; }
                }
            }
            if (chosen != null)
            {
                // Missing ranges on the device's space object are filled in place with -1..1, so
                // later range lookups never see null.
                chosen.XRange ??= new FloatRange { Max = 1, Min = -1 };
                chosen.YRange ??= new FloatRange { Max = 1, Min = -1 };
            }
            return chosen;
        }

        /// <summary>
        /// Same selection and fallback as the pan/tilt case, applied to the zoom spaces; only
        /// XRange needs a default.
        /// </summary>
        private Space1DDescription GetSpace1DDescription(PTZSpaces spaces, out Enums.ONVIFPTZModel model)
        {
            var preferred = PTZPreferredModel == Enums.ONVIFPTZModel.Velocity
                ? spaces.ContinuousZoomVelocitySpace
                : spaces.RelativeZoomTranslationSpace;

            model = PTZPreferredModel;
            Space1DDescription chosen = null;
            if (preferred?.Length > 0) chosen = preferred[0];
            else
            {
                foreach (var fallback in new[] { spaces.ContinuousZoomVelocitySpace, spaces.RelativeZoomTranslationSpace })
                {
                    if (fallback?.Length > 0) { model = fallback == spaces.ContinuousZoomVelocitySpace ? Enums.ONVIFPTZModel.Velocity : Enums.ONVIFPTZModel.Relative; chosen = fallback[0]; break; }
                }
            }
            if (chosen != null) chosen.XRange ??= new FloatRange { Max = 1, Min = -1 };
            return chosen;
        }

        /// <summary>
        /// Returns an empty array when there is no token or no PTZ, but null on any failure,
        /// timeout included; PopulatePresets relies on this difference. The five-second limit is
        /// its own and is not linked to any caller token.
        /// </summary>
        private async Task<PTZPreset[]> ONVIFPresets(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token) || !HasPTZ) return Array.Empty<PTZPreset>();

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var xml = await _soap!.CallAsync(Ns + "/GetPresets",
                    new XElement(Tptz + "GetPresets", OnvifSoapClient.Text(Tptz + "ProfileToken", token)),
                    cts.Token).ConfigureAwait(false);

                return OnvifSoapClient.ReadAll<PTZPreset>(xml, "Preset");
            }
            catch
            {
                Logger.LogError("Presets not supported", _owner._camera);
                return null;
            }
        }

        public async Task PTZStop(CancellationToken token = default)
        {
            if (_owner.Profile == null || !HasPTZ) return;
            try
            {
                // The linked source ends the call on whichever comes first: the caller's
                // cancellation or MoveTimeout.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                linkedCts.CancelAfter(MoveTimeout);
                // Stops pan/tilt and zoom together, so one call halts both kinds of motion.
                await _soap!.CallAsync(Ns + "/Stop",
                    new XElement(Tptz + "Stop",
                        ProfileTokenElement(),
                        OnvifSoapClient.Bool(Tptz + "PanTilt", true),
                        OnvifSoapClient.Bool(Tptz + "Zoom", true)),
                    linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { Logger.LogMessage("PTZ stop cancelled or timed out", _owner._camera, "PTZStop"); }
            catch (Exception ex) { Logger.LogException(ex, _owner._camera, "PTZStop"); }
        }

        public async Task PTZHome(CancellationToken token = default)
        {
            if (_owner.Profile == null || !HasPTZ) return;
            try
            {
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                linkedCts.CancelAfter(MoveTimeout);
                // There is no separate OperationCanceledException catch, so a timeout here is
                // logged as an exception.
                await _soap!.CallAsync(Ns + "/GotoHomePosition",
                    new XElement(Tptz + "GotoHomePosition", ProfileTokenElement()),
                    linkedCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) { Logger.LogException(ex, _owner._camera, "PTZHome"); }
        }

        public async Task<bool> PTZGoToPreset(string ptzToken)
        {
            if (_owner.Profile == null || !HasPTZ) return false;
            try
            {
                using var cts = new CancellationTokenSource(MoveTimeout);
                await _soap!.CallAsync(Ns + "/GotoPreset",
                    new XElement(Tptz + "GotoPreset",
                        ProfileTokenElement(),
                        OnvifSoapClient.Text(Tptz + "PresetToken", ptzToken)),
                    cts.Token).ConfigureAwait(false);
                // True only means the GotoPreset request completed without an error or timeout.
                return true;
            }
            catch (OperationCanceledException) { Logger.LogMessage("PTZ GoToPreset timed out", _owner._camera, "PTZGoToPreset"); return false; }
            catch (Exception ex) { Logger.LogException(ex, _owner._camera, "PTZGoToPreset"); return false; }
        }

        public async Task<bool> PTZContinuousMoveAsync(PTZSpeed speed)
        {
            if (_owner.Profile == null || !HasPTZ) return false;
            try
            {
                using var cts = new CancellationTokenSource(MoveTimeout);
                // Velocity is sent as given, with DefaultPTZTimeout telling the device how long
                // the move lasts, so a continuous move ends on its own without a Stop.
                await _soap!.CallAsync(Ns + "/ContinuousMove",
                    new XElement(Tptz + "ContinuousMove",
                        ProfileTokenElement(),
                        OnvifSoapClient.Dto(Tptz + "Velocity", speed),
                        new XElement(Tptz + "Timeout", DefaultPTZTimeout)),
                    cts.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) { Logger.LogMessage("PTZ ContinuousMove timed out", _owner._camera, "PTZContinuousMoveAsync"); return false; }
            catch (Exception ex) { Logger.LogException(ex, _owner._camera, "PTZContinuousMoveAsync"); return false; }
        }

        public async Task PTZRelativeMoveAsync(PTZVector vector, PTZSpeed speed)
        {
            if (_owner.Profile == null || !HasPTZ) return;
            try
            {
                using var cts = new CancellationTokenSource(MoveTimeout);
                await _soap!.CallAsync(Ns + "/RelativeMove",
                    new XElement(Tptz + "RelativeMove",
                        ProfileTokenElement(),
                        OnvifSoapClient.Dto(Tptz + "Translation", vector),
                        OnvifSoapClient.Dto(Tptz + "Speed", speed)),
                    cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { Logger.LogMessage("PTZ RelativeMove timed out", _owner._camera, "PTZRelativeMoveAsync"); }
            catch (Exception ex) { Logger.LogException(ex, _owner._camera, "PTZRelativeMoveAsync"); }
        }

        /// <summary>
        /// Returns the token the device assigned, or "" when there is no PTZ, no profile or the
        /// call fails.
        /// </summary>
        public async Task<string> PTZAddPreset(string name, string presetToken)
        {
            if (_owner.Profile == null || !HasPTZ) return "";
            // Turning "" into null makes the PresetToken element null, which XElement skips, so
            // the device is asked for a new preset instead of an update to an existing token.
            if (presetToken == "") presetToken = null;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var xml = await _soap!.CallAsync(Ns + "/SetPreset",
                    new XElement(Tptz + "SetPreset",
                        ProfileTokenElement(),
                        OnvifSoapClient.Text(Tptz + "PresetName", name),
                        presetToken != null ? OnvifSoapClient.Text(Tptz + "PresetToken", presetToken) : null),
                    cts.Token).ConfigureAwait(false);

                // Takes the first PresetToken child of the response; if it is missing, "" is
                // returned and saved with the name.
                var assignedToken = xml?.Elements().FirstOrDefault(e => e.Name.LocalName == "PresetToken")?.Value ?? "";

                _owner._camera.TokenHelper.SaveNameTokenPhoto(name, assignedToken);
                // Refreshing afterwards makes PTZCommands include the new preset before the token
                // is returned.
                await PopulatePresets().ConfigureAwait(false);
                return assignedToken;
            }
            catch (Exception ex) { Logger.LogException(ex, _owner._camera, "PTZAddPreset"); return ""; }
        }

        /// <summary>
        /// The device removal must succeed before the saved map changes, so a failed request leaves
        /// stored presets untouched.
        /// </summary>
        public async Task<bool> PTZDeletePreset(string presetToken)
        {
            if (_owner.Profile == null || !HasPTZ) return false;
            try
            {
                using var cts = new CancellationTokenSource(MoveTimeout);
                await _soap!.CallAsync(Ns + "/RemovePreset",
                    new XElement(Tptz + "RemovePreset",
                        ProfileTokenElement(),
                        OnvifSoapClient.Text(Tptz + "PresetToken", presetToken)),
                    cts.Token).ConfigureAwait(false);

                var map = SavedNameTokenMap.Deserialize(_owner._camera.CameraObject.settings.onvif.presetmap);
                // Removes every entry with this token, duplicates included, then writes the map
                // back to settings and schedules a save.
                map.RemoveAll(p => p.Token == presetToken);
                _owner._camera.CameraObject.settings.onvif.presetmap = SavedNameTokenMap.Serialize(map);
                Statics.SaveObjectsSchedule();
                await PopulatePresets().ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) { Logger.LogException(ex, _owner._camera, "PTZDeletePreset"); return false; }
        }
    }
}
