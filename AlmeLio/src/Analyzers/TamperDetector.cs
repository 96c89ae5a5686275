using AlmeLio.Objects;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static System.Collections.Specialized.BitVector32;

namespace AlmeLio.Analyzers
{
    /// <summary>
    /// Holds per-instance state (the frame counter and the queues), so calls on one instance must
    /// not overlap.
    /// </summary>
    class TamperDetector
    {
        // =========================================================================
        // BASELINE THRESHOLDS (Absolute Minimums — used before auto-calibration establishes 10 history samples)
        // =========================================================================
        private const double absUniformityStdDev = 10.0;      // Below this StdDev & no edges = Blank (black/white wall or dark background blanking)
        private const double absEdgeDensityThreshold = 0.012;  // Pixel percentage considered to have texture/edges (1.2%)
        private const double absBrightnessBright = 220.0;      // Bright milky wall threshold
        private const double absBlurVarianceThreshold = 20.0;  // Blur variance limit
        
        // Dim Obstruction / Lens Blanking Threshold
        private const double dimObstructionBrightness = 70.0; // Mean intensity takes as dim obstructed/tampered if under 70
        private const double dimObstructionStdDev = 30.0;     // Standard deviation shrinking closely below this

        // =========================================================================
        // AUTO-CALIBRATED RELATIVE THRESHOLDS (Dynamic to Scene Context)
        // =========================================================================
        private const double relStdDevRatio = 0.30;            // Current StdDev < 30% of night/activity baseline = Obstructed
        private const double relEdgeRatio = 0.25;              // Current Edges < 25% of scene edges = Obstructed
        private const double relBlurRatio = 0.25;              // Current Blur < 25% of scene blur = Defocused/Covered

        // Meaningful scene activity levels to populate baselines:
        // We only add samples to historical baseline history if scene has natural complexity or active daylight activity.
        private const double baselineMeaningfulStdDev = 25.0;
        private const double baselineMeaningfulEdges = 0.025;
        private const double baselineMeaningfulBlur = 60.0;    // Scene blur threshold required to contribute to blur baseline

        // Temporal averaging windows & healthy baseline collection parameters:
        private const int baselineWindowSize = 30;             // last 30 minutes (30 samples at 1 minute intervals)
        private const int baselineMinSamples = 10;             // Require at least 10 samples before activating relative mode

        // Temporal averaging window for live obstruction/tamper detection:
        // Requires 4 consecutive tampered frames (approx 2 seconds at 2 FPS) to eliminate single-frame noise snaps
        private int currentConsecutiveTamperFrames = 0;
        private readonly int requiredConsecutiveTamperFrames = 4;

        // Camera instance
        private Camera _cam;

        // Historical activity queues to calculate rolling averages
        private readonly Queue<double> _stdDevHistory = new Queue<double>();
        private readonly Queue<double> _edgeHistory = new Queue<double>();
        private readonly Queue<double> _blurHistory = new Queue<double>();

        public TamperDetector(Camera cam)
        {
            _cam = cam;
        }

        private const double baselineHealthyStdDev = 20.0;     // Scene complexity / natural activity > 20.0 = healthy scene
        private const double baselineHealthyEdges = 0.015;     // Scene edges / texture > 1.5% = healthy scene

        public bool Check(Mat frame)
        {
            // Null or empty frames return false without touching the frame counter or the history.
            if (frame == null || frame.IsEmpty) return false;
            if (Detect(frame))
            {
                // Reached only on the frame that completes a run of 4; _cam must be non-null here.
                _cam.DoAlert("covered");
                return true;
            }
            return false;
        }

        // Helper: Calculate percentage of edge pixels using Canny edge detection
        private double CalculateEdgeDensity(Mat frame)
        {
            using (Mat edges = new Mat())
            {
                // Standard industry-practice lower/upper thresholds for Canny: 50 and 150
                CvInvoke.Canny(frame, edges, 50, 150, 3);
                double nonZero = CvInvoke.CountNonZero(edges);
                double totalPixels = frame.Rows * frame.Cols;
                // Returns a fraction from 0 to 1, not a percent; an empty frame yields 0.
                return totalPixels > 0 ? (nonZero / totalPixels) : 0.0;
            }
        }

        // Helper: Calculate variance using the Laplacian operator for sharpness/blur detection
        private double CalculateBlurVariance(Mat frame)
        {
            using (Mat laplacian = new Mat())
            {
                // 64-bit float output keeps the negative Laplacian responses that an 8-bit result
                // would clip.
                CvInvoke.Laplacian(frame, laplacian, DepthType.Cv64F, 1, 1.0, 0, BorderType.Reflect101);
                MCvScalar laplacianMean = new MCvScalar();
                MCvScalar laplacianStdDev = new MCvScalar();
                CvInvoke.MeanStdDev(laplacian, ref laplacianMean, ref laplacianStdDev);
                // Variance is StdDev squared; e.g. StdDev 8 gives 64, just above the 60 needed for
                // the blur baseline to count.
                return laplacianStdDev.V0 * laplacianStdDev.V0;
            }
        }

        bool Detect(Mat frame)
        {
            // Ensure frame is single-channel grayscale Y-Plane
            if (frame.NumberOfChannels != 1) return false;

            using(Mat smallYPlane = new Mat())
            {
                // 1. Calculate Actual Resolution Size
                Size actualSize = frame.RealSize();
                Rectangle fullFrameRect = new Rectangle(0, 0, actualSize.Width, actualSize.Height);

                // Step A: Resize Y-plane physically down to 160x120 to save processing cost
                using (Mat actualYPlane = new Mat(frame, fullFrameRect))
                {
                    // The fixed 160x120 size ignores aspect ratio, so every threshold applies to
                    // 19200 pixels; e.g. edge density 0.012 is about 230 edge pixels.
                    CvInvoke.Resize(actualYPlane, smallYPlane, new Size(160, 120), 0, 0, Inter.Nearest); // Nearest-neighbour interpolation keeps downsampling cheap
                }

                // Step B: Calculate coarse frame metrics from compact frame
                MCvScalar coarseMean = new MCvScalar();
                MCvScalar coarseStdDev = new MCvScalar();
                CvInvoke.MeanStdDev(smallYPlane, ref coarseMean, ref coarseStdDev);

                double meanBrightness = coarseMean.V0;
                double currentStdDev = coarseStdDev.V0;

                // Step C: Calculate coarse structural metrics
                double currentEdgeDensity = CalculateEdgeDensity(smallYPlane);
                double currentBlurVar = CalculateBlurVariance(smallYPlane);

                // Step D: Evaluate against thresholds

                // --------------------------------------------------------------------------
                // 1. CALCULATE ROLLING HISTORICAL BASELINES (AUTO-CALIBRATION)
                // --------------------------------------------------------------------------
                bool useRelativeMode = _stdDevHistory.Count >= baselineMinSamples;
                double avgHistStdDev = useRelativeMode ? _stdDevHistory.Average() : 0.0;
                double avgHistEdges = useRelativeMode ? _edgeHistory.Average() : 0.0;
                double avgHistBlur = useRelativeMode ? _blurHistory.Average() : 0.0;

                // --------------------------------------------------------------------------
                // 2. ABSOLUTE MINIMUMS CHECK (Blank/Black Walls, Darkened Blanking)
                // --------------------------------------------------------------------------
                // Rule 1: Genuine Uniformity & Flatness (StdDev < 10, Edges < 1.2%)
                bool absoluteFlatCover = (currentStdDev < absUniformityStdDev) && (currentEdgeDensity < absEdgeDensityThreshold);

                // --------------------------------------------------------------------------
                // 3. AUTO-CALIBRATED RELATIVE BASELINE CHECK (Lighting/LED Independent)
                // --------------------------------------------------------------------------
                bool relativeFlatCover = false;
                if (useRelativeMode && avgHistStdDev > baselineMeaningfulStdDev && avgHistEdges > baselineMeaningfulEdges)
                {
                    // Field of View was previously busy/bright, but now contains NO detail and NO noise
                    bool relStdDevCollapse = currentStdDev < (avgHistStdDev * relStdDevRatio);
                    bool relEdgesCollapse = currentEdgeDensity < (avgHistEdges * relEdgeRatio);
                    relativeFlatCover = relStdDevCollapse && relEdgesCollapse;
                }

                // Rule 4: Dim Obstruction / Lens Cap in Darkness (Mean < 70, StdDev < 30, Edges < 1.2%)
                bool dimObstructionCover = (meanBrightness < dimObstructionBrightness) && (currentStdDev < dimObstructionStdDev) && (currentEdgeDensity < absEdgeDensityThreshold);

                // Rule 5: Relative Dimming against Healthy Scene Texture Baseline (Independent of LED / IR Modes)
                bool relativeDimObstruction = false;
                // Gated on the edge baseline only, unlike the check above, so this can fire when
                // the StdDev baseline is 25 or less.
                if (useRelativeMode && avgHistEdges > baselineMeaningfulEdges)
                {
                    // The scene is shadowed (catch all normal cloudy or moving events) but detail is suddenly destroyed:
                    // Edges drop below 25% of baseline while contrast does not rise above the baseline
                    bool relEdgesCollapse = currentEdgeDensity < (avgHistEdges * relEdgeRatio);
                    // Allows up to 10% above baseline; e.g. baseline 40 accepts a current StdDev
                    // up to 44.
                    bool lightingPersists = currentStdDev <= (avgHistStdDev * 1.1); // Contrast is not above normal scene levels
                    relativeDimObstruction = relEdgesCollapse && lightingPersists;
                }

                // Final Rule Evaluation for tampered state detection in CURRENT frame
                bool isCurrentlyTampered = absoluteFlatCover || relativeFlatCover || dimObstructionCover || relativeDimObstruction;

                // Rule 2: Washed-out / Blown-out Bright Lens (Mean > 220 & StdDev < 15)
                bool washedOutCover = (meanBrightness > absBrightnessBright) && (currentStdDev < 15.0);

                // Rule 3: Relative Defocus/Blurring Check (Blur < 25% of Baseline AND Scene is sharp)
                bool relativeDefocusCover = false;
                if (useRelativeMode && avgHistBlur > baselineMeaningfulBlur)
                {
                    // Example: baseline blur 200 flags a current blur below 50.
                    bool relBlurCollapse = currentBlurVar < (avgHistBlur * relBlurRatio);
                    // Prevents light-switch open-air transition from triggering false blur positives (reject smooth fading edges)
                    bool sceneStyleConsistent = currentEdgeDensity < 0.024;
                    relativeDefocusCover = relBlurCollapse && sceneStyleConsistent;
                }

                // Washed-out and defocus results join here, and all of them feed the same
                // consecutive count.
                bool isTamperedSnapshot = isCurrentlyTampered || washedOutCover || relativeDefocusCover;

                // --------------------------------------------------------------------------
                // 4. CONSECUTIVE FRAME TEMPORAL SMOOTHING & BASELINE LEARNING
                // --------------------------------------------------------------------------
                if (isTamperedSnapshot)
                {
                    currentConsecutiveTamperFrames++;
                    // Fire tamper ONLY if it persists consecutively (temporal averaging)
                    if (currentConsecutiveTamperFrames >= requiredConsecutiveTamperFrames)
                    {
                        // Resetting here means a cover that stays in place re-alerts every 4
                        // frames, not once.
                        currentConsecutiveTamperFrames = 0; // Reset buffer counter once triggered
                        
                        // Clear all historical buffers so we don't let tampered frames corrupt healthy baseline with 0.0s
                        _stdDevHistory.Clear();
                        _edgeHistory.Clear();
                        _blurHistory.Clear();

                        return true; // TAMPER DETECTED/ALERTED!
                    }
                }
                else
                {
                    // Any single clean frame restarts the 4-frame count, and a clean frame that
                    // isn't meaningful enough is still not sampled.
                    currentConsecutiveTamperFrames = 0;

                    // --------------------------------------------------------------------------
                    // 5. AUTOMATIC HEALTHY BASELINE COLLECTION (Smart Learning)
                    // --------------------------------------------------------------------------
                    // Only sample scene metrics into history queues if scene complexity is meaningful
                    // AND lens is proven to be fully open and clear of any blanket, smudges, or blocking.
                    bool isSceneMeaningful = (currentStdDev > baselineHealthyStdDev) && (currentEdgeDensity > baselineHealthyEdges);
                    if (isSceneMeaningful)
                    {
                        _stdDevHistory.Enqueue(currentStdDev);
                        _edgeHistory.Enqueue(currentEdgeDensity);
                        _blurHistory.Enqueue(currentBlurVar);

                        // Keep historic frames up to 30 samples window limiting learning to recent ~30 minutes
                        if (_stdDevHistory.Count > baselineWindowSize) _stdDevHistory.Dequeue();
                        if (_edgeHistory.Count > baselineWindowSize) _edgeHistory.Dequeue();
                        if (_blurHistory.Count > baselineWindowSize) _blurHistory.Dequeue();
                    }
                }

                return false; // Normal Scene
            }
        }
    }
}
