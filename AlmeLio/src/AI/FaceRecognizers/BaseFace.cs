/*
 * Abstract base for face recognizers: it stores the camera, that camera's face settings and the
 * face controller, and leaves naming, availability and face-list management to subclasses.
 */
using AlmeLio.Objects;
using Emgu.CV;
using System;
using System.Threading.Tasks;

namespace AlmeLio.AI.FaceRecognizers
{
    public abstract class BaseFace : IFaceRecognizer
    {
        protected ConfigurationData.objectsCameraFace _obj;
        protected Camera _camera;
        public FaceController _faceController;

        public BaseFace(Camera camera, FaceController faceController)
        {
            _camera = camera;
            // The face settings are read from the camera once, when the recognizer is built.
            _obj = camera.CameraObject.face;
            this._faceController = faceController;
        }

        public abstract string EndPoint
        {
            get;
        }
        public abstract string APIKey
        {
            get;
        }
        public abstract string Name
        {
            get;
        }
        public abstract string Model
        {
            get;
        }
        /// <summary>
        /// Delegates to the face controller, so every subclass reports the same value.
        /// </summary>
        public bool Installed
        {
            get { return _faceController.Installed; }
        }
        public abstract bool Available
        {
            get;
        } 
        public abstract Task<string> RegisterFace(string name, string userid, byte[] jpeg, System.Threading.CancellationToken ct = default);
        public abstract Task<string> DeleteFace(string userid, System.Threading.CancellationToken ct = default);
        public abstract Task<System.Collections.Generic.List<FaceDetail>> ListFaces(System.Threading.CancellationToken ct = default);
        /// <summary>
        /// The default ignores the frame; subclasses that recognize faces override it.
        /// </summary>
        public virtual async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
        }
    }
}
