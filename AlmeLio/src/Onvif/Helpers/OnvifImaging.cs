/*
 * Wraps the ONVIF imaging service for the owner's current profile video source, sending SOAP
 * requests through an OnvifSoapClient built in Init. Populate reads the focus move options once.
 * Focus picks continuous, relative or absolute mode from those options, and StopFocus only acts
 * after a continuous move was sent. LoadImagingSettings and SaveImagingSettings read and write the
 * image settings and options. Every call needs Init with a non-empty URI and a profile with a
 * video source token, otherwise it returns without a request.
 */
using AgentOnvif;
using AlmeLio.Onvif.Soap;
using AlmeLio.Utilities;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlmeLio.Onvif.Helpers
{
    internal class OnvifImaging
    {
        private readonly ONVIFDevice _owner;
        /// <summary>
        /// Null until Init gets a URI, and again after Close; HasImaging depends only on this.
        /// </summary>
        private OnvifSoapClient _soap;
        /// <summary>
        /// Cached by Populate and kept across Close and Init, so a later Populate does not fetch
        /// them again; null leaves focus unavailable.
        /// </summary>
        private MoveOptions20 _focusOptions;
        /// <summary>
        /// True only after a continuous focus move was accepted, until StopFocus or Close clears
        /// it.
        /// </summary>
        private volatile bool _focusMoveActive;
        /// <summary>
        /// Namespace for the request elements; the same string prefixes each SOAP action.
        /// </summary>
        private static readonly XNamespace Timg = Ns;
        private const string Ns = "http://www.onvif.org/ver20/imaging/wsdl";

        public OnvifImaging(ONVIFDevice owner)
        {
            _owner = owner;
        }

        public bool HasImaging => _soap != null;

        /// <summary>
        /// Disposes any earlier client first, so calling Init again replaces it; the URI passes
        /// through the owner's AdjustURI, and the client reuses the owner's credentials and
        /// timeout.
        /// </summary>
        public void Init(string imagingServiceUri)
        {
            Close();
            if (!string.IsNullOrEmpty(imagingServiceUri))
            {
                _owner.AdjustURI(ref imagingServiceUri);
                _soap = new OnvifSoapClient(new Uri(imagingServiceUri), _owner._connectionParameters.Credentials, _owner._connectionParameters.ConnectionTimeout, _owner, _owner._camera);
            }
        }

        public void Close()
        {
            _focusMoveActive = false;
            _soap?.Dispose();
            _soap = null;
        }

        public async Task Populate()
        {
            if (HasImaging)
            {
                // Load focus move options once.
                if (_owner.Profile?.videoSourceToken != null && _focusOptions == null)
                {
                    try
                    {
                        var response = await _soap.CallAsync(Ns + "/GetMoveOptions", new XElement(Timg + "GetMoveOptions", OnvifSoapClient.Text(Timg + "VideoSourceToken", _owner.Profile.videoSourceToken)), CancellationToken.None).ConfigureAwait(false);
                        // A response without MoveOptions leaves _focusOptions null, so the null
                        // check above lets a later Populate try again.
                        _focusOptions = OnvifSoapClient.Read<MoveOptions20>(response, "MoveOptions");
                        
                        if (_focusOptions == null)
                        {
                            Logger.LogMessage("Focus: camera returned no move options - focus commands will be ignored", _owner._camera);
                        }
                        else if (Statics.Conf.Logging.ONVIFDebug)
                        {
                            Logger.LogDebug($"Focus options: Continuous={(_focusOptions.Continuous == null ? "no" : $"speed {_focusOptions.Continuous.Speed?.Min}..{_focusOptions.Continuous.Speed?.Max}")}, " +
                                $"Relative={(_focusOptions.Relative != null ? "yes" : "no")}, Absolute={(_focusOptions.Absolute != null ? "yes" : "no")}", _owner._camera);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, _owner._camera);
                        // Reset so the next Populate retries the request.
                        _focusOptions = null;
                    }
                }
            }
        }

        public async Task<(ImagingSettings20 settings, ImagingOptions20 options)> LoadImagingSettings()
        {
            ImagingSettings20 settings = null;

            ImagingOptions20 imageOptions = null;
            if (!HasImaging || _owner.Profile?.videoSourceToken == null)
            {
                Logger.LogError("Imaging not supported");
                return (null, null);
            }

            // One 5-second budget covers both requests together, not each one.
            using (var defaultCancellation =
                 new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                try
                {
                    var response = await _soap.CallAsync(Ns + "/GetImagingSettings", new XElement(Timg + "GetImagingSettings", OnvifSoapClient.Text(Timg + "VideoSourceToken", _owner.Profile.videoSourceToken)), defaultCancellation.Token).ConfigureAwait(false);
                    settings = OnvifSoapClient.Read<ImagingSettings20>(response, "ImagingSettings");

                    var response2 = await _soap.CallAsync(Ns + "/GetOptions", new XElement(Timg + "GetOptions", OnvifSoapClient.Text(Timg + "VideoSourceToken", _owner.Profile.videoSourceToken)), defaultCancellation.Token).ConfigureAwait(false);
                    imageOptions = OnvifSoapClient.Read<ImagingOptions20>(response2, "ImagingOptions");

                    return (settings, imageOptions);
                }
                catch (Exception ex)
                {
                    // Any failure, including the timeout, discards both results, even settings
                    // already read.
                    Logger.LogMessage("Could not get Imaging config for Onvif Device - using defaults", _owner._camera);
                    return (null, null);
                }
            }
        }

        public async Task<bool> SaveImagingSettings(ImagingSettings20 settings)
        {
            if (!HasImaging || _owner.Profile?.videoSourceToken == null)
                return false;

            try
            {
                // ForcePersistence asks the device to keep the settings across reboots; any
                // exception gives false.
                await _soap.CallAsync(Ns + "/SetImagingSettings", new XElement(Timg + "SetImagingSettings", OnvifSoapClient.Text(Timg + "VideoSourceToken", _owner.Profile.videoSourceToken),
                    OnvifSoapClient.Dto(Timg + "ImagingSettings", settings), OnvifSoapClient.Bool(Timg + "ForcePersistence", true)), CancellationToken.None).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Could not set Imaging config for Onvif Device", _owner._camera);
                return false;
            }
        }

        /// <summary>
        /// True when Populate loaded any of the three move modes.
        /// </summary>
        public bool FocusAvailable => _focusOptions?.Relative != null || _focusOptions?.Continuous != null || _focusOptions?.Absolute != null;

        // Stops an in-progress continuous focus only; relative/absolute moves end by themselves.
        // Safe to call when idle (no-op).
        public async Task StopFocus()
        {
            // Flag cleared before the request so a failed Stop is not retried on the next call.
            if (!_focusMoveActive || !HasImaging || _owner.Profile?.videoSourceToken == null)
                return;

            _focusMoveActive = false;
            try
            {
                await _soap.CallAsync(Ns + "/Stop", new XElement(Timg + "Stop", OnvifSoapClient.Text(Timg + "VideoSourceToken", _owner.Profile.videoSourceToken)), CancellationToken.None).ConfigureAwait(false);
                if (Statics.Conf.Logging.ONVIFDebug)
                    Logger.LogDebug("Focus stop sent", _owner._camera);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _owner._camera);
            }
        }

        // Moves focus in (closer/near) or out. Uses whichever move mode the camera supports.
        public async Task Focus(bool focusIn)
        {
            if (!HasImaging || _owner.Profile?.videoSourceToken == null)
                return;

            try
            {
                // User-configured speed from 1..100, mapped to a normalized 0..1 factor and then to camera speed units.
                // This affects how fast/far the focus lens moves (continuous speed / relative distance).
                float speedFactor = Math.Clamp((_owner._camera?.CameraObject?.settings?.onvif?.focusspeed ?? 50) / 100f, 0.01f, 1f);

                var moveOptions = new FocusMove();
                // Mode order is continuous, then relative, then absolute; only the first one the
                // camera offers is sent. Example: continuous Speed.Max 1 with factor 0.5 sends 0.5
                // for in and -0.5 for out.
                if (_focusOptions?.Continuous != null)
                {
                    moveOptions.Continuous = new ContinuousFocus
                    {
                        Speed = (focusIn ? _focusOptions.Continuous.Speed.Max : -_focusOptions.Continuous.Speed.Max) * speedFactor
                    };
                }
                else if (_focusOptions?.Relative != null)
                {
                    // Distance is scaled by the factor and signed by direction; speed is always
                    // the camera maximum.
                    moveOptions.Relative = new RelativeFocus
                    {
                        Distance = (focusIn ? _focusOptions.Relative.Distance.Max : -_focusOptions.Relative.Distance.Max) * speedFactor,
                        Speed = _focusOptions.Relative.Speed.Max
                    };
                }
                else if (_focusOptions?.Absolute != null)
                {
                    // Absolute ignores the factor: focus in goes to Position.Max, out to
                    // Position.Min, at maximum speed.
                    moveOptions.Absolute = new AbsoluteFocus
                    {
                        Speed = _focusOptions.Absolute.Speed.Max,
                        Position = focusIn ? _focusOptions.Absolute.Position.Max : _focusOptions.Absolute.Position.Min
                    };
                }

                // Also covers _focusOptions being null, when Populate never loaded options.
                if (moveOptions.Continuous == null && moveOptions.Relative == null && moveOptions.Absolute == null)
                {
                    Logger.LogMessage("Focus: no usable move options (camera may only support autofocus), ignoring focus command", _owner._camera);
                    return;
                }

                if (Statics.Conf.Logging.ONVIFDebug)
                {
                    Logger.LogDebug($"Focus move ({(focusIn ? "in" : "out")}): " +
                        $"{(moveOptions.Continuous != null ? $"continuous speed {moveOptions.Continuous.Speed}" : moveOptions.Relative != null ? $"relative distance {moveOptions.Relative.Distance}" : $"absolute position {moveOptions.Absolute.Position}")}", _owner._camera);
                }

                await _soap.CallAsync(Ns + "/Move", new XElement(Timg + "Move", OnvifSoapClient.Text(Timg + "VideoSourceToken", _owner.Profile.videoSourceToken),
                    OnvifSoapClient.Dto(Timg + "Focus", moveOptions)), CancellationToken.None).ConfigureAwait(false);
                // Only continuous moves keep running on the device, so only they arm StopFocus;
                // set after the request succeeds.
                if (moveOptions.Continuous != null)
                    _focusMoveActive = true;
            }
            catch (Exception ex)
            {
                // Failures are logged with the settings message and not rethrown.
                Logger.LogMessage("Could not set Imaging config for Onvif Device", _owner._camera);
            }
        }

    }

}
