/*
 * Describes a fisheye lens by its center, focal length, zoom scale and angle limit, and converts
 * 3D ray directions into pixel positions on the source frame. TryProjectDirection normalizes a
 * ray, measures its angle from +Z and its azimuth, and asks ProjectThetaToRadius for the image
 * radius. It rejects rays beyond MaxTheta and rays that land off the frame. Two radius curves are
 * offered: a linear equidistant one, and a tabulated curve built once in the constructor whose
 * length is the legacy limit. CreateCentered places the center at the frame middle.
 */
using System;
using System.Drawing;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace AlmeLio.Dewarp.VirtualViewer
{
    public sealed class FisheyeModel
    {
        /// <summary>
        /// Selects how the angle maps to the radius in ProjectThetaToRadius.
        /// </summary>
        public enum Projection
        {
            Equidistant,
            LegacyCurve
        }

        // Precomputed once and capped to limit during table build.
        private readonly float[] _legacyCorrect;

        public int Width { get; }
        public int Height { get; }

        // Distortion center in the already-flipped source frame.
        public float CenterX { get; }
        public float CenterY { get; }

        // Base focal length in pixels.
        public float FocalPixels { get; }

        // Effective zoom scale, multiplied into projected radius.
        public float Scale { get; }

        // Maximum ray angle supported by the projector.
        public float MaxTheta { get; }
        public Projection ProjectionModel { get; }

        /// <summary>
        /// Width, height, focal length, scale and maxTheta must be positive or
        /// ArgumentOutOfRangeException is thrown. The center coordinates are not validated.
        /// </summary>
        public FisheyeModel(
            int width,
            int height,
            float centerX,
            float centerY,
            float focalPixels,
            float scale,
            float maxTheta = MathF.PI / 2f,
            Projection projectionModel = Projection.LegacyCurve,
            int legacyLimit = 2000)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (focalPixels <= 0f) throw new ArgumentOutOfRangeException(nameof(focalPixels));
            if (scale <= 0f) throw new ArgumentOutOfRangeException(nameof(scale));
            if (maxTheta <= 0f) throw new ArgumentOutOfRangeException(nameof(maxTheta));

            Width = width;
            Height = height;
            CenterX = centerX;
            CenterY = centerY;
            FocalPixels = focalPixels;
            Scale = scale;
            MaxTheta = maxTheta;
            ProjectionModel = projectionModel;

            // The table exists only for LegacyCurve, so Equidistant models leave it null. A limit
            // below 1 becomes 1, so the table is never empty.
            if (projectionModel == Projection.LegacyCurve)
            {
                legacyLimit = Math.Max(1, legacyLimit);
                _legacyCorrect = BuildLegacyCorrectTable(legacyLimit);
            }
        }

        /// <summary>
        /// Projects a camera ray into fisheye image space.
        /// </summary>
        public bool TryProjectDirection(Vector3 dir, out PointF pixel)
        {
            float len2 = dir.LengthSquared();
            // A near-zero ray has no direction and cannot be projected.
            if (len2 < 1e-12f)
            {
                pixel = default;
                return false;
            }

            // After normalizing, dir.Z is the cosine of the angle to the optical axis.
            dir /= MathF.Sqrt(len2);

            // Angle from optical axis (+Z in camera space).
            float theta = MathF.Acos(Clamp(dir.Z, -1f, 1f));
            // Rays farther than MaxTheta from the axis are rejected. With the default PI/2, the
            // whole front hemisphere is accepted.
            if (theta > MaxTheta)
            {
                pixel = default;
                return false;
            }

            // Azimuth in image plane.
            float phi = MathF.Atan2(dir.Y, dir.X);

            // Radius according to selected lens projection model.
            float r = ProjectThetaToRadius(theta);

            // Example with Equidistant, f = 611.15, Scale 1 and center (960, 540): a ray 45
            // degrees off-axis along +X has r of about 480 and lands at (1440, 540).
            float u = CenterX + r * MathF.Cos(phi);
            float v = CenterY + r * MathF.Sin(phi);
            // Coordinates outside [0, Width) x [0, Height) are rejected, negative ones included.
            if (!(u >= 0f && u < Width && v >= 0f && v < Height))
            {
                pixel = default;
                return false;
            }

            pixel = new PointF(u, v);
            return true;
        }

        public float ProjectThetaToRadius(float theta)
        {
            // A larger Scale shrinks the radius, so Scale 2 halves every projected distance from
            // the center.
            float invScale = 1f / Scale;

            switch (ProjectionModel)
            {
                case Projection.Equidistant:
                    // Standard fisheye: r = f * theta
                    return FocalPixels * theta * invScale;
                case Projection.LegacyCurve:
                    // Original model preserved:
                    //    r = f * sqrt(2 * (1 - 1 / sqrt(1 + i^2 * 1e-6)))
                    if (_legacyCorrect == null || _legacyCorrect.Length == 0)
                        throw new InvalidOperationException("Legacy curve table not initialized.");
                    // i = floor(theta * 1000), clamp to table range
                    int i = (int)(theta * 1000f);
                    // Each table step is one milliradian, and angles past the table end reuse the
                    // last entry. Example: theta 1.0 gives i = 1000 and a radius of about 0.765
                    // times FocalPixels over Scale.
                    if (i < 0)
                    {
                        i = 0;
                    }

                    if (i >= _legacyCorrect.Length)
                    {
                        i = _legacyCorrect.Length - 1;
                    }

                    return FocalPixels * _legacyCorrect[i] * invScale;
                default:
                    throw new NotSupportedException($"Unknown projection model: {ProjectionModel}");
            }
        }

        /// <summary>
        /// Entry 0 is 0 and entries rise with i. At i = 1000 the denominator is 2, inner is about
        /// 0.293 and the entry is about 0.765. The Max guards against a tiny negative inner from
        /// rounding.
        /// </summary>
        static float[] BuildLegacyCorrectTable(int limit)
        {
            var table = new float[limit];

            for (int i = 0; i < limit; i++)
            {
                // Match old ODFisheyeLens formula.
                float tf = i;
                float denom = 1.0f + tf * tf / 1000000f;
                float inner = 1.0f - 1.0f / MathF.Sqrt(denom);
                table[i] = MathF.Sqrt(MathF.Max(0f, inner)) * 1.4142137f;
            }

            return table;
        }

        /// <summary>
        /// Keeps Acos inside its domain when rounding pushes dir.Z slightly past ±1.
        /// </summary>
        private static float Clamp(float v, float min, float max)
            => v < min ? min : (v > max ? max : v);

        /// <summary>
        /// Convenience constructor for centered optical axis.
        /// </summary>
        public static FisheyeModel CreateCentered(int width,
            int height, float focalPixels,
            float scale, Projection projectionModel = Projection.LegacyCurve, int legacyLimit = 2000, float maxTheta = MathF.PI / 2)
        {
            // The center is the exact frame middle, so an odd width gives a half-pixel center,
            // such as 959.5 for 1919.
            return new FisheyeModel(width: width, height: height, centerX: width * 0.5f,
                centerY: height * 0.5f, focalPixels: focalPixels,
                scale: scale, maxTheta: maxTheta, projectionModel: projectionModel, legacyLimit: legacyLimit);
        }
    }
}
