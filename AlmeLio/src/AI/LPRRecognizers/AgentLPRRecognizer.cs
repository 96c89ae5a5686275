using AlmeLio.AI.ONNX;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Microsoft.ML.OnnxRuntime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static AlmeLio.AI.LPRRecognizers.BaseLPR;

namespace AlmeLio.AI.LPRRecognizers
{
    /// <summary>
    /// On-device recognizer: a configured plate finder model locates plates, then an OCR model
    /// reads each warped crop. Endpoint and key are empty because nothing leaves the process.
    /// </summary>
    class AgentLPRRecognizer : BaseLPR
    {
        /// <summary>
        /// Cached finder definition, keyed by the model ident it was resolved from so a
        /// configuration change triggers a fresh resolve.
        /// </summary>
        private ConfigurationData.configurationAIModel _finder;
        private string _finderConfiguredIdent;

        // Colour frame used for warp crops; replaced by the colour frame
        // that RunInference hands back.
        private Mat _colorMatBuffer = new Mat();

        public AgentLPRRecognizer(Camera camera, LPRController lprController) :
            base(camera, lprController)
        {
            _lprController = lprController;
        }
        public override bool Available
        {
            get
            {
                return !Statics.Restricted;
            }
        }
        public override string EndPoint
        {
            get
            {
                return ""; 
           }
        }
        public override string APIKey
        {
            get
            {
                return "";
            }
        }
        public override string Name
        {
            get
            {
                return "Internal";
            }
        }
        public override string Model
        {
            get
            {
                return "AgentDVR";
            }
        }

        public override async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            // Resolve the plate finder again only when the configured model changes.
            string configuredIdent = Statics.Conf.LPRModelIdent ?? "";
            // Ordinal comparison of the configured ident; a null setting is treated as an empty
            // ident so the cache still matches between calls.
            if (_finder == null || !string.Equals(_finderConfiguredIdent, configuredIdent, StringComparison.Ordinal))
            {
                _finder = ModelDefinition.ResolvePlateFinder(configuredIdent);
                _finderConfiguredIdent = configuredIdent;
            }
            ConfigurationData.configurationAIModel finder = _finder;
            // PaddleOCR is preferred when both readers exist; CCTReader is only the fallback.
            // ReadPlate branches on this name, so the two must stay in step.
            ConfigurationData.configurationAIModel reader =
                ModelDefinition.InternalModels.FirstOrDefault(p => p.name == "PaddleOCR")
                ?? ModelDefinition.InternalModels.FirstOrDefault(p => p.name == "CCTReader");
            // With no finder or no reader there is nothing to run, so the frame is skipped
            // silently.
            if (finder == null || reader == null) return;

            string camId = _camera.CameraObject.id.ToString();
            var plateFinder = await ModelHelper.GetSessionForModel(finder, _camera.CameraObject.lpr.usegpu, _camera.CameraObject.lpr.device, camId).ConfigureAwait(false);
            var plateReader = await ModelHelper.GetSessionForModel(reader, _camera.CameraObject.lpr.usegpu, _camera.CameraObject.lpr.device, camId).ConfigureAwait(false);

            // 1. Run plate finder inference.
            using var options = new RunOptions();
            // The finder works on a letterboxed frame; scale and padX/padY are what map its
            // coordinates back to the source frame.
            using var plates = _lprController.RunInference(plateFinder, options, frame, finder,
                out int plateFrameW, out int plateFrameH, out float scale, out int padX, out int padY, out Mat colorFrame, true);

            // If RunInference returned a colour frame, return the previous
            // buffer to the pool and adopt this one.
            if (colorFrame is not null)
            {
                // The old buffer goes back to the pool before being replaced, so only one colour
                // frame is held per recognizer. Warp crops below read from this buffer, not from
                // frame.
                MatPool.Return(_colorMatBuffer);
                _colorMatBuffer = colorFrame;
            }

            if (plates is null || plates.Count == 0) return;

            var plateSpan = plates[0].GetTensorDataAsSpan<float>();
            int[] actualDims = plates[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray();

            // Camera confidence is a percentage, so 60 becomes a threshold of 0.6.
            float confThreshold = _camera.CameraObject.lpr.confidence / 100f;
            var results = new List<PlateData>();
            List<OpenAILprResult> finalCleanResults;
            // The finder is chosen by its ident, not its name, so WPOD output decoding is tied to
            // that exact model.
            if (finder.ident == "1486b210-060d-4ec0-b585-aa064b06c3b2") //"WPOD-NET"
            {
                results = ExtractPlatesWpod(plateSpan, actualDims, scale, padX, padY, frame.Cols, frame.Rows, confThreshold);
            }
            else
            {
                // The last tensor dimension is the row width of one detection. For example, 7
                // floats per row and 700 floats give 100 detections.
                int elementsPerDetection = actualDims[actualDims.Length - 1];
                int totalDetections = plateSpan.Length / elementsPerDetection;

                results = ExtractPlatesYolo(plateSpan, elementsPerDetection, totalDetections, scale, padX, padY, frame.Cols, frame.Rows, confThreshold);
            }

            if (results.Count == 0) return;

            // 3. Run OCR on each cropped plate and populate the box / images on the
            //    prior results.  Both detection pipelines populate the same
            //    List<PlateData> shape; from here on the code is identical regardless
            //    of which detector produced the boxes.
            finalCleanResults = new List<OpenAILprResult>();
            foreach (var r in results)
            {
                // Disposing each PlateData releases its warped crops once OCR on it is done, even
                // if reading throws.
                using (r)
                {
                    OpenAILprResult final = new OpenAILprResult()
                    {
                        conf = r.Score,
                        box = r.Box
                    };

                    // Score every roll candidate against the plate reader
                    // and keep the read with the highest score.
                    float bestScore = -1f;
                    string bestPlate = null;
                    foreach (var img in r.Images)
                    {
                        // A null plate means the read threw, and it never beats an earlier read. A
                        // score of -1 means nothing was read yet.
                        var (plate, score) = ReadPlate(plateReader, options, img, reader);
                        if (plate is not null && score > bestScore)
                        {
                            bestScore = score;
                            bestPlate = plate;
                        }

                        // Cheap early exit — once we have a great read there's no
                        // need to keep running the OCR on lower-confidence rolls.
                        if (bestScore >= PlateReadEarlyExit)
                            break;
                    }

                    // With no usable read the result is still reported, with its box and
                    // confidence but no plate text.
                    if (bestPlate is not null)
                        final.plate = bestPlate;

                    finalCleanResults.Add(final);
                }
            }
            await ProcessResults(finalCleanResults, frame, "").ConfigureAwait(false);
        }
        /// <summary>
        /// Returns the decoded text and mean per-character score, or (null, 0) when inference
        /// fails. Output is read as [batch, steps, classes].
        /// </summary>
        private (string,float) ReadPlate(InferenceSession plateReader, RunOptions options, Mat image, ConfigurationData.configurationAIModel reader)
        {
            try
            {
                using var ocrResults = _lprController.RunInference(plateReader, options, image, reader);

                var plateSpan = ocrResults[0].GetTensorDataAsSpan<float>();

                if (reader.name=="PaddleOCR")
                {
                    var dims = ocrResults[0].GetTensorTypeAndShape().Shape;
                    int len = (int)dims[1]; // Sequence Length
                    int numClasses = (int)dims[2]; // Number of Classes
                    // The last class is taken as the CTC blank for the PaddleOCR output.
                    int blankIndex = numClasses - 1; 

                    var sb = new System.Text.StringBuilder();
                    int lastIndex = -1;
                    float confSum = 0;
                    int charCount = 0;

                    for (int i = 0; i < len; i++)
                    {
                        int bestIndex = 0;
                        float bestScore = -1.0f;

                        // Find the character with the highest probability for this time-step
                        int offset = i * numClasses;
                        for (int j = 0; j < numClasses; j++)
                        {
                            float score = plateSpan[offset + j];
                            if (score > bestScore)
                            {
                                bestScore = score;
                                bestIndex = j;
                            }
                        }

                        // CTC Collapsing: 
                        // 1. Drop the blank token
                        // 2. Drop repeated characters (unless there was a blank in between)
                        if (bestIndex != blankIndex && bestIndex != lastIndex)
                        {
                            // Indices past the class table are dropped rather than throwing.
                            if (bestIndex < reader.classes.Length)
                            {
                                char c = (char)reader.classes[bestIndex];
                                sb.Append(c);

                                // Keep a running sum of confidence for average calculation
                                if (c != ' ') // Typically we don't score the space as a doubt/uncertainty
                                {
                                    confSum += bestScore;
                                    charCount++;
                                }
                            }
                        }

                        // lastIndex is updated even for blanks, so "A, blank, A" yields "AA" while
                        // "A, A" yields "A".
                        lastIndex = bestIndex;
                    }

                    // Only A–Z and 0–9 survive, so spaces and punctuation never reach the plate
                    // text. Fewer than two characters gives "UNKNOWN" with score 0.
                    string foundText = Regex.Replace(sb.ToString().ToUpper(), @"[^A-Z0-9]", "");
                    
                    // Reads shorter than two characters are reported as unknown.
                    return foundText.Length < 2 ? ("UNKNOWN", 0f) : (foundText, charCount > 0 ? (confSum / charCount) : 0f);
                }
                else
                {
                    var dims = ocrResults[0].GetTensorTypeAndShape().Shape;
                    int timeSteps = (int)dims[1];
                    int numClasses = (int)dims[2];

                    var sb = new System.Text.StringBuilder();
                    float confSum = 0;

                    for (int t = 0; t < timeSteps; t++)
                    {
                        // 1. Greedy selection: Find the specific character for this time-step
                        // This avoids creating IEnumerable objects for the LINQ queries
                        int bestClassIdx = 36;
                        // A class must beat 0.7 to be chosen; otherwise the step keeps index 36
                        // with score 0.7. That index must exist in classes or the read throws and
                        // returns null.
                        float maxProb = 0.7f;

                        int rowOffset = t * numClasses;
                        for (int c = 0; c < numClasses; c++)
                        {
                            float val = plateSpan[rowOffset + c];
                            if (val > maxProb)
                            {
                                maxProb = val;
                                bestClassIdx = c;
                            }
                        }
                        // 2. Steps without a confident character fall back to index 36.
                        char pChar = reader.classes[bestClassIdx];

                        // The '_' class marks an empty step and is not appended.
                        if (pChar != '_')
                        {
                            sb.Append(pChar);
                        }
                        // Every step counts toward the average, empty ones included, so the score
                        // is the mean over all time steps.
                        confSum += maxProb;
                    }
                    return (sb.ToString(), timeSteps > 0 ? (confSum / timeSteps) : 0f);
                }


            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera, "ReadPlate", false);
            }
            return (null, 0f);
        }

        // Roll angles tried each time we re-rectify a plate before
        // give another OCR pass.  Small angles only — bigger angles mean
        // significant loss of corner information for short, wide plates.
        // Kept as a static array so callers don't allocate per call.
        private static readonly float[] PlateRollAngles = new[] { 0f, -8f, 8f, -16f, 16f, -24f, 24f };
        /// <summary>
        /// One detection plus its candidate OCR crops. It owns the Mats, so Dispose must run once
        /// the crops are read.
        /// </summary>
        private class PlateData : IDisposable
        {
            public OpenAILprBox Box { get; set; }
            public float Score { get; set; }
            public List<Mat> Images { get; } = new List<Mat>();

            public void Dispose()
            {
                foreach (var m in Images)
                    m?.Dispose();
            }
        }
        /// <summary>
        /// Build the four corner points of a candidate plate quad rotated by
        /// the given roll angle.  For a non-zero roll the unrotated plate
        /// dimensions are recovered from the box first; the result is always
        /// enlarged slightly so the warp doesn't clip the edge characters.
        /// 
        /// Returns null for degenerate boxes (non-positive dimension, too wide
        /// or taller than wide after removing the roll).
        /// </summary>
        private static PointF[] PlateQuad(RectangleF box, float degrees)
        {
            // The recovery below uses the magnitude of the roll; the sign only matters when the
            // corners are placed.
            var radians = Math.Abs(degrees) * Math.PI / 180.0;
            var cosRadians = Math.Cos(radians);
            var sinRadians = Math.Sin(radians);
            var cos2Radians = Math.Cos(2 * radians);
            
            double width = box.Width;
            double height = box.Height;

            if (degrees != 0)
            {
                // Rolls close to ±45° can't be recovered reliably
                if (cos2Radians <= 0.2)
                    return null;

                // This inverts the bounding box of a w×h rectangle rotated by θ: W = w·cos + h·sin
                // and H = h·cos + w·sin. For example, a 100×20 box at 8° gives w ≈
                // (99.03−2.78)/0.961 ≈ 100.2 and h ≈ (19.81−13.92)/0.961 ≈ 6.1.
                width = (box.Width * cosRadians - box.Height * sinRadians) / cos2Radians;
                height = (box.Height * cosRadians - box.Width * sinRadians) / cos2Radians;

                if (width <= 0 || height <= 0)
                    return null;

                if (width / height > 8.0 || height > width)
                    return null;
            }

            // After the margins a 100×20 quad becomes 106×21.8.
            width *= 1.06f;
            height *= 1.09f;

            var alpha = degrees * Math.PI / 180.0;
            var ca = Math.Cos(alpha);
            var sa = Math.Sin(alpha);

            // The quad stays centred on the detected box's centre for every roll.
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;

            PointF Corner(double dx, double dy) =>
                new PointF(
                    (float)(cx + dx * ca - dy * sa),
                    (float)(cy + dx * sa + dy * ca));

            return new[]
            {
                Corner(-width / 2,  -height / 2),   // TL
                Corner( width / 2,  -height / 2),   // TR
                Corner( width / 2,   height / 2),   // BR
                Corner(-width / 2,   height / 2)    // BL
            };
        }
        private List<PlateData> ExtractPlatesYolo(
            ReadOnlySpan<float> plateSpan,
            int elementsPerDetection,
            int totalDetections,
            float scale,
            int padX,
            int padY,
            int frameCols,
            int frameRows,
            float confThreshold)
        {
            var results = new List<PlateData>();

            var raw = new List<PointF[]>();
            var rawScores = new List<float>();

            for (int i = 0; i < totalDetections; i++)
            {
                int offset = i * elementsPerDetection;
                float detConf = plateSpan[offset + 6];
                if (detConf <= confThreshold) continue;

                // The detection row holds x1,y1,x2,y2 at 1..4 and confidence at 6, all in
                // letterboxed pixels. Padding is removed first, then the scale, to get source
                // pixels.
                float x1 = (plateSpan[offset + 1] - padX) / scale;
                float y1 = (plateSpan[offset + 2] - padY) / scale;
                float x2 = (plateSpan[offset + 3] - padX) / scale;
                float y2 = (plateSpan[offset + 4] - padY) / scale;

                raw.Add(new[]
                {
                    new PointF(x1, y1),
                    new PointF(x2, y1),
                    new PointF(x2, y2),
                    new PointF(x1, y2)
                });
                rawScores.Add(detConf);
            }

            // Duplicates are suppressed before any warps, so OCR runs only once per surviving
            // plate.
            var kept = FilterOverlappingPlates(raw, rawScores, iouThreshold: PlateDedupIou);

            foreach (var (corners, score) in kept)
            {
                var bounds = GetBoundingBox(corners);

                // Vertical coordinates are normalised against two thirds of the frame height
                double detectedHeight = frameRows * 2d / 3d;

                var box = new OpenAILprBox
                {
                    x = Math.Min(1, Math.Max(0, bounds.X / frameCols)),
                    y = Math.Min(1, Math.Max(0, bounds.Y / detectedHeight)),
                    w = Math.Min(1, Math.Max(0, bounds.Width / frameCols)),
                    h = Math.Min(1, Math.Max(0, bounds.Height / detectedHeight))
                };

                var pd = new PlateData { Box = box, Score = score };

                // Build one warped image per rectifying angle.  A failed build
                // (degenerate box at extreme rotation) is silently skipped; we
                // still keep the detection if at least one roll succeeds.
                foreach (var roll in PlateRollAngles)
                {
                    var rotated = PlateQuad(bounds, roll);
                    if (rotated is null)
                        continue;

                    var crop = GetWarpedOcrInput(_colorMatBuffer, rotated);
                    if (crop is not null)
                        pd.Images.Add(crop);
                }

                // A detection is kept only if at least one roll gave a crop; otherwise its Mats
                // are freed at once.
                if (pd.Images.Count > 0)
                {
                    results.Add(pd);
                }
                else
                {
                    pd.Dispose();
                }
            }

            return results;
        }
        private List<PlateData> ExtractPlatesWpod(
            ReadOnlySpan<float> plateSpan,
            int[] actualDims,
            float scale,
            int padX,
            int padY,
            int frameCols,
            int frameRows,
            float confThreshold)
        {
            var results = new List<PlateData>();

            // Extract raw dimensions directly from the ONNX dimension array
            int batch = actualDims[1];
            // Output is taken as [?, rows, cols, values], where actualDims[1] is a grid row and
            // [2] a grid column. The loop variable b stands for y and i for x.
            int numPoints = actualDims[2];
            int strideDim = actualDims[3];

            // Constants mapped to exactly 15.5 * 0.5 = 7.75f
            float x_affine_scale = 15.5f * 0.5f;
            int wh_stride = 16;

            float[] aff_x = new float[] { -0.5f, 0.5f, 0.5f, -0.5f };
            float[] aff_y = new float[] { -0.5f, -0.5f, 0.5f, 0.5f };

            var rawCorners = new List<PointF[]>();
            var rawScores = new List<float>();

            for (int b = 0; b < batch; b++)
            {
                for (int i = 0; i < numPoints; i++)
                {
                    var dest = new PointF[4];

                    // Flat offset of grid cell (b,i); index 0 is the plate probability and 2..7
                    // the affine terms.
                    int baseIdx = (b * numPoints * strideDim) + (i * strideDim);
                    float probScore = plateSpan[baseIdx + 0];

                    if (probScore > confThreshold)
                    {
                        float pwh0 = Math.Max(plateSpan[baseIdx + 2], 0.0f);
                        float pcy = plateSpan[baseIdx + 3];
                        float offsetX = plateSpan[baseIdx + 4];
                        float pwh1 = plateSpan[baseIdx + 5];
                        float pwh2 = Math.Max(plateSpan[baseIdx + 6], 0.0f);
                        float offsetY = plateSpan[baseIdx + 7];

                        for (int j = 0; j < 4; j++)
                        {
                            // 1. Calculate linear transformation matrices outcomes
                            float xV = pwh0 * aff_x[j] + pcy * aff_y[j] + offsetX;
                            // The unit square corners (±0.5) are mapped by the cell's affine terms
                            // to give the TL, TR, BR, BL order that GetWarpedOcrInput expects.
                            float yV = pwh1 * aff_x[j] + pwh2 * aff_y[j] + offsetY;

                            // The value is scaled to cell units and offset to the cell centre,
                            // then multiplied by the 16-pixel stride. For example, cell i=10 with
                            // xV=0 gives x = 10.5·16 = 168.
                            xV = (xV * x_affine_scale) + i + 0.5f;
                            yV = (yV * x_affine_scale) + b + 0.5f;

                            // 3. Spatial Mapping: Multiply by 16 to reach pixel resolution scale
                            float p1x = xV * wh_stride;
                            float p1y = yV * wh_stride;
                            // this is from the padded frame so it needs to come back out

                            var sp = scale;
                            // pad off and then descale
                            double xrp = (p1x - padX) / sp;
                            double yrp = (p1y - padY) / sp;

                            dest[j] = new PointF((float)xrp, (float)yrp);
                        }

                        rawCorners.Add(dest);
                        rawScores.Add(probScore);
                    }
                }
            }

            var kept = FilterOverlappingPlates(rawCorners, rawScores, iouThreshold: PlateDedupIou);

            foreach (var (corners, score) in kept)
            {
                var bounds = GetBoundingBox(corners);

                // Determine the detected height constant
                double detectedHeight = frameRows * 2.0d / 3.0d;

                var box = new OpenAILprBox()
                {
                    x = (double)bounds.X / (double)frameCols,
                    y = (double)bounds.Y / detectedHeight,
                    w = (double)bounds.Width / (double)frameCols,
                    h = (double)bounds.Height / detectedHeight
                };

                // Clamp values safely to [0, 1]
                box.x = Math.Min(1.0d, Math.Max(0.0d, box.x));
                box.y = Math.Min(1.0d, Math.Max(0.0d, box.y));
                box.w = Math.Min(1.0d, Math.Max(0.0d, box.w));
                box.h = Math.Min(1.0d, Math.Max(0.0d, box.h));

                // WPOD uses its own quad directly with no roll variants, so each plate gets a
                // single crop.
                var warped = GetWarpedOcrInput(_colorMatBuffer, corners);
                if (warped is not null)
                {
                    var pd = new PlateData { Box = box, Score = score };
                    pd.Images.Add(warped);
                    results.Add(pd);
                }
            }

            return results;
        }

        /// <summary>
        /// Warps the plate quad into a flat crop 48 pixels high for OCR, keeping the
        /// plate's aspect ratio within the configured width limits.
        /// Returns null when the quad has no width or height.
        /// </summary>
        public Mat GetWarpedOcrInput(Mat rgbFrame, PointF[] corners)
        {
            // Calculate the size of the correctly warped plate:
            // Width: Distance between top-left (corners[0]) and top-right (corners[1])
            float topDxPixels = corners[1].X - corners[0].X;
            float topDyPixels = corners[1].Y - corners[0].Y;
            float targetWidthAtSourceScale = (float)Math.Sqrt((topDxPixels * topDxPixels) + (topDyPixels * topDyPixels));

            // Height: Distance between top-left (corners[0]) and bottom-left (corners[3])
            float leftDxPixels = corners[3].X - corners[0].X;
            float leftDyPixels = corners[3].Y - corners[0].Y;
            float targetHeightAtSourceScale = (float)Math.Sqrt((leftDxPixels * leftDxPixels) + (leftDyPixels * leftDyPixels));

            if (targetWidthAtSourceScale <= 0 || targetHeightAtSourceScale <= 0)
                return null;

            // 48px height
            int outHeight = 48;
            // The aspect ratio is kept at 48 px height and the width clamped to 64..480. For
            // example, a 200×40 quad gives 240 px wide, and 600×20 is capped at 480.
            int outWidth = (int)Math.Min(OcrMaxWidth, Math.Max(OcrMinWidth, Math.Round(targetWidthAtSourceScale / targetHeightAtSourceScale * outHeight)));
            // Define standard target points to create a clean, flat rectangle
            var targetPoints = new[]
            {
                new PointF(0, 0),
                new PointF(outWidth, 0),
                new PointF(outWidth, outHeight),
                new PointF(0, outHeight)
            };

            // Matrix and Warp Pipeline
            Mat warped = new Mat();
            // Parts of the quad outside the frame are filled with the constant border colour
            // rather than failing.
            using (Mat matrix = CvInvoke.GetPerspectiveTransform(corners, targetPoints))
            {
                // Warp the RGB canvas directly using Cubic interpolation for maximum sharpness
                CvInvoke.WarpPerspective(rgbFrame, warped, matrix,
                                         new Size(outWidth, outHeight),
                                         Inter.Cubic, Warp.Default, BorderType.Constant);
            }
            return warped;
        }

        #region Detection Intake Helpers

        // Minimum plate crop width fed to the recognizer.
        // Anything narrower is upscaled by the perspective warp.
        private const int OcrMinWidth = 64;

        // Maximum plate crop width.
        // Avoids unnecessarily large tensors for pixel-heavy plates whose OCR doesn't benefit from extra resolution.
        private const int OcrMaxWidth = 480;

        // IoU threshold above which two detections of the same plate are considered duplicates.
        // Applied in ExtractPlatesYolo / ExtractPlatesWpod before dispatching OCR jobs.
        // 0.40 is the standard threshold, 0.6 might be better when refletions are affecting plates.
        private const float PlateDedupIou = 0.4f;

        /// <summary>
        /// Defined here but not read anywhere in this class.
        /// </summary>
        private const float PlateMargin = 0.03f;

        // Stop re-running roll-rectified OCR crops for a plate once one
        // of the rolls already produced a high-confidence read.  Avoids
        // burning extra OCR calls for plates the first pass already
        // resolved cleanly.
        private const float PlateReadEarlyExit = 0.95f;


        /// <summary>
        /// Suppress lower-confidence detections that share too much bounding-box area with a higher-confidence one.
        /// Greedy algorithm — sort by confidence descending, keep each box unless it overlaps an already-kept box above the IoU threshold.
        /// </summary>
        /// <param name="polygons">4-corner detections (or 2-endpoint axis-aligned boxes along its diagonal — both are handled by <see cref="GetBoundingBox"/>).</param>
        /// <param name="scores">Confidence per detection, parallel to <paramref name="polygons"/>.</param>
        /// <param name="iouThreshold">Boxes whose IoU with a kept box exceeds this are suppressed. 0.4 is a defensible default for plates.</param>
        /// <returns>The retained subset of the inputs, in descending order of confidence.</returns>
        private List<(PointF[] polygon, float score)> FilterOverlappingPlates(
            List<PointF[]> polygons,
            List<float> scores,
            float iouThreshold = 0.4f)
        {
            var kept = new List<(PointF[], float)>();

            if (polygons.Count == 0)
                return kept;

            // Pre-compute bounding boxes once per detection — otherwise we'd recompute them inside every pairwise IoU comparison.
            var boxes = new RectangleF[polygons.Count];
            for (int i = 0; i < polygons.Count; i++)
                boxes[i] = GetBoundingBox(polygons[i]);

            // Sorting indices by descending score makes the result independent of input order.
            var order = new List<int>(polygons.Count);

            for (int i = 0; i < polygons.Count; i++)
                order.Add(i);

            // This also ensures consistency.
            // Call FilterOverlappingPlates(polygons, scores) in two completely different execution orders.
            // Result A: the list contains [Box_0 (scored 0.90), Box_1 (scored 0.85)].
            // Result B : the list contains [Box_1 (scored 0.85), Box_0 (scored 0.90)].
            // In both cases, the sorting moves Box_0 to the front of the array.
            order.Sort((a, b) => scores[b].CompareTo(scores[a]));

            while (order.Count > 0)
            {
                int currentIndex = order[0];

                kept.Add((polygons[currentIndex], scores[currentIndex]));
                order.RemoveAt(0);

                var keptBox = boxes[currentIndex];
                float keptArea = keptBox.Width * keptBox.Height;

                // Walk the remaining boxes; drop any whose IoU with the just-kept box exceeds the threshold.
                for (int k = order.Count - 1; k >= 0; k--)
                {
                    var otherBox = boxes[order[k]];
                    var inter = RectangleF.Intersect(keptBox, otherBox);
                    float interArea = inter.Width * inter.Height;

                    // Boxes that don't overlap are skipped, which also avoids dividing by a zero
                    // union when both boxes have zero area.
                    if (interArea <= 0)
                        continue;

                    float union = keptArea + (otherBox.Width * otherBox.Height) - interArea;

                    if ((interArea / union) > iouThreshold)
                        order.RemoveAt(k);
                }
            }

            return kept;
        }

        private static RectangleF GetBoundingBox(PointF[] pts)
        {
            // With no points the sentinels remain and the rectangle is invalid; callers always
            // pass 4 points.
            float xMin = float.MaxValue, yMin = float.MaxValue;
            float xMax = float.MinValue, yMax = float.MinValue;

            foreach (var p in pts)
            {
                if (p.X < xMin) xMin = p.X;
                if (p.Y < yMin) yMin = p.Y;
                if (p.X > xMax) xMax = p.X;
                if (p.Y > yMax) yMax = p.Y;
            }

            return new RectangleF(xMin, yMin, xMax - xMin, yMax - yMin);
        }
        #endregion

    }
}
