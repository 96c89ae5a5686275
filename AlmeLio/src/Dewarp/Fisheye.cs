/*
 * Builds a radial remap of a frame at its own size. Each output pixel samples the source along the
 * same direction from the centre, at a distance taken from a correction table driven by the
 * camera's focal length, limit and scale settings. Tables are rebuilt only when the frame size or
 * one of those settings changes, and DewarpBase.Process applies them to each plane.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.YUVTools;
using Emgu.CV;

namespace AlmeLio.Dewarp
{
    public class Fisheye : DewarpBase, IDewarper
    {
        double _aFocalLinPixels;
        int _limit;
        double _scale;

        public Fisheye(Camera camera) : base(camera) {}

        public Size Init(Mat img)
        {

            var imgSz = Processing.RealSize(img);

            var aFocalLinPixels = (double)_camera.CameraObject.dewarp.focallength;
            // This is clamped to 1 just as the private Init clamps it, so comparing it with the
            // stored _limit does not trigger a rebuild on every frame.
            var limit = Math.Max(1,_camera.CameraObject.dewarp.limit);
            // The setting is in tenths, so a stored scale of 10 gives 1.0.
            var scale = Convert.ToDouble(_camera.CameraObject.dewarp.scale) / 10.0;
            
            if (imgSz.Width != _w || imgSz.Height != _h 
                || _aFocalLinPixels != aFocalLinPixels 
                || _limit != limit
                || _scale != scale)
            { 
                Init(imgSz);
            }
            return imgSz;
        }
        private void Init(Size sz)
        {
            _aFocalLinPixels = (double)_camera.CameraObject.dewarp.focallength;
            _limit = _camera.CameraObject.dewarp.limit;
            _scale = Convert.ToDouble(_camera.CameraObject.dewarp.scale) / 10.0;

            int offsetx = sz.Width >> 1;
            int offsety = sz.Height >> 1;

            _limit = Math.Max(1,_limit); 

            _w = sz.Width;
            _h = sz.Height;
            int halfW = _w >> 1;
            int halfH = _h >> 1;


            // Precompute the lookup table for the radial correction
            var correct = new float[_limit];
            float aFocalLinPixels_f = (float)_aFocalLinPixels;
            float scale_f = (float)_scale;
            

            // Precompute lookup table for radial correction factor
            for (int i = 0; i < _limit; i++)
            {
                // Each table step is a thousandth of the focal length, matching rIndex below; i =
                // 1000, where the radius equals the focal length, gives sqrt(1 - 1/sqrt(2)) times
                // roughly √2, about 0.765.
                correct[i] =MathF.Sqrt(1 - 1 / MathF.Sqrt(1 + (float)i * i / 1e6f)) * 1.4142137f;
            }

            _indexMapY = new int[_w * _h];
            _indexMapU = new int[halfW * halfH];
            _indexMapV = new int[halfW * halfH];

            Parallel.For(0, _h, j =>
            {
                for (int i = 0; i < _w; i++)
                {
                    int xc = i - offsetx;
                    int yc = j - offsety;
                    float r = MathF.Sqrt(xc * xc + yc * yc);
                    // Radii past the table clamp to its last entry; with a focal length of 500, a
                    // pixel 250 from the centre gives rIndex 500.
                    int rIndex = (int)(r / aFocalLinPixels_f * 1000);
                    if (rIndex >= _limit)
                        rIndex = _limit - 1;

                    // This is the source distance from the centre: the focal length times the
                    // table value, divided by scale, so a larger scale samples nearer the centre.
                    float factor = aFocalLinPixels_f * correct[rIndex] / scale_f;
                    int xs, ys;
                    if (r > 0.0f)
                    {
                        float xcrn = xc / r * factor;
                        float ycrn = yc / r * factor;
                        xs = (int)(offsetx + xcrn);
                        ys = (int)(offsety + ycrn);
                    }
                    else
                    {
                        xs = offsetx;
                        ys = offsety;
                    }

                    // Clamp once
                    xs = Math.Max(0, Math.Min(xs, _w - 1));
                    ys = Math.Max(0, Math.Min(ys, _h - 1));

                    _indexMapY[j * _w + i] = ys * _w + xs;

                    // Precompute the index for U and V if both i and j are even
                    if ((i & 1) == 0 && (j & 1) == 0)
                    {
                        int uvIndex = (j >> 1) * halfW + (i >> 1);
                        // Chroma is half resolution, so the source coordinates of an even output
                        // pixel are halved; U and V share one index because both planes have the
                        // same layout.
                        int uvXs = (ys >> 1) * halfW + (xs >> 1);
                        _indexMapU[uvIndex] = uvXs;
                        _indexMapV[uvIndex] = uvXs;
                    }
                }
            });
            newW = sz.Width;
            newH = sz.Height;
        }
    }
}
