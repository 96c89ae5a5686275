/*
 * Drives a set of virtual perspective views over one fisheye camera frame and acts as the
 * IDewarper for that mode. Process is the render path: when the passed layout object changes it
 * rebuilds the views, then calls EnsureLuts to rebuild maps for dirty views, and has each view
 * render into the output. Navigation and zoom calls find a view from screen percentages, change
 * its pose and record the interaction time. EnsureLuts uses that time to debounce writing the
 * poses back to the camera's dewarp config as JSON. Shared state is guarded by _lock, and Init
 * must build the fisheye model before Process runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using AlmeLio.YUVTools;
using Emgu.CV;

namespace AlmeLio.Dewarp.VirtualViewer
{
    public sealed class VirtualCameraManager : IDewarper
    {
        /// <summary>
        /// Lens model built in Init and shared by every view's BuildLut.
        /// </summary>
        FisheyeModel _model;
        /// <summary>
        /// Index of the view last hit by a positional nav or zoom. The position-less zoom and
        /// MovePTZ act on this view.
        /// </summary>
        int SelectedViewIndex;
        int _srcW;
        int _srcH;
        private const int ConfigSaveDebounceMs = 500;
        Objects.Camera _camera;
        List<VirtualCamera> _views = new List<VirtualCamera>();
        readonly Lock _lock = new Lock();
        /// <summary>
        /// Time of the last pose change. It starts at MinValue, so a pending save can run at once.
        /// </summary>
        DateTime _lastInteractionUtc = DateTime.MinValue;
        VirtualCameraConfigurator _virtualCameraConfigurator;
        /// <summary>
        /// Set when any map was rebuilt; cleared once the poses are written to the camera config.
        /// </summary>
        bool _configPending;
        /// <summary>
        /// Frame size seen by the last Init; a matching size skips rebuilding the model.
        /// </summary>
        Size _initSize = Size.Empty;

        /// <summary>
        /// Virtual camera manager
        /// </summary>
        public VirtualCameraManager(Objects.Camera camera)
        {
            _camera = camera;
        }

        public bool SupportsPTZ => true;

        public void DigitalNav(double x, double y, double xpc, double ypc, bool shift)
        {
            using var scope = _lock.EnterScope();

            if (_virtualCameraConfigurator == null)
                return;

            if (_views.Count == 0)
                return;

            // The configurator resolves screen percentages to a view index. A negative or
            // out-of-range index ignores the gesture.
            SelectedViewIndex = _virtualCameraConfigurator.GetSelectedViewIndex(xpc, ypc);

            if (SelectedViewIndex < 0 || SelectedViewIndex >= _views.Count)
                return;

            // Recording the time delays the config save in EnsureLuts until input pauses.
            _lastInteractionUtc = DateTime.UtcNow;
            _views[SelectedViewIndex].DigitalNav(x, y, shift);
        }

        public void DigitalZoom(double xpc, double ypc, double z)
        {
            using var scope = _lock.EnterScope();
            if (_virtualCameraConfigurator == null)
                return;

            if (_views.Count == 0)
                return;

            SelectedViewIndex = _virtualCameraConfigurator.GetSelectedViewIndex(xpc, ypc);

            if (SelectedViewIndex < 0 || SelectedViewIndex >= _views.Count)
                return;

            _lastInteractionUtc = DateTime.UtcNow;
            _views[SelectedViewIndex].DigitalZoom(z);
        }

        public void DigitalZoom(double z)
        {
            using var scope = _lock.EnterScope();
            if (SelectedViewIndex < 0 || SelectedViewIndex >= _views.Count)
                return;
            _lastInteractionUtc = DateTime.UtcNow;
            _views[SelectedViewIndex].DigitalZoom(z);
        }

        /// <summary>
        /// Virtual Camera PTZ Pan
        /// </summary>
        public void MovePTZ(float angleRad, float speed)
        {
            using var scope = _lock.EnterScope();
            if (SelectedViewIndex < 0 || SelectedViewIndex >= _views.Count)
                return;

            // The negated cosine and sine turn a direction angle into a screen delta; angle 0 at
            // speed 1 gives dx = -1 and dy = 0.
            float dx = -MathF.Cos(angleRad) * speed;
            float dy = -MathF.Sin(angleRad) * speed;
            _lastInteractionUtc = DateTime.UtcNow;
            _views[SelectedViewIndex].ApplyScreenPan(dx, dy);
        }

        public VirtualCameraConfigParams[] GetPose()
        {
            // Returns field-by-field copies, so callers do not share the live pose objects;
            // returns null when no views exist.
            var scope = _lock.EnterScope();
            try
            {
                if (_views.Count == 0)
                    return null;

                var poses = new VirtualCameraConfigParams[_views.Count];

                for (int i = 0; i < _views.Count; i++)
                {
                    var cfg = _views[i].ConfigParams;

                    poses[i] = new VirtualCameraConfigParams
                    {
                        X = cfg.X,
                        Y = cfg.Y,
                        W = cfg.W,
                        H = cfg.H,
                        Yaw = cfg.Yaw,
                        Pitch = cfg.Pitch,
                        Roll = cfg.Roll,
                        Fov = cfg.Fov
                    };
                }

                return poses;
            }
            finally
            {
                scope.Dispose();
            }
        }

        public bool ApplyPose(VirtualCameraConfigParams[] poses)
        {
            if (poses == null || poses.Length == 0)
                return false;

            var scope = _lock.EnterScope();
            try
            {
                if (_views.Count == 0)
                    return false;

                // Match by index since GetPose/ApplyPose should round-trip through the current layout
                int count = Math.Min(poses.Length, _views.Count);

                // Poses beyond the view count, or views beyond the pose count, are ignored. Null
                // entries leave that view as is.
                for (int i = 0; i < count; i++)
                {
                    var p = poses[i];
                    if (p == null) continue;

                    _views[i].SetPose(
                        yawDeg: p.Yaw,
                        pitchDeg: p.Pitch,
                        rollDeg: p.Roll,
                        hFovDeg: p.Fov
                    );
                }

                // Counts as an interaction, so the resulting save waits for the debounce window.
                _lastInteractionUtc = DateTime.UtcNow;
                return true;
            }
            finally
            {
                scope.Dispose();
            }
        }

        public Size Init(Mat img)
        {
            var scope = _lock.EnterScope();
            try
            {
                Size realSize = Processing.RealSize(img);
                Size imgSz = img.Size;
                // Compares the Mat's own Size, not the real size, so only a change in buffer
                // dimensions rebuilds the model.
                if(imgSz.Equals(_initSize))
                    return realSize;
                _initSize = img.Size;
                // Puts a 90-degree ray at half the width: the width is halved as an integer first,
                // then divided by PI/2. A 1920-wide frame gives about 611.15 pixels.
                float f = realSize.Width / 2 / (MathF.PI / 2f);

                _model = FisheyeModel.CreateCentered(
                    width: realSize.Width,
                    height: realSize.Height,
                    focalPixels: f,
                    scale: 1f,
                    FisheyeModel.Projection.Equidistant,
                    legacyLimit: _camera.CameraObject.dewarp.limit,
                    maxTheta: MathF.PI / 2f);
                return realSize;
            }
            finally
            {
                scope.Dispose();
            }
        }

        /// <summary>
        /// A source-size change invalidates every view before the dirty scan, so all maps are
        /// rebuilt for the new size.
        /// </summary>
        private void EnsureLuts(int srcW, int srcH)
        {
            if (_srcW != srcW || _srcH != srcH)
            {
                _srcW = srcW;
                _srcH = srcH;
                foreach (VirtualCamera v in _views)
                {
                    v.Invalidate();
                }
            }
            foreach (var cam in _views)
            {
                if (cam.IsDirty)
                {
                    cam.BuildLut(_model, srcW, srcH);
                    _configPending = true;
                }
            }

            if (_configPending)
            {
                var ms = (DateTime.UtcNow - _lastInteractionUtc).TotalMilliseconds;
                // Saves only after 500 ms without interaction. Otherwise the pending flag stays
                // set and a later call tries again.
                if (ms > ConfigSaveDebounceMs)
                {
                    VirtualCameraConfigEntry entry = new VirtualCameraConfigEntry
                    {
                        Name = "custom"
                    };

                    List<VirtualCameraConfigParams> paramList = new List<VirtualCameraConfigParams>(_views.Count);
                    foreach (VirtualCamera v in _views)
                    {
                        paramList.Add(v.ConfigParams);
                    }

                    entry.Entries = paramList.ToArray();
                    // The views' ConfigParams are serialized as one entry named "custom",
                    // replacing the camera's stored virtual camera config string.
                    _camera.CameraObject.dewarp.virtualCameraConfig = JsonSerializer.Serialize(entry);
                    _configPending = false;
                }
            }
        }

        public unsafe void Process(Mat fisheye, Mat output)
        {
            // intentionally empty – configured path is used
        }

        public unsafe void Process(Mat fisheye, Mat output, VirtualCameraConfigEntry configEntry)
        {
            // A missing frame or an empty layout skips the frame.
            if (fisheye == null || output == null || configEntry?.Entries == null || configEntry.Entries.Length == 0)
                return;

            var srcSz = Processing.RealSize(fisheye);
            var dstSz = Processing.RealSize(output);
            if (srcSz.Width <= 1 || srcSz.Height <= 1 || dstSz.Width <= 1 || dstSz.Height <= 1)
                return;
            // Views are placed in a destination the size of the source, so an output smaller than
            // the source is skipped.
            if (dstSz.Width < srcSz.Width || dstSz.Height < srcSz.Height)
                return;

            using var scope = _lock.EnterScope();

            // Reference comparison: a different configEntry object, even with equal contents,
            // replaces the configurator and the whole view list.
            if (_virtualCameraConfigurator == null || (object)_virtualCameraConfigurator.Layout != (object)configEntry)
            {
                _virtualCameraConfigurator = new VirtualCameraConfigurator(configEntry);
                _views = _virtualCameraConfigurator.ConfigureLayout(srcSz);
            }

            int srcW = srcSz.Width;
            int srcH = srcSz.Height;

            EnsureLuts(srcW, srcH);

            byte* src = (byte*)fisheye.DataPointer;
            byte* dst = (byte*)output.DataPointer;

            foreach (var cam in _views)
            {
                // The source dimensions are passed as the destination size, so each view writes
                // its rectangle using the source row stride.
                cam.RenderYuv420P(src, srcW, srcH, dst, dstW: srcW, dstH: srcH);
            }
        }
    }
}
