/*
 * Remaps a planar YUV 4:2:0 frame through precomputed index tables. A derived dewarper fills
 * _indexMapY/U/V, newW/newH and _w/_h, and Process then copies each output byte from the source
 * offset that its table entry names. The three plane copies run in parallel as delegates built
 * once in the constructor. They read the current pointers and plane sizes from shared fields, so
 * Process sets those fields first and holds a lock so that two frames never overwrite each other's
 * pointers. Source and target each hold a full Y plane followed by quarter-size U and V planes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects;
using Emgu.CV;
using AlmeLio.YUVTools;
using System.Diagnostics;

namespace AlmeLio.Dewarp
{
    public abstract class DewarpBase
    {
        /// <summary>
        /// Each entry is the source Y-plane offset for the output pixel at that position; the U and
        /// V tables do the same within the source chroma planes.
        /// </summary>
        internal int[] _indexMapY;
        internal int[] _indexMapU;
        internal int[] _indexMapV;

        internal int newW;
        internal int newH;
        internal readonly Camera _camera;

        internal Action _yPlaneAction;
        internal Action _uPlaneAction;
        internal Action _vPlaneAction;
        internal unsafe byte* _currentSource;
        internal unsafe byte* _currentTarget;
        internal int _yPlaneSize;
        internal int _uvPlaneSize;
        internal int _sourceYPlaneSize;
        internal int _w = -1;
        internal int _h = -1;

        public DewarpBase(Camera camera)
        {
            _camera = camera;
            SetupProcessingActions();
        }

        public bool SupportsPTZ =>  false;

        public void MovePTZ(float angle, float speed) 
        {

        }

        public void DigitalNav(double x, double y, double xpc, double ypc, bool shift) { }
        public void DigitalZoom(double xpc, double ypc, double zoomFactor) { }
        public void DigitalZoom(double zoomFactor) { }

        /// <summary>
        /// Each lambda pins its map field when it runs, so a table that a later re-initialisation
        /// replaces is used from the next frame on.
        /// </summary>
        protected virtual unsafe void SetupProcessingActions()
        {
            _yPlaneAction = () =>
            {
                fixed (int* pIndexMap = _indexMapY)
                {
                    ProcessPlaneFallback(_currentTarget, _currentSource, pIndexMap, _yPlaneSize, 0);
                }
            };

            _uPlaneAction = () =>
            {
                fixed (int* pIndexMap = _indexMapU)
                {
                    ProcessPlaneFallback(_currentTarget + _yPlaneSize, _currentSource + _sourceYPlaneSize, pIndexMap, _uvPlaneSize, 0);
                }
            };

            _vPlaneAction = () =>
            {
                fixed (int* pIndexMap = _indexMapV)
                {
                    // The source V plane follows the U plane, which is a quarter of the Y plane;
                    // for a 640x480 source, Y is 307200 bytes and U is 76800, so V starts at
                    // 384000.
                    ProcessPlaneFallback(_currentTarget + _yPlaneSize + _uvPlaneSize, _currentSource + _sourceYPlaneSize + (_sourceYPlaneSize / 4), pIndexMap, _uvPlaneSize, 0);
                }
            };
        }
        private readonly Lock _lock = new();
        public unsafe void Process(Mat image, Mat destination)
        {
            using(_lock.EnterScope())
            {

                _currentSource = (byte*)image.DataPointer;
                _currentTarget = (byte*)destination.DataPointer;
                _yPlaneSize = newW * newH;
                _uvPlaneSize = _yPlaneSize / 4;
                _sourceYPlaneSize = _w * _h;

                System.Threading.Tasks.Parallel.Invoke(_yPlaneAction, _uPlaneAction, _vPlaneAction);

            }
        }

        internal unsafe void ProcessPlaneFallback(byte* target, byte* source, int* map, int planeSize, int sourceOffset)
        {
            for (int i = 0; i < planeSize; i++)
            {
                target[i] = source[sourceOffset + map[i]];
            }
        }
    }
}
