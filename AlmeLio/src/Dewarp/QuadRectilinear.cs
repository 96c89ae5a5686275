/*
 * Builds per-pixel index maps that remap a YUV 4:2:0 frame split into four quadrants, and corrects
 * each quadrant with its own copy of a radial lens curve. Init(Mat) is the entry point. It
 * measures the frame with Processing.RealSize and rebuilds the maps only when the size or the
 * camera's configured quad model changes, then reports an output size equal to the input size. The
 * private Init gets coefficients from CameraModels through GetLensParameters and tabulates a
 * radius-to-scale curve once. It then fills the Y, U and V maps in parallel, one task per
 * quadrant, and each task writes its own destination indices.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Emgu.CV;
using AlmeLio.YUVTools;
using AlmeLio.Objects;
using System.Drawing;
using System.Numerics;

namespace AlmeLio.Dewarp
{
    public class QuadRectilinear : DewarpBase, IDewarper
    {
        /// <summary>
        /// Lens coefficients keyed by quad model name. "Default" must stay present because
        /// GetLensParameters falls back to it.
        /// </summary>
        public static readonly Dictionary<string, LensParameters> CameraModels = new Dictionary<string, LensParameters>
        {
            { "Default", new LensParameters(-0.02261867, 0.01499408, 0.368175) },
            { "M3047", new LensParameters(-0.0031351, -0.00599129, 0.32334165) },
            { "M3048", new LensParameters(-0.00076086, -0.00042091, 0.30745344) },
            { "M3068", new LensParameters(-0.00076086, -0.00042091, 0.30745344) },
            { "M3057", new LensParameters(-0.01601515, 0.01786367, 0.32169502) },
            { "M3067", new LensParameters(-0.01601515, 0.01786367, 0.32169502) },
            { "M3077", new LensParameters(-0.01601515, 0.01786367, 0.32169502) },
            { "M4308", new LensParameters(0.02122631, 0.01222815, 0.23668515) }
        };

        /// <summary>
        /// Model name the current maps were built for; Init(Mat) compares against it so a config
        /// change forces a rebuild.
        /// </summary>
        private string _model;

        public QuadRectilinear(Camera camera) : base(camera)
        {
        }

        public Size Init(Mat img)
        {
            var r = Processing.RealSize(img);
            // Rebuilds only when the real size or the configured model changes; otherwise the
            // existing maps and newW/newH are reused.
            if (r.Width != _w || r.Height != _h || _camera.CameraObject.dewarp.quadmodel != _model)
            {
                _model = _camera.CameraObject.dewarp.quadmodel;
                Init(r);
            }
            return new Size(newW, newH);
        }

        private void Init(Size sz)
        {
            _w = sz.Width;
            _h = sz.Height;

            // Quadrants are half the frame each way, so 1920x1080 gives four 960x540 quadrants.
            // For odd sizes the last column or row belongs to no quadrant and keeps index 0.
            int quadrantWidth = _w >> 1;
            int quadrantHeight = _h >> 1;
            int halfW = _w >> 1;
            int halfH = _h >> 1;

            var model = GetLensParameters(_model);
            float k1 = (float)model.P1;
            float k2 = (float)model.P2;
            float k3 = (float)model.P3;

            _indexMapY = new int[_w * _h];
            _indexMapU = new int[halfW * halfH];
            _indexMapV = new int[halfW * halfH];

            // The curve is tabulated over normalized radius 0 to 1.4142135, the radius of a
            // quadrant corner at (±1, ±1), so each pixel costs one square root and one lookup.
            const int LUT_SIZE = 4096;
            float[] scaleLut = new float[LUT_SIZE];

            for (int i = 0; i < LUT_SIZE; i++)
            {
                float radius = i * 1.4142135f / (LUT_SIZE - 1);
                // Near the center atan(r)/r tends to 1, so the scale is set to 1 rather than
                // divided by a tiny radius.
                if (radius < 0.001f)
                {
                    scaleLut[i] = 1.0f;
                    continue;
                }
                float theta = MathF.Atan(radius);
                float theta2 = theta * theta;
                float theta4 = theta2 * theta2;
                float theta6 = theta4 * theta2;
                // The stored scale is the polynomial-corrected angle divided by the radius. With
                // the Default coefficients at radius 1, theta is about 0.785 and the polynomial
                // about 1.078, so the scale is about 0.85 and the sample is pulled toward the
                // quadrant center.
                float thetaPrime = theta * (1.0f + k1 * theta2 + k2 * theta4 + k3 * theta6);
                scaleLut[i] = thetaPrime / radius;
            }

            Parallel.For(0, 4, quadrant =>
            {
                // Bit 0 picks the column and bit 1 the row, so quadrants 0 to 3 are top-left,
                // top-right, bottom-left and bottom-right. For 1920x1080, quadrant 3 starts at
                // (960, 540).
                int quadrantCol = (quadrant & 1) * quadrantWidth;
                int quadrantRow = (quadrant >> 1) * quadrantHeight;

                // Quadrant center for per-region aspect ratio preservation
                float qCenterX = quadrantCol + quadrantWidth * 0.5f;
                float qCenterY = quadrantRow + quadrantHeight * 0.5f;

                float qInvW = 1.0f / quadrantWidth;
                float qInvH = 1.0f / quadrantHeight;

                for (int v = 0; v < quadrantHeight; v++)
                {
                    for (int u = 0; u < quadrantWidth; u++)
                    {
                        // u and v map to [-1, 1) across the quadrant, so the largest radius stays
                        // within the tabulated range.
                        float normalizedX = (2.0f * u * qInvW) - 1.0f;
                        float normalizedY = (2.0f * v * qInvH) - 1.0f;

                        // Math.Min on the next line keeps the index at or below LUT_SIZE - 1 when
                        // rounding at a corner reaches the table end.
                        int lutIndex = (int)(MathF.Sqrt(normalizedX * normalizedX + normalizedY * normalizedY) * (LUT_SIZE - 1) / 1.4142135f);
                        float scale = scaleLut[Math.Min(lutIndex, LUT_SIZE - 1)];

                        float xp = scale * normalizedX;
                        float yp = scale * normalizedY;

                        // Map back into this quadrant's aspect ratio
                        int perspectiveCol = (int)(qCenterX + xp * quadrantWidth * 0.5f);
                        int perspectiveRow = (int)(qCenterY + yp * quadrantHeight * 0.5f);

                        // The clamp is to the whole frame, not the quadrant. A scale above 1 can
                        // reach into a neighbouring quadrant but never outside the image.
                        perspectiveCol = Math.Max(0, Math.Min(perspectiveCol, _w - 1));
                        perspectiveRow = Math.Max(0, Math.Min(perspectiveRow, _h - 1));

                        int dstCol = quadrantCol + u;
                        int dstRow = quadrantRow + v;

                        _indexMapY[dstRow * _w + dstCol] = perspectiveRow * _w + perspectiveCol;

                        // Chroma is written once per 2x2 luma block, at its even top-left pixel,
                        // using halved source coordinates. U and V get the same index because both
                        // planes share one layout.
                        if ((dstCol & 1) == 0 && (dstRow & 1) == 0)
                        {
                            int dstUVIndex = (dstRow >> 1) * halfW + (dstCol >> 1);
                            int perspUVIndex = (perspectiveRow >> 1) * halfW + (perspectiveCol >> 1);

                            _indexMapU[dstUVIndex] = perspUVIndex;
                            _indexMapV[dstUVIndex] = perspUVIndex;
                        }
                    }
                }
            });

            // Output keeps the input size; only pixel positions change.
            newW = sz.Width;
            newH = sz.Height;
        }

        public static LensParameters GetLensParameters(string cameraModel)
        {
            // Null, empty and unknown names all fall back to "Default".
            if (string.IsNullOrEmpty(cameraModel) || !CameraModels.ContainsKey(cameraModel))
            {
                return CameraModels["Default"];
            }

            return CameraModels[cameraModel];
        }

        /// <summary>
        /// Three coefficients; the map build multiplies P1, P2 and P3 by theta to the second,
        /// fourth and sixth power.
        /// </summary>
        public class LensParameters
        {
            public double P1 { get; set; }
            public double P2 { get; set; }
            public double P3 { get; set; }

            public LensParameters(double p1, double p2, double p3)
            {
                P1 = p1;
                P2 = p2;
                P3 = p3;
            }
        }
    }
}
