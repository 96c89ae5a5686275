using AlmeLio.Onvif;
using AlmeLio.PTZController;
using AlmeLio.Utilities;

namespace AlmeLio.Objects;

/// <summary>
/// The camera's ONVIF device and PTZ controller, both made on first use from the settings.
/// </summary>
public partial class Camera
{
    private readonly System.Threading.Lock _deviceLock = new();
    private ONVIFDevice _onvifDevice;
    private PTZ _ptz;

    /// <summary>
    /// The ONVIF device at the configured device service address, or null when none is set.
    /// </summary>
    public ONVIFDevice OnvifDevice
    {
        get
        {
            var s = CameraObject.settings;
            if (string.IsNullOrEmpty(s.onvifident))
                return null;
            using (_deviceLock.EnterScope())
            {
                if (_onvifDevice == null)
                {
                    _onvifDevice = new ONVIFDevice(s.onvifident, s.login, s.password, s.onvif.rtspport, s.onvif.httpport, s.onvif.timeout)
                    {
                        _camera = this
                    };
                }
                return _onvifDevice;
            }
        }
    }

    public PTZ PTZ
    {
        get
        {
            using (_deviceLock.EnterScope())
                return _ptz ??= new PTZ(this);
        }
    }

    /// <summary>
    /// True when the detector takes its motion from the device's ONVIF events.
    /// </summary>
    public bool UsesONVIFEvents() => IsEnabled && string.Equals(CameraObject.detector.type, "onvif", StringComparison.OrdinalIgnoreCase);

    partial void ClosePTZ()
    {
        using (_deviceLock.EnterScope())
        {
            try
            {
                // Closes the provider's socket or serial port.
                _ptz?.Reset();
                _onvifDevice?.Close();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, this, "ClosePTZ", false);
            }
            _onvifDevice = null;
            _ptz = null;
        }
    }
}
