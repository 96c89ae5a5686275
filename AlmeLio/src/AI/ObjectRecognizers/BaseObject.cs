/*
 * Holds the state shared by object recognizers: the camera, its detection settings, and the
 * controller whose Installed flag is exposed. The settings come from the constructor argument when
 * one is given, otherwise from the camera's own.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;

namespace AlmeLio.AI.ObjectRecognizers
{
    public abstract class BaseObject
    {
        protected ConfigurationData.objectsCameraObjectdetect _obj;
        protected Camera _camera;
        public ObjectController _objectController;
        public abstract string EndPoint { get; }
        public abstract string APIKey { get; }
        public abstract string Name { get; }
        public abstract string Model { get; }
        public abstract bool Available { get; }

        public BaseObject(Camera camera, ObjectController objectController, ConfigurationData.objectsCameraObjectdetect settings = null)
        {
            _camera = camera;
            _obj = settings ?? camera.CameraObject.objectdetect;
            _objectController = objectController;
        }

        public bool Installed => _objectController.Installed;

        public virtual async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
        }

        public string ModelEndpoint
        {
            get
            {
                // Reads the camera's own objectdetect settings rather than _obj, so a settings
                // override passed to the constructor does not change the endpoint; an empty value
                // falls back to /v1/vision/detection.
                var model = _camera.CameraObject.objectdetect.modelEndpoint;

                if (string.IsNullOrEmpty(model))
                {
                    return "/v1/vision/detection";
                }
                return model;
            }
        }
    }
}
