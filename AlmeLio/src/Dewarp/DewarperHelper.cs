/*
 * Chooses one of four dewarpers from the camera's dewarp mode string and runs it on each frame.
 * All four stay alive, so each keeps its own lookup tables between frames. For the virtual-camera
 * mode it also parses and caches a JSON view configuration, falling back to a preset chosen by
 * virtualCameraMode. The one-argument Process first asks the active dewarper to initialise from
 * the source, then allocates a single-channel byte buffer of the size it reports and calls the
 * two-argument Process to fill it.
 */
using AlmeLio.DataConverter;
using AlmeLio.Dewarp.VirtualViewer;
using AlmeLio.FFmpeg;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;


namespace AlmeLio.Dewarp
{
    public class DewarperHelper
    {
        private Fisheye _fisheye;
        private ThreeSixty _threeSixty;
        private QuadRectilinear _quadRectilinear;
        private VirtualCameraManager _virtualCameras;
        private Camera _camera;
        private VirtualCameraConfigEntry _virtualCameraConfigEntry;
        private int _virtualCameraConfigMode = -1;
        public DewarperHelper(Camera cam)
        {
            _fisheye = new Fisheye (cam);
            _threeSixty = new ThreeSixty(cam );
            _quadRectilinear = new QuadRectilinear (cam);
            _virtualCameras = new VirtualCameraManager(cam);
            _camera = cam;
        }


        /// <summary>
        /// Holds the same strings that both switch statements match; any other mode leaves frames
        /// untouched.
        /// </summary>
        public static string[] Modes = new string[]
        {
            "FishEye",
            "360",
            "Rectilinear",
            "VirtualCameras"
        };

        public void Process(Mat source, Mat destination)
        {
            // With dewarping off the destination is left as it was; the one-argument overload
            // returns the source instead in that case.
            if (!_camera.CameraObject.dewarp.enabled)
                return;

            switch (_camera.CameraObject.dewarp.mode)
            {
                case "FishEye":
                    _fisheye.Process(source, destination);
                    break;
                case "360":
                    _threeSixty.Process(source, destination);
                    break;
                case "Rectilinear":
                    _quadRectilinear.Process(source, destination);
                    break;
                case "VirtualCameras":
                    var configStr = _camera.CameraObject.dewarp.virtualCameraConfig;
                    // The string is parsed only while no entry with Entries is cached, so once one
                    // is held, later changes to virtualCameraConfig are not re-read here.
                    if (_virtualCameraConfigEntry?.Entries == null)
                    {
                        if (!string.IsNullOrEmpty(configStr))
                        {
                            try
                            {
                                _virtualCameraConfigEntry = Json.Deserialize<VirtualCameraConfigEntry>(configStr);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex, "Parsing virtual camera dewarp configuration");
                                _virtualCameraConfigEntry = null;
                            }
                        }

                        if (_virtualCameraConfigEntry?.Entries == null)
                        {
                            // If there is no preset list either, this stays null, so parsing is
                            // tried again on the next frame.
                            _virtualCameraConfigEntry = GetDefaultVirtualCameraConfig();
                        }
                        _virtualCameraConfigMode = _camera.CameraObject.dewarp.virtualCameraMode;
                    }

                    // A changed virtualCameraMode discards whatever is cached, including a parsed
                    // custom configuration, and switches to the preset at the new index.
                    if (_camera.CameraObject.dewarp.virtualCameraMode != _virtualCameraConfigMode)
                    {
                        _virtualCameraConfigEntry = GetDefaultVirtualCameraConfig();
                        _virtualCameraConfigMode = _camera.CameraObject.dewarp.virtualCameraMode;
                    }

                    _virtualCameras.Process(source, destination, _virtualCameraConfigEntry);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Dewarps into a new picture of the dewarper's output size; with dewarping off the source
        /// comes back as it is.
        /// </summary>
        public Mat Process(Mat source)
        {
            if (!_camera.CameraObject.dewarp.enabled || Dewarper == null)
                return source;
            // Init builds or reuses the active dewarper's maps for this source and returns its
            // output size, which ToYUVSize turns into the rows and columns of the buffer allocated
            // below.
            var size = Dewarper.Init(source).ToYUVSize();
            var destination = new Mat(size.Height, size.Width, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
            Process(source, destination);
            return destination;
        }

        public IDewarper Dewarper
        {
            get
            {
                switch (_camera.CameraObject.dewarp.mode)
                {
                    case "FishEye":
                        return _fisheye;
                    case "360":
                        return _threeSixty;
                    case "Rectilinear":
                        return _quadRectilinear;
                    case "VirtualCameras":
                        return _virtualCameras;
                }
                return null;
            }
        }
        private VirtualCameraConfigEntry GetDefaultVirtualCameraConfig()
        {
            var configs = Conversions.VirtualCameraConfigEntries;
            if (configs == null || configs.Count == 0)
                return null;

            // With three presets, mode 2 picks the third, while mode 5 or -1 falls back to the
            // first.
            int index = _camera.CameraObject.dewarp.virtualCameraMode;
            if (index < 0 || index >= configs.Count)
                index = 0;

            return configs[index];
        }
    }
}
