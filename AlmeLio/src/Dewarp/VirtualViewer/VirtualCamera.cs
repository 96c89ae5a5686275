/*
 * Represents one perspective view cut from a fisheye frame. The view is a rectangle of the output
 * frame (Bounds, derived from percentage coordinates) plus a pose and horizontal field of view
 * held in ConfigParams. The navigation and zoom methods only edit the pose and set IsDirty.
 * BuildLut turns the current pose into per-pixel source indices through a FisheyeModel and clears
 * IsDirty. RenderYuv420P then copies samples from a planar Y-U-V source into the view's rectangle
 * using those indices, so BuildLut must run after any pose change and before rendering.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace AlmeLio.Dewarp.VirtualViewer
{
    public sealed class VirtualCamera
    {
        /// <summary>
        /// Starts true so the first BuildLut always fills the maps.
        /// </summary>
        public bool IsDirty { get; private set; } = true;
        /// <summary>
        /// Pose and layout, edited in place by navigation; a later BuildLut reads these values.
        /// </summary>
        public VirtualCameraConfigParams ConfigParams;
        /// <summary>
        /// Rectangle defining the bounds of the camera view
        /// </summary>
        public Rectangle Bounds { get; private set; }
        /// <summary>
        /// Luma map: one source Y-plane index per view pixel, row-major over Bounds.
        /// </summary>
        internal int[] _indexMapY = Array.Empty<int>();
        /// <summary>
        /// Chroma map at half resolution in both axes, used for both the U and V planes.
        /// </summary>
        internal int[] _indexMapU = Array.Empty<int>();

        public VirtualCamera(VirtualCameraConfigParams l, Size sz)
        {
            ConfigParams = l;
            SetBounds(sz);
            IsDirty = true;
        }

        private void SetBounds(Size sz)
        {
            var r = ConfigParams;

            // Converts the percentage (0–100) grid coordinates to pixels.
            int x = (int)(r.X * Convert.ToDouble(sz.Width) / 100.0);
            int y = (int)(r.Y * Convert.ToDouble(sz.Height) / 100.0);
            int w = (int)(r.W * Convert.ToDouble(sz.Width) / 100.0);
            int h = (int)(r.H * Convert.ToDouble(sz.Height) / 100.0);

            // Clamps inside source frame.
            x = Math.Clamp(x, 0, Math.Max(0, sz.Width - 2));
            y = Math.Clamp(y, 0, Math.Max(0, sz.Height - 2));
            // Width and height are at least 2 and no more than what remains right of and below the
            // origin. For a 1920-wide frame with x = 1800 and a requested 600, w becomes 120.
            w = Math.Clamp(w, 2, Math.Max(2, sz.Width - x));
            h = Math.Clamp(h, 2, Math.Max(2, sz.Height - y));

            // Even dimensions improve YUV420p subsampling alignment.
            w &= ~1;
            h &= ~1;

            // Example on 1920x1080 with X 25, Y 10, W 33.3 and H 50: x 480, y 108, w 639 cleared
            // to 638, h 540.
            Rectangle bounds = new Rectangle(x, y, w, h);
            Bounds = bounds;
        }

        /// <summary>
        /// Digital pan.
        /// x/y are normalized screen-space deltas (typically around -0.005 to 0.005).
        /// When shift is true, x and y are combined into primary roll.
        /// </summary>
        public void DigitalNav(double x, double y, bool shift)
        {
            // A delta of 0.005 becomes half a degree of pan or roll.
            const float sensitivityDegPerUnit = 100f;

            float dx = (float)x * sensitivityDegPerUnit;
            float dy = (float)y * sensitivityDegPerUnit;

            if (!shift)
            {
                // Screen-locked pan
                ApplyScreenPan(dx, dy);
                return;
            }

            // Dominant-delta roll:
            // keep strongest delta, then drive roll with it.
            float rolldelta = (MathF.Abs(dx) > MathF.Abs(dy)) ? dx : dy;
            Roll(rolldelta);
        }

        /// <summary>
        /// Screen-space pan mapped into camera-local yaw/pitch based on current roll.
        /// dx = screen right delta, dy = screen down delta.
        /// </summary>
        public void ApplyScreenPan(float dx, float dy)
        {
            // Rotating the screen delta by the current roll makes the pan follow screen axes
            // rather than camera axes. At roll 90 degrees, a pure rightward dx becomes a pitch
            // change of -dx and no yaw.
            float rollRad = DegToRad(ConfigParams.Roll);
            float cos = MathF.Cos(rollRad);
            float sin = MathF.Sin(rollRad);

            float yawDelta = dx * cos + dy * sin;
            float pitchDelta = -dx * sin + dy * cos;
            Move(yawDelta, pitchDelta);
        }

        /// <summary>
        /// To Keep it simple we lump this all together
        /// as a singular zoom that handles both zoom/unzoom
        /// from the Digital Nav pane.
        /// </summary>
        public void DigitalZoom(double z)
        {
            // Positive z narrows the field of view (zooms in), 7 degrees per unit, kept within 5
            // to 179 degrees, since a perspective view cannot reach 180.
            ConfigParams.Fov -= 7f * (float)z;
            // Example: Fov 90 with z = 2 becomes 76.
            if (ConfigParams.Fov > 179.0f) ConfigParams.Fov = 179.0f;

            if (ConfigParams.Fov < 5.0f) ConfigParams.Fov = 5.0f;
            // Zoom always marks the view dirty, even when the clamp left Fov unchanged.
            IsDirty = true;
        }

        /// <summary>
        /// Dirty flag
        /// </summary>
        public void Invalidate() => IsDirty = true;

        /// <summary>
        /// Set Virtual Camera Pose
        /// </summary>
        public void SetPose(float yawDeg, float pitchDeg, float rollDeg, float hFovDeg)
        {
            // Uses exact float comparison. An identical pose leaves IsDirty untouched, so
            // reapplying saved poses forces no rebuild.
            if (ConfigParams.Yaw != yawDeg || ConfigParams.Pitch != pitchDeg || ConfigParams.Roll != rollDeg || ConfigParams.Fov != hFovDeg)
            {
                ConfigParams.Yaw = yawDeg;
                ConfigParams.Pitch = pitchDeg;
                ConfigParams.Roll = rollDeg;
                ConfigParams.Fov = hFovDeg;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Pan left/right( yaw) and up/down (pitch).
        /// </summary>
        public void Move(float dYaw, float dPitch)
        {
            ConfigParams.Yaw += dYaw;

            // A single ±360 correction keeps yaw within [-180, 180] for steps under 360 degrees;
            // 170 + 20 becomes -170.
            if (ConfigParams.Yaw > 180.0f) ConfigParams.Yaw -= 360.0f;
            if (ConfigParams.Yaw < -180.0f) ConfigParams.Yaw += 360.0f;

            ConfigParams.Pitch += dPitch;
            // Pitch is limited to ±85 degrees, short of looking straight up or down.
            ConfigParams.Pitch = Math.Clamp(ConfigParams.Pitch, -85.0f, 85.0f);

            if (dYaw != 0f || dPitch != 0f)
                IsDirty = true;
        }

        /// <summary>
        /// Roll
        /// </summary>
        public void Roll(float dRoll)
        {
            ConfigParams.Roll += dRoll;

            // Same single-step wrap as yaw: -175 - 10 becomes 175.
            if (ConfigParams.Roll > 180.0f) ConfigParams.Roll -= 360.0f;
            if (ConfigParams.Roll < -180.0f) ConfigParams.Roll += 360.0f;

            if (dRoll != 0f)
                IsDirty = true;
        }

        /// <summary>
        /// Build LUT from fisheye -> perspective.
        /// Stores source index into already-flipped source image.
        /// </summary>
        public void BuildLut(FisheyeModel model, int srcW, int srcH)
        {
            // Bounds are recomputed against the given size on every call, so the map sizes below
            // match the rectangle rendering later checks.
            SetBounds(new Size(srcW, srcH));

            // Skips the rebuild when the pose is unchanged and the map still matches the rectangle
            // size.
            if (!IsDirty && this._indexMapY.Length == Bounds.Width * Bounds.Height)
                return;

            int dstW = this.Bounds.Width;
            int dstH = this.Bounds.Height;

            if (dstW <= 0 || dstH <= 0)
                throw new InvalidOperationException("Invalid view bounds.");

            int halfW = dstW >> 1;
            int halfH = dstH >> 1;

            this._indexMapY = new int[dstW * dstH];
            this._indexMapU = new int[Math.Max(1, halfW * halfH)];

            float yaw = DegToRad(this.ConfigParams.Yaw);
            float pitch = DegToRad(this.ConfigParams.Pitch);
            float roll = DegToRad(this.ConfigParams.Roll);

            // Combines yaw about Y, pitch about X and roll about Z into one rotation that is
            // applied to every view ray.
            var rot = System.Numerics.Matrix4x4.CreateFromYawPitchRoll(yaw, pitch, roll);

            // halfFovX is the tangent of half the horizontal field, the image-plane half width at
            // unit depth; Fov 90 gives 1. Dividing by the aspect keeps pixels square, so a 640x480
            // view then has halfFovY 0.75.
            float halfFovX = MathF.Tan(DegToRad(this.ConfigParams.Fov) * 0.5f);
            float aspect = (float)dstW / dstH;
            float halfFovY = halfFovX / aspect;

            int halfSrcW = srcW >> 1;
            int halfSrcH = srcH >> 1;

            // Y map: one source index per Y sample
            for (int y = 0; y < dstH; y++)
            {
                // Samples at pixel centers. ny runs from near +1 on the top row to near -1 on the
                // bottom, so image up is +Y before the flip.
                float ny = 1.0f - ((y + 0.5f) / dstH) * 2.0f;

                for (int x = 0; x < dstW; x++)
                {
                    float nx = ((x + 0.5f) / dstW) * 2.0f - 1.0f;

                    // Each pixel becomes a ray through the unit-depth image plane, rotated by the
                    // pose into the fisheye camera frame.
                    var ray = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(nx * halfFovX, ny * halfFovY, 1.0f));
                    var camRay = System.Numerics.Vector3.TransformNormal(ray, rot);

                    // Flip Y once in LUT build, not per pixel in render
                    var srcRay = new System.Numerics.Vector3(camRay.X, -camRay.Y, camRay.Z);

                    int idx = y * dstW + x;

                    // Rays past the lens limit or off the frame fall back to index 0, so those
                    // pixels copy the first source sample.
                    if (model.TryProjectDirection(srcRay, out var srcFull))
                    {
                        // Truncation picks the pixel containing the projected point; the row-major
                        // index is sy * srcW + sx.
                        int sx = Clamp((int)srcFull.X, 0, srcW - 1);
                        int sy = Clamp((int)srcFull.Y, 0, srcH - 1);
                        this._indexMapY[idx] = sy * srcW + sx;
                    }
                    else
                    {
                        this._indexMapY[idx] = 0;
                    }
                }
            }

            // UV map: one shared index per 2x2 chroma footprint
            for (int y = 0; y < halfH; y++)
            {
                // Each chroma sample uses the ray through the top-left luma pixel center of its
                // 2x2 block, not the block center.
                float ny = 1.0f - (((y << 1) + 0.5f) / dstH) * 2.0f;

                for (int x = 0; x < halfW; x++)
                {
                    float nx = (((x << 1) + 0.5f) / dstW) * 2.0f - 1.0f;

                    var ray = System.Numerics.Vector3.Normalize(
                        new System.Numerics.Vector3(nx * halfFovX, ny * halfFovY, 1.0f));
                    var camRay = System.Numerics.Vector3.TransformNormal(ray, rot);
                    var srcRay = new System.Numerics.Vector3(camRay.X, -camRay.Y, camRay.Z);

                    int idx = y * halfW + x;

                    if (model.TryProjectDirection(srcRay, out var srcFull))
                    {
                        // The full-resolution position is halved to address the quarter-size
                        // chroma planes, whose row stride is halfSrcW.
                        int sx = Clamp((int)srcFull.X >> 1, 0, halfSrcW - 1);
                        int sy = Clamp((int)srcFull.Y >> 1, 0, halfSrcH - 1);
                        this._indexMapU[idx] = sy * halfSrcW + sx;
                    }
                    else
                    {
                        this._indexMapU[idx] = 0;
                    }
                }
            }

            // Both maps now match ConfigParams and Bounds.
            this.IsDirty = false;
        }

        /// <summary>
        /// Expects planar YUV 4:2:0 buffers laid out Y, then U, then V, each chroma plane a quarter
        /// of the luma plane.
        /// </summary>
        public unsafe void RenderYuv420P(
            byte* srcBase, int srcW, int srcH,
            byte* dstBase, int dstW, int dstH)
        {
            // Null pointers or any size of 1 or less make the call a silent no-op.
            if (srcBase == null || dstBase == null || srcW <= 1 || srcH <= 1 || dstW <= 1 || dstH <= 1)
                return;

            int srcPlane = srcW * srcH;
            int srcUvPlane = srcPlane / 4;

            byte* sY = srcBase;
            byte* sU = srcBase + srcPlane;
            byte* sV = srcBase + srcPlane + srcUvPlane;

            int dstPlane = dstW * dstH;
            int dstUvPlane = dstPlane / 4;

            byte* dY = dstBase;
            byte* dU = dstBase + dstPlane;
            byte* dV = dstBase + dstPlane + dstUvPlane;

            int vw = Bounds.Width;
            int vh = Bounds.Height;
            // A rectangle that does not fit inside the destination is skipped, and nothing is
            // written.
            if (Bounds.X < 0 || Bounds.Y < 0 || vw <= 0 || vh <= 0 || Bounds.Right > dstW || Bounds.Bottom > dstH)
                return;
            // A map of the wrong size means BuildLut has not run for the current bounds, so
            // rendering throws.
            if (_indexMapY.Length != vw * vh)
                throw new InvalidOperationException("LUT not built (Y map mismatch).");
            fixed (int* mapY = _indexMapY)
            {
                for (int y = 0; y < vh; y++)
                {
                    // Each destination row starts at the view's offset in the full frame. It is
                    // handed to YuvGather.ProcessPlane with the source plane and the map row of vw
                    // entries.
                    byte* dRow = dY + ((Bounds.Y + y) * dstW) + Bounds.X;

                    int* mY = mapY + (y * vw);

                    YuvGather.ProcessPlane(dRow, sY, mY, vw);
                }
            }

            // One UV sample per 2x2 luma footprint
            int dstHalfW = dstW >> 1;
            int viewHalfW = vw >> 1;
            int viewHalfH = vh >> 1;

            if (_indexMapU.Length != Math.Max(1, viewHalfW * viewHalfH))
                throw new InvalidOperationException("LUT not built (UV map mismatch).");

            // Chroma offsets are the luma offsets halved; an odd X or Y rounds down to the
            // containing chroma block.
            int uvX = Bounds.X >> 1;
            int uvY = Bounds.Y >> 1;

            fixed (int* mapUV = _indexMapU)
            {
                for (int y = 0; y < viewHalfH; y++)
                {
                    byte* dRowU = dU + ((uvY + y) * dstHalfW) + uvX;
                    byte* dRowV = dV + ((uvY + y) * dstHalfW) + uvX;

                    int* mapRowUV = mapUV + (y * viewHalfW);

                    // U and V use the same map row because both chroma planes share one layout.
                    YuvGather.ProcessPlane(dRowU, sU, mapRowUV, viewHalfW);
                    YuvGather.ProcessPlane(dRowV, sV, mapRowUV, viewHalfW);
                }
            }
        }

        static float DegToRad(float deg) => deg * (MathF.PI / 180.0f);

        private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
    }
}
