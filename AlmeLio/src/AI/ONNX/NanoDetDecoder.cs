/*
 * Decodes raw float output tensors from ONNX detection models into ObjectResponse.FoundObject
 * boxes in original image pixels. Four entry points cover different layouts: YOLOv5 rows with
 * objectness, YOLOv8 column-major, YOLOv8 row-major, and an anchor grid over strides 8 to 64 with
 * distance regression. Each picks the best class per candidate, drops those at or under the
 * threshold, undoes the letterbox with padX, padY and scale, and hands the survivors to DoNMS.
 * DoNMS appends to the caller's list, which is never cleared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlmeLio.AI.Models;

namespace AlmeLio.AI.ONNX
{
    public partial class NanoDetDecoder
    {
        private const int REG_MAX = 7;
        /// <summary>
        /// ProcessOutput walks these grids in this order; a 320x320 input gives 40x40, 20x20, 10x10
        /// and 5x5 cells, 2125 anchors in all.
        /// </summary>
        private readonly int[] _strides = { 8, 16, 32, 64 };

        /// <summary>
        /// Each row is cx, cy, w, h, objectness, then one score per label. Rows are skipped when
        /// objectness is below minConf and again when objectness times the best class score is at
        /// or below minConf.
        /// </summary>
        public void ProcessYoloV5Raw(ReadOnlySpan<float> outputData, List<ObjectResponse.FoundObject> found,
            int inputW, int inputH, float minConf, float nmsThreshold, List<string> labels,
            int padX, int padY, float scale)
        {
            int numClasses = labels.Count;
            // With 80 labels each row holds 85 floats; gridSize is the floor of length over that.
            int elementsPerDet = 5 + numClasses;
            int gridSize = outputData.Length / elementsPerDet;
            var tempBoxes = new List<DetectionCandidate>();

            for (int i = 0; i < gridSize; i++)
            {
                int rowStart = i * elementsPerDet;

                // YOLOv5 objectness (confidence the object exists)
                float objectness = outputData[rowStart + 4];

                // Early exit skips the class scan for rows whose objectness alone already fails.
                if (objectness < minConf)
                {
                    continue;
                }

                // Find best class
                float best = 0f;
                // If no class score is above 0, best stays 0, so conf is 0 and the row is dropped
                // for any non-negative minConf.
                int bestLabelID = -1;

                for (int j = 0; j < numClasses; j++)
                {
                    float classScore = outputData[rowStart + 5 + j];
                    if (classScore > best)
                    {
                        best = classScore;
                        bestLabelID = j;
                    }
                }

                // YOLOv5 Final confidence = objectness * class_score
                float conf = objectness * best;
                // Example: objectness 0.6 and best 0.7 give 0.42, kept at minConf 0.4 and dropped
                // at 0.5.
                if (conf <= minConf)
                {
                    continue;
                }

                // Decode box (YOLOv5: x, y are CENTER coordinates)
                float cx = outputData[rowStart + 0];
                float cy = outputData[rowStart + 1];
                float w = outputData[rowStart + 2];
                float h = outputData[rowStart + 3];

                // Center to top-left: cx 100 and w 40 give x_min 80.
                float x_min = cx - (w / 2f);
                float y_min = cy - (h / 2f);

                // Revert LetterBox using passed padding/scale
                float finalX = (x_min - padX) / scale;
                float finalY = (y_min - padY) / scale;
                float finalW = w / scale;
                float finalH = h / scale;

                tempBoxes.Add(new DetectionCandidate
                {
                    X = finalX,
                    Y = finalY,
                    W = finalW,
                    H = finalH,
                    Confidence = conf,
                    LabelId = bestLabelID
                });
            }

            // Apply standard NMS
            DoNMS(tempBoxes, found, nmsThreshold, labels);
        }

        /// <summary>
        /// Column-major layout with no objectness: 4 box rows then one row per label, each gridSize
        /// long. The class score alone is the confidence.
        /// </summary>
        public void ProcessYoloV8Raw(ReadOnlySpan<float> outputData, List<ObjectResponse.FoundObject> found,
            int inputW, int inputH, float scoreThreshold, float nmsThreshold, List<string> labels,
            int padX, int padY, float scale)
        {
            int numClasses = labels.Count;
            // Example: 80 labels and 8400 anchors need exactly 84 * 8400 = 705600 floats.
            int gridSize = outputData.Length / (4 + numClasses);

            // An empty or non-multiple length returns without adding anything to found.
            if (gridSize <= 0 || gridSize * (4 + numClasses) != outputData.Length)
            {
                return;
            }

            var tempBoxes = new List<DetectionCandidate>();

            // YOLOv8 Layout: [features (4 + numClasses), gridSize]
            // Each detection i: attributes at indices [i], [i+gridSize], [i+2*gridSize], [i+3*gridSize], then class scores starting at [4*gridSize + label*gridSize]
            for (int i = 0; i < gridSize; i++)
            {
                int bestLabelID = -1;
                // Starting at -1 lets the first class win on the first comparison for any score of
                // -1 or above.
                float maxScore = -1.0f;

                // Class scores start after 4 attributes (cx, cy, w, h)
                // For detection i: class scores are at [4*gridSize + label*gridSize + i]
                int classStart = 4 * gridSize;

                for (int j = 0; j < numClasses; j++)
                {
                    // Example: gridSize 8400, label 2, detection 5 reads index 4*8400 + 2*8400 + 5
                    // = 50405.
                    float s = outputData[classStart + j * gridSize + i];
                    if (s > maxScore)
                    {
                        maxScore = s;
                        bestLabelID = j;
                    }
                }

                // Scores are used as they are, without a sigmoid
                float finalConf = maxScore;

                // Scores must be strictly above the threshold to be kept.
                if (finalConf <= scoreThreshold)
                {
                    continue;
                }

                // Attributes: cx at [0*gridSize + i], cy at [1*gridSize + i], w at [2*gridSize + i], h at [3*gridSize + i]
                float cx = outputData[0 * gridSize + i];
                float cy = outputData[1 * gridSize + i];
                float w = outputData[2 * gridSize + i];
                float h = outputData[3 * gridSize + i];

                // Convert center to top-left
                float x_min = cx - w / 2f;
                float y_min = cy - h / 2f;

                // Same letterbox inversion as the other decoders: remove the padding offset, then
                // divide by the resize scale.
                float finalX = (x_min - padX) / scale;
                float finalY = (y_min - padY) / scale;
                float finalW = w / scale;
                float finalH = h / scale;

                tempBoxes.Add(new DetectionCandidate
                {
                    X = finalX,
                    Y = finalY,
                    W = finalW,
                    H = finalH,
                    Confidence = finalConf,
                    LabelId = bestLabelID
                });
            }

            DoNMS(tempBoxes, found, nmsThreshold, labels);
        }

        /// <summary>
        /// YOLOv8 row-major / interleaved layout: each detection is a contiguous block of 4 attributes followed by N class scores (e.g. [cx,cy,w,h,cls0,cls1,...] repeated).
        /// </summary>
        public void ProcessYoloV8RowMajor(ReadOnlySpan<float> outputData, List<ObjectResponse.FoundObject> found,
            int inputW, int inputH, float scoreThreshold, float nmsThreshold, List<string> labels,
            int padX, int padY, float scale)
        {
            // Same scoring and box decoding as ProcessYoloV8Raw; only the indexing differs, with
            // each detection's values contiguous.
            int numClasses = labels.Count;
            int elementsPerDet = 4 + numClasses;
            int gridSize = outputData.Length / elementsPerDet;
            // A length that is not an exact multiple of 4 + label count returns without results.
            if (gridSize <= 0 || gridSize * elementsPerDet != outputData.Length)
            {
                return;
            }

            var tempBoxes = new List<DetectionCandidate>();

            // YOLOv8 simple layout: [cx, cy, w, h, cls0, cls1, ...] per detection.
            for (int i = 0; i < gridSize; i++)
            {
                int rowStart = i * elementsPerDet;
                float cx = outputData[rowStart + 0];
                float cy = outputData[rowStart + 1];
                float w = outputData[rowStart + 2];
                float h = outputData[rowStart + 3];

                int bestLabelID = -1;
                float maxScore = -1.0f;
                for (int j = 0; j < numClasses; j++)
                {
                    float s = outputData[rowStart + 4 + j];
                    if (s > maxScore)
                    {
                        maxScore = s;
                        bestLabelID = j;
                    }
                }

                // At or below the threshold is dropped; maxScore alone is the kept confidence.
                if (maxScore <= scoreThreshold)
                {
                    continue;
                }

                // Convert center to top-left, then invert letterbox
                float x0 = cx - w / 2f;
                float y0 = cy - h / 2f;
                float finalX = (x0 - padX) / scale;
                float finalY = (y0 - padY) / scale;
                float finalW = w / scale;
                float finalH = h / scale;

                tempBoxes.Add(new DetectionCandidate
                {
                    X = finalX,
                    Y = finalY,
                    W = finalW,
                    H = finalH,
                    Confidence = maxScore,
                    LabelId = bestLabelID
                });
            }

            DoNMS(tempBoxes, found, nmsThreshold, labels);
        }

        /// <summary>
        /// Each anchor holds the label scores followed by 32 distance floats, 8 per box side.
        /// outputData must hold at least one such block per cell across all four stride grids, or
        /// indexing throws.
        /// </summary>
        public void ProcessOutput(ReadOnlySpan<float> outputData, List<ObjectResponse.FoundObject> found,
            int inputW, int inputH, float scoreThreshold, float nmsThreshold, List<string> labels,
            int padX, int padY, float scale)
        {

            var tempBoxes = new List<DetectionCandidate>();
            int step = 0;
            int numClasses = labels.Count;
            // With 80 labels each anchor spans 112 floats.
            int attributesPerAnchor = numClasses + 32;

            foreach (var stride in _strides)
            {
                // Partial cells count: a 100-pixel-wide input at stride 8 gives 13 columns.
                int fw = (int)Math.Ceiling((double)inputW / stride);
                int fh = (int)Math.Ceiling((double)inputH / stride);

                for (int y = 0; y < fh; y++)
                {
                    for (int x = 0; x < fw; x++)
                    {
                        // bestLabelID and maxScore restart for every cell.
                        int bestLabelID = -1;
                        float maxScore = -1.0f;

                        // Classes
                        for (int c = 0; c < labels.Count; c++)
                        {
                            float s = outputData[step + c];
                            if (s > maxScore) 
                            {
                                maxScore = s;
                                bestLabelID = c;
                            }
                        }

                        float finalConf = maxScore;

                        // Only cells above the threshold pay for box decoding.
                        if (finalConf > scoreThreshold)
                        {
                            int distStart = step + numClasses;

                            // d0 to d3 are distances from the cell center to the left, top, right
                            // and bottom edges in stride units, each from its own 8-float slice.
                            float d0 = DflDecode(outputData.Slice(distStart, 8));
                            float d1 = DflDecode(outputData.Slice(distStart + 8, 8));
                            float d2 = DflDecode(outputData.Slice(distStart + 16, 8));
                            float d3 = DflDecode(outputData.Slice(distStart + 24, 8));

                            // Cell center in input pixels: x 3 at stride 16 gives 56.
                            float centerX = (x + 0.5f) * stride;
                            float centerY = (y + 0.5f) * stride;

                            // Example: d0 2.5 at stride 16 gives x_min = 56 - 40 = 16.
                            float x_min = centerX - (d0 * stride);
                            float y_min = centerY - (d1 * stride);
                            float x_max = centerX + (d2 * stride);
                            float y_max = centerY + (d3 * stride);

                            // Revert LetterBox using passed padding/scale
                            float finalX = (x_min - padX) / scale;
                            float finalY = (y_min - padY) / scale;
                            // Width comes from both side distances, so (d0 + d2) * stride before
                            // scaling.
                            float finalW = (x_max - x_min) / scale;
                            float finalH = (y_max - y_min) / scale;

                            tempBoxes.Add(new DetectionCandidate
                            {
                                X = finalX,
                                Y = finalY,
                                W = finalW,
                                H = finalH,
                                Confidence = finalConf,
                                LabelId = bestLabelID
                            });
                        }
                        // Interleaved: step over class scores + 32 DFL floats per anchor.
                        step += attributesPerAnchor;
                    }
                }
            }

            // Apply standard NMS
            DoNMS(tempBoxes, found, nmsThreshold, labels);
        }

        #region Helpers

        /// <summary>
        /// Greedy per-class suppression: sorts the caller's candidate list in place, repeatedly
        /// takes the most confident box, appends it and removes same-label boxes overlapping it by
        /// more than threshold. The candidate list ends empty. Boxes of different labels are never
        /// suppressed against each other.
        /// </summary>
        private void DoNMS(List<DetectionCandidate> boxes, List<ObjectResponse.FoundObject> outputList, float threshold, List<string> labels)
        {
            // Sort by confidence descending
            boxes.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));

            while (boxes.Count > 0)
            {
                var bestBox = boxes[0];
                // Float coordinates are truncated toward zero when cast, e.g. X -3.7 becomes -3; a
                // LabelId at or past the label count gets "Unknown".
                outputList.Add(new ObjectResponse.FoundObject
                {
                    confidence = bestBox.Confidence,
                    label = labels.Count > bestBox.LabelId ? labels[bestBox.LabelId] : "Unknown",
                    x_min = (int)bestBox.X,
                    y_min = (int)bestBox.Y,
                    x_max = (int)(bestBox.X + bestBox.W),
                    y_max = (int)(bestBox.Y + bestBox.H)
                });

                // Removed before the scan so the kept box is not compared with itself.
                boxes.RemoveAt(0);

                float areaA = bestBox.W * bestBox.H;
                // Walks backward so RemoveAt does not shift the indexes still to be visited.
                for (int i = boxes.Count - 1; i >= 0; i--)
                {
                    // Overlap exactly equal to threshold survives; only strictly greater overlap
                    // suppresses.
                    if (boxes[i].LabelId == bestBox.LabelId && GetIoU(bestBox, boxes[i], areaA) > threshold)
                    {
                        boxes.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Intersection over union of two top-left/size boxes, with areaA passed in to avoid
        /// recomputing it per comparison. Example: (0,0,10,10) and (5,0,10,10) overlap by 50, union
        /// 150, IoU 0.333.
        /// </summary>
        private float GetIoU(DetectionCandidate a, DetectionCandidate b, float areaA)
        {
            float xA = Math.Max(a.X, b.X);
            float yA = Math.Max(a.Y, b.Y);
            float xB = Math.Min(a.X + a.W, b.X + b.W);
            float yB = Math.Min(a.Y + a.H, b.Y + b.H);

            // Clamping at 0 makes disjoint boxes give zero intersection rather than a negative
            // area.
            float interArea = Math.Max(0f, xB - xA) * Math.Max(0f, yB - yA);
            float areaB = b.W * b.H;

            float unionArea = areaA + areaB - interArea;
            // A zero or negative union returns 0 instead of dividing by it.
            return unionArea <= 0 ? 0f : interArea / unionArea;
        }

        /// <summary>
        /// One decoded candidate already in original image pixels, top-left corner plus size, with
        /// its score and label index.
        /// </summary>
        private struct DetectionCandidate
        {
            public float X, Y, W, H, Confidence;
            public int LabelId;
        }
        #endregion
    }
}
