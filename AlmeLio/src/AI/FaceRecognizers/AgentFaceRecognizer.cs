/*
 * Detects faces in a camera frame with an internal ONNX detector, then embeds each face with a
 * second ONNX model and matches, learns or registers it against the stored face list in
 * Statics.Faces. The private Process picks the configured face model and its paired finder, runs
 * detection, and chooses one of four output parsers by the session's output count. It then merges
 * overlapping boxes with NMS, aligns or crops each face to 112x112 for the embedding model, and
 * filters the results through a tracker kept across frames. The public Process and RegisterFace
 * both go through the private Process, and register and learn modes reject frames with more than
 * one face. DeleteFace and ListFaces work directly on the stored list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows;
using System.Drawing;
using System.Xml.Serialization;
using Emgu.CV;
using Emgu.CV.CvEnum;
using AlmeLio.AI.ONNX;
using AlmeLio.Imaging;
using AlmeLio.YUVTools;
using AlmeLio.AI.Models;
using AlmeLio.Objects;
using Emgu.CV.Util;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace AlmeLio.AI.FaceRecognizers
{
    /// <summary>
    /// Face recognizer that runs detection and embedding through ONNX sessions obtained from
    /// ModelHelper and keeps its faces in Statics.Faces. Its caches and tracker are instance
    /// fields, so their state carries from frame to frame for the camera passed in.
    /// </summary>
    internal class AgentFaceRecognizer : BaseFace
    {
        /// <summary>
        /// Tracker held for the life of this recognizer. SmoothFrame in Process hands it each
        /// frame's faces, so its state spans successive frames rather than a single call.
        /// </summary>
        private PermanenceTracker<FaceResponse.Face> _faceTracker = new PermanenceTracker<FaceResponse.Face>(0.2f, 5.0);
        private const int thumbWidth = 64;
        /// <summary>
        /// RetinaFace prior boxes for the last input size seen. ParseRetina rebuilds them only when
        /// _cachedWidth or _cachedHeight differs from the current input, so same-size frames reuse
        /// one table.
        /// </summary>
        private float[,] _cachedPriors;
        private int _cachedWidth;
        private int _cachedHeight;
        /// <summary>
        /// Together with _resolvedFaceIdent this caches ident resolution: this field holds the raw
        /// Statics.Conf.FaceModelIdent last seen, and _resolvedFaceIdent holds what
        /// ModelDefinition.ResolveFaceModelIdent returned for it.
        /// </summary>
        private string _configuredFaceIdent;
        private string _resolvedFaceIdent;

        public AgentFaceRecognizer(Camera camera, FaceController faceController) : base(camera, faceController)
        {
        }


        /// <summary>
        /// RegisterFace returns "licenserequired" when this is false, which is whenever
        /// Statics.Restricted is set.
        /// </summary>
        public override bool Available
        {
            get
            {
                return !Statics.Restricted;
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
        /// <summary>
        /// Empty, as is EndPoint below. Neither value is read in this class, which runs its models
        /// through sessions from ModelHelper.
        /// </summary>
        public override string APIKey
        {
            get
            {
                return "";
            }
        }
        public override string EndPoint
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Runs one camera frame through detection and recognition, then passes the response on.
        /// The camera's own confidence setting is the gate. If Process returns null because nothing
        /// was detected, an empty response is passed on.
        /// </summary>
        public override async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            // Passes the base class's _faceController as the AIBase that runs inference, and the
            // camera's confidence setting as a percentage; the private overload divides it by 100.
            var result = await Process(_faceController, frame, _obj.confidence);
            var response = result?.FaceResponse ?? new FaceResponse { predictions = Array.Empty<FaceResponse.Face>() };
            // FinishProcessing is called for every frame, including frames with no faces, so
            // downstream handling runs either way.
            await _faceController.FinishProcessing(response, "", frame).ConfigureAwait(false);
        }

        /// <summary>
        /// Result of one pass through the private Process: the filtered predictions, plus the
        /// normalized embedding, model ident and thumbnail that registration and learning need.
        /// </summary>
        class InternalProcessResult
        {
            public FaceResponse FaceResponse;
            public float[] Embedding;
            public string ModelIdent;
            public string Thumbnail;
            /// <summary>
            /// Shared sentinel for the case of more than one face in register or learn mode.
            /// RegisterFace detects it by reference, so it must never be filled with data.
            /// </summary>
            public static readonly InternalProcessResult MultipleFaces = new InternalProcessResult();
            public InternalProcessResult()
            {
                FaceResponse = new FaceResponse();
            }
        }

        /// <summary>
        /// Core pipeline for all modes. With learnFace null and isRegister false it identifies
        /// faces against stored templates; with learnFace set it adds the single face's embedding
        /// to that face; with isRegister set it returns the single face's embedding for a new
        /// entry. confidence is a percentage, so 80 from RegisterFace becomes 0.8. Returns null
        /// when the detector yields no outputs.
        /// </summary>
        private async Task<InternalProcessResult> Process(AIBase ai, Mat frame, float confidence, ConfigurationData.Face learnFace = null, bool isRegister = false)
        {
            var sourceFaceIdent = Statics.Conf.FaceModelIdent;
            // Resolves again only on the first call, or when the configured ident differs from the
            // one last resolved under ordinal comparison.
            if (_resolvedFaceIdent == null || !string.Equals(_configuredFaceIdent, sourceFaceIdent, StringComparison.Ordinal))
            {
                _resolvedFaceIdent = ModelDefinition.ResolveFaceModelIdent(sourceFaceIdent);
                _configuredFaceIdent = sourceFaceIdent;
            }
            // Single requires exactly one internal model with this ident; none or duplicates
            // throw. The finder is the detector that ModelDefinition.FaceFinderFor pairs with that
            // recognition model.
            var reader = ModelDefinition.InternalModels.Single(p => p.ident == _resolvedFaceIdent);
            string finderIdent = ModelDefinition.FaceFinderFor(reader.ident);
            var finder = ModelDefinition.InternalModels.Single(p => p.ident == finderIdent);
            string camId = _camera.CameraObject.id.ToString();
            // Both sessions are requested for this camera id with the camera's GPU and device
            // settings. The finder session detects faces and face_session produces embeddings.
            var session = await ModelHelper.GetSessionForModel(finder, _camera.CameraObject.face.usegpu, _camera.CameraObject.face.device, camId).ConfigureAwait(false);
            var face_session = await ModelHelper.GetSessionForModel(reader, _camera.CameraObject.face.usegpu, _camera.CameraObject.face.device, camId).ConfigureAwait(false);
            using (var runOptions = new RunOptions())
            {
                // RunInference reports the detector input size, scale and padding. Every parser
                // maps a model-space coordinate v back to the frame with (v - pad) / scale; for
                // example, x 330 with padX 10 and scale 0.5 gives 640.
                IDisposableReadOnlyCollection<OrtValue> detections = ai.RunInference(session, runOptions, frame, finder, out int width, out int height, out float scale, out int padX, out int padY, out Mat squareMat);
                try
                {
                    // There is nothing to parse here, and squareMat goes back to the pool because
                    // the normal return below is never reached. The public Process turns this null
                    // into an empty response, and RegisterFace turns it into "nofacefound".
                    if (detections == null || detections.Count == 0)
                    {
                        MatPool.Return(squareMat);
                        return null;
                    }

                    // Detector scores run from 0 to 1, so the percentage is scaled. A setting of
                    // 60 admits only scores above 0.6 in every parser.
                    float conf = confidence / 100.0f;
                    InternalProcessResult result = new InternalProcessResult();
                    List<FaceResponse.Face> rawFaces = new List<FaceResponse.Face>();

                    // The detector family is chosen from the session's output count alone: 12
                    // outputs are parsed as YuNet, 9 as SCRFD, 3 as RetinaFace, and any other
                    // count as YOLO. A finder model whose output count matches one of these goes
                    // to that parser.
                    bool isYuNet = session.OutputNames.Count == 12;
                    bool isRetina = session.OutputNames.Count == 3;
                    bool isSCRFD = session.OutputNames.Count == 9;
                    if (isYuNet)
                    {
                        rawFaces = ParseYuNet(session, detections, width, scale, padX, padY, conf);
                    }
                    else if (isSCRFD)
                    {
                        rawFaces = ParseSCRFD(detections, width, height, scale, padX, padY, conf);
                    }
                    else if (isRetina)
                    {
                        rawFaces = ParseRetina(session, detections, width, height, scale, padX, padY, conf);
                    }
                    else
                    {
                        rawFaces = ParseYolo(session, detections, width, height, scale, padX, padY, conf);
                    }

                    // A box that overlaps a higher-scoring box by more than 0.45 intersection over
                    // union is dropped, so one face found at several strides or anchors yields one
                    // entry.
                    float iouThreshold = 0.45f;
                    List<FaceResponse.Face> finalFaces = ApplyFaceNMS(rawFaces, iouThreshold);
                    // In register or learn mode, two or more faces after NMS end the call with the
                    // MultipleFaces sentinel before any embedding is computed.
                    if (isRegister || learnFace != null)
                    {
                        if (finalFaces.Count > 1)
                        {
                            MatPool.Return(squareMat);
                            return InternalProcessResult.MultipleFaces; // multiple faces found
                        }
                    }
                    List<FaceResponse.Face> cookedFaces = new List<FaceResponse.Face>();
                    foreach (var faceResult in finalFaces)
                    {
                        // In normal recognition, faces that FaceController deems too small pass
                        // through unchanged and still unknown, with no embedding. Register and
                        // learn modes always attempt the embedding.
                        if (!isRegister && learnFace == null && FaceController.TooSmallToRecognize(faceResult))
                        {
                            cookedFaces.Add(faceResult);
                            continue;
                        }
                        // The crop is taken from squareMat, the full-size colour copy of the
                        // frame, in the same coordinates the faces were mapped back to.
                        using (Mat faceCrop = GetFaceInput(squareMat, faceResult))
                        {
                            // GetFaceInput returns null when the clipped box has no usable area.
                            // Such a face skips embedding but is still added below.
                            if (faceCrop != null && !faceCrop.IsEmpty)
                            {
                                // The embedding model runs with the same RunOptions as the
                                // detector, and its first output is taken as the embedding vector.
                                using (var output = ai.RunInference(face_session, runOptions, faceCrop, reader))
                                {
                                    float[] embedding = output[0].GetTensorDataAsSpan<float>().ToArray();
                                    // Scales the vector to unit length; for example, [3, 4] has
                                    // magnitude 5 and becomes [0.6, 0.8]. Embeddings stored by
                                    // register and learn modes and those passed to FindBestMatch
                                    // are all normalized here.
                                    float mag = (float)Math.Sqrt(embedding.Sum(v => v * v));
                                    for (int i = 0; i < embedding.Length; i++)
                                    {
                                        embedding[i] /= mag;
                                    }

                                    // Register mode keeps the first face's embedding, the model
                                    // ident it belongs to and a thumbnail, then breaks. The break
                                    // skips the later Add, so this face is added exactly once.
                                    if (isRegister)
                                    {
                                        result.Embedding = embedding;
                                        result.ModelIdent = reader.ident;
                                        result.Thumbnail = MatToBase64(faceCrop);
                                        cookedFaces.Add(faceResult);
                                        break;
                                    }
                                    else
                                    {
                                        if (learnFace != null)
                                        {
                                            // Learn mode hands the embedding and model ident to
                                            // the existing face's Learn and keeps a thumbnail for
                                            // RegisterFace to store. result.Embedding stays null
                                            // in this mode.
                                            learnFace.Learn(embedding, reader.ident);
                                            result.Thumbnail = MatToBase64(faceCrop);
                                        }
                                        else
                                        {
                                            // Matches only against templates for this model ident.
                                            // A match replaces the detector confidence with the
                                            // match score; with no match the face keeps its
                                            // detector score and stays unknown.
                                            var bestLocalMatch = Statics.Faces.FindBestMatch(embedding, reader.ident);
                                            if (bestLocalMatch.face != null)
                                            {
                                                faceResult.userid = bestLocalMatch.face.Name;
                                                faceResult.unknown = false;
                                                faceResult.confidence = bestLocalMatch.score;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // This line is reached by matched, unmatched and uncropped faces alike,
                        // but not after the register break or the too-small continue.
                        cookedFaces.Add(faceResult); // Add face even if it has a low similarity score
                    }
                    // The tracker receives the recognized faces before filtering, so the filter
                    // below reads whatever confidence and unknown values the faces hold after this
                    // call.
                    _faceTracker.SmoothFrame(cookedFaces);
                    float minThreshold = confidence / 100f;
                     // Filter and Answer faces
                    var final = cookedFaces
                        .Where(f =>
                        {
                            if (!f.unknown)
                            {
                                // 3. IMPOSED FLOOR: If it's a known face, ensure it doesn't dip below 
                                // the user's set confidence threshold due to 'unknown' status decay.
                                if (f.confidence < minThreshold && f.confidence > 0.1f)
                                {
                                    // Worked case: with a threshold of 0.6, a known face at 0.35
                                    // is raised to 0.6, while one at 0.08 keeps 0.08. Both are
                                    // kept, because known faces pass the filter at any confidence.
                                    f.confidence = minThreshold;
                                }
                                return true;
                            }

                            // Keep unknowns only if they meet the minimum visibility threshold
                            return f.confidence > minThreshold;
                        })
                        .ToList();
                    // Returned to the pool only after the crop loop, because every GetFaceInput
                    // call reads from it.
                    MatPool.Return(squareMat);
                    result.FaceResponse.predictions = final.ToArray();
                    return result;
                }
                finally
                {
                    // Disposed on every path, including the early returns and any exception thrown
                    // while parsing or embedding.
                    detections?.Dispose();
                }
            }
        }

        /// <summary>
        /// Decodes YOLO-style face output: one tensor of anchors, each with a center x, center y,
        /// width, height and face score in model-input pixels. The layout may be [1, channels,
        /// anchors] or [1, anchors, channels] and is worked out from the metadata dimensions. These
        /// faces carry no landmarks, so GetFaceInput falls back to a plain crop for them.
        /// </summary>
        private static List<FaceResponse.Face> ParseYolo(InferenceSession session, IReadOnlyList<OrtValue> detections, int width, int height, float scale, int padX, int padY, float conf)
        {
            List<FaceResponse.Face> rawFaces = new List<FaceResponse.Face>();

            var outputMetadataName = session.OutputNames[0];
            var dimensions = session.OutputMetadata[outputMetadataName].Dimensions;
            var output = detections[0].GetTensorDataAsSpan<float>();

            // --- 1. DYNAMIC DIMENSION RESOLUTION ---
            int dim_1, dim_2; // Representative of [dim_1, dim_2]

            // Dimension 0 is the batch; only dimensions 1 and 2 are used here.
            dim_1 = dimensions[1];
            dim_2 = dimensions[2];

            // Fallback for dynamic axes (represented as -1)
            if (dim_1 == -1 && dim_2 > 0) dim_1 = output.Length / dim_2;
            // A dynamic axis reported as -1 is recovered from the tensor length; for example,
            // 42000 floats with dim_2 8400 give dim_1 5.
            if (dim_2 == -1 && dim_1 > 0) dim_2 = output.Length / dim_1;

            // Determine Orientation
            // ONNX YOLO exports: [1, channels, anchors]
            // Channels (4 + classes) is always the smaller number.
            bool isChannelsFirst = dim_1 < dim_2; 
            // Example: [1, 5, 8400] gives 5 channels and 8400 anchors, and [1, 8400, 5] gives the
            // same values through the other branch.
            int channels = isChannelsFirst ? dim_1 : dim_2;
            int numAnchors = isChannelsFirst ? dim_2 : dim_1;

            // --- 2. THE UNIFIED EXTRACTION LOOP ---
            for (int i = 0; i < numAnchors; i++)
            {
                float cx, cy, w, h, yoloScore;

                if (isChannelsFirst)
                {
                    // Shape: [1, channels, anchors] 
                    // Elements are packed by channel, stepping by numAnchors
                    cx = output[i];
                    // With 8400 anchors, anchor 7 reads cx at 7, cy at 8407, w at 16807, h at
                    // 25207 and its score at 33607.
                    cy = output[numAnchors + i];
                    w = output[2 * numAnchors + i];
                    h = output[3 * numAnchors + i];

                    // Channel 4 is the face score for YOLOFace
                    yoloScore = output[4 * numAnchors + i]; 
                }
                else
                {
                    // Shape: [1, anchors, channels]
                    // Elements are packed by anchor, stepping by channels
                    int offset = i * channels;
                    
                    // With 5 channels, anchor 7 starts at offset 35, so cx, cy, w, h and the score
                    // sit at positions 35 to 39.
                    cx = output[offset];
                    cy = output[offset + 1];
                    w = output[offset + 2];
                    h = output[offset + 3];
                    
                    // Channel 4 is the face score
                    yoloScore = output[offset + 4]; 
                }

                // --- 3. CONFIDENCE GATE & SCALING ---
                if (yoloScore > conf)
                {
                    // Center and size become corners in model-input pixels; for example, cx 320
                    // and w 100 give x1 270 and x2 370.
                    float x1 = (cx - w / 2f);
                    float y1 = (cy - h / 2f);
                    float x2 = (cx + w / 2f);
                    float y2 = (cy + h / 2f);

                    // Corners go back to frame pixels, so with padX 0 and scale 0.5 an x1 of 270
                    // becomes 540. The int cast truncates toward zero.
                    int finalX1 = (int)((x1 - padX) / scale);
                    int finalY1 = (int)((y1 - padY) / scale);
                    int finalX2 = (int)((x2 - padX) / scale);
                    int finalY2 = (int)((y2 - padY) / scale);

                    // Every detected face starts unknown with userid "Unknown"; Process changes
                    // these only on a match.
                    rawFaces.Add(new FaceResponse.Face
                    {
                        confidence = yoloScore,
                        x_min = finalX1,
                        y_min = finalY1,
                        x_max = finalX2,
                        y_max = finalY2,
                        unknown = true,
                        userid = "Unknown",
                        Landmarks = null // YOLOFace doesn't output 5-point landmarks in this flat format
                    });
                }
            }
            return rawFaces;
        }
        /// <summary>
        /// Decodes RetinaFace's three outputs: box offsets, two-class scores and five-point
        /// landmark offsets, all relative to a fixed grid of prior boxes. Results are in frame
        /// pixels and include landmarks, so GetFaceInput can align these faces.
        /// </summary>
        private List<FaceResponse.Face> ParseRetina(InferenceSession session, IReadOnlyList<OrtValue> detections, int width, int height, float scale, int padX, int padY, float conf)
        {
            var rawFaces = new List<FaceResponse.Face>();

            var outputNames = session.OutputNames;
            int locIdx = Array.IndexOf(outputNames.ToArray(), "loc");
            int confIdx = Array.IndexOf(outputNames.ToArray(), "conf");
            int landIdx = Array.IndexOf(outputNames.ToArray(), "landmarks");
            // A name that is not found falls back to its usual position, so models exported with
            // other names still parse if they keep this order.
            if (locIdx == -1) locIdx = 0;
            if (confIdx == -1) confIdx = 1;
            if (landIdx == -1) landIdx = 2;

            var locData = detections[locIdx].GetTensorDataAsSpan<float>();
            var confData = detections[confIdx].GetTensorDataAsSpan<float>();
            var landData = detections[landIdx].GetTensorDataAsSpan<float>();

            // Total anchors calculation
            int totalAnchors = locData.Length / 4; // RetinaFace has 4 floats per location

            // 2. GENERATE PRIORS (Vital step)
            // RetinaFace uses a grid of anchors. If you don't generate these, 
            // your boxes will be in the wrong place.
            if (_cachedPriors == null || _cachedWidth != width || _cachedHeight != height)
            {
                // Priors are built from the current input size and anchor count and cached by
                // width and height, so frames of the same size reuse them.
                _cachedPriors = GeneratePriors(width, height, totalAnchors);
                _cachedWidth = width;
                _cachedHeight = height;
            }
            var priors = _cachedPriors;
            // These values scale the center offsets by 0.1 and the log size offsets by 0.2, for
            // boxes and landmarks alike.
            var variances = new float[] { 0.1f, 0.2f };


            // Iterate through anchors
            // Assuming locData is flat array of [N * 4]
            for (int i = 0; i < totalAnchors; i++)
            {
                // Check confidence (RetinaFace usually has 2 classes: background, face)
                // If conf output is [N, 2], we take index 1 (the face score)
                float faceProb = confData[i * 2 + 1];

                // Only anchors scoring above the gate are decoded; for all others the loc and
                // landmark data are never read.
                if (faceProb > conf)
                {
                    // 4. DECODING BOX (Standard RetinaFace Math)
                    float pX = priors[i, 0], pY = priors[i, 1], pW = priors[i, 2], pH = priors[i, 3];
                    float locX = locData[i * 4 + 0], locY = locData[i * 4 + 1], locW = locData[i * 4 + 2], locH = locData[i * 4 + 3];

                    // Worked case on a 640-wide input: prior cx 0.5 with pW 0.025 (16/640) and
                    // locX 2 give cx = 0.5 + 2 * 0.1 * 0.025 = 0.505, which becomes 323.2 pixels
                    // below. A locW of 0 gives w equal to the prior width.
                    float cx = pX + locX * variances[0] * pW;
                    float cy = pY + locY * variances[0] * pH;
                    float w = pW * (float)Math.Exp(locW * variances[1]);
                    float h = pH * (float)Math.Exp(locH * variances[1]);

                    // Priors and decoded boxes are fractions of the input, so they are multiplied
                    // by width and height before the pad and scale are removed.
                    float xmin = (cx - w / 2) * width;
                    float ymin = (cy - h / 2) * height;
                    float xmax = (cx + w / 2) * width;
                    float ymax = (cy + h / 2) * height;

                    var face = new FaceResponse.Face
                    {
                        confidence = faceProb,
                        x_min = (int)((xmin - padX) / scale),
                        y_min = (int)((ymin - padY) / scale),
                        x_max = (int)((xmax - padX) / scale),
                        y_max = (int)((ymax - padY) / scale),
                        unknown = true,
                        userid = "Unknown",
                        Landmarks = new PointF[5]
                    };

                    // 5. DECODING LANDMARKS
                    int landOffset = i * 10;
                    // Landmarks use ten floats per anchor, an x and a y for each of five points,
                    // and are decoded against the same prior as the box.
                    for (int l = 0; l < 5; l++)
                    {
                        float lX = landData[landOffset + (l * 2) + 0];
                        float lY = landData[landOffset + (l * 2) + 1];
                        float px = pX + (lX * variances[0] * pW);
                        float py = pY + (lY * variances[0] * pH);
                        face.Landmarks[l] = new PointF(
                            ((px * width) - padX) / scale,
                            ((py * height) - padY) / scale
                        );
                    }
                    rawFaces.Add(face);
                }
            }

            return rawFaces;
        }

        /// <summary>
        /// Decodes YuNet's outputs. For each stride of 8, 16 and 32 there are class, objectness,
        /// box and keypoint tensors, named cls_, obj_, bbox_ and kps_ followed by the stride. Each
        /// grid cell predicts one face as an offset from the cell plus a log size.
        /// </summary>
        private static List<FaceResponse.Face> ParseYuNet(InferenceSession session, IReadOnlyList<OrtValue> detections, int width, float scale, int padX, int padY, float conf)
        {
            List<FaceResponse.Face> rawFaces = new List<FaceResponse.Face>();

            // YuNet uses 3 strides (Feature Maps): 8, 16, 32
            var strides = new int[] { 8, 16, 32 };
            // Copied to a List so that IndexOf can find each output by name.
            var outputNames = session.OutputNames.ToList();

            // Note: For 640x640, stride 8 is the largest map (80x80) containing small faces.
            // Stride 32 is the smallest map (20x20) for large faces.
            foreach (var stride in strides)
            {
                // Find indices for this specific stride level
                int clsIdx = outputNames.IndexOf($"cls_{stride}");
                int objIdx = outputNames.IndexOf($"obj_{stride}");
                int bboxIdx = outputNames.IndexOf($"bbox_{stride}");
                int kpsIdx = outputNames.IndexOf($"kps_{stride}");

                // A stride whose four outputs are not all present is skipped and contributes no
                // faces.
                if (clsIdx < 0 || objIdx < 0 || bboxIdx < 0 || kpsIdx < 0) continue;

                var clsData = detections[clsIdx].GetTensorDataAsSpan<float>();
                var objData = detections[objIdx].GetTensorDataAsSpan<float>();
                var bboxData = detections[bboxIdx].GetTensorDataAsSpan<float>();
                var kpsData = detections[kpsIdx].GetTensorDataAsSpan<float>();

                // Calculate the dimension of this level's grid (e.g., 640/8 = 80)
                int featureMapW = width / stride;

                // Iterate through the flattened grid
                for (int i = 0; i < clsData.Length; i++)
                {
                    // 1. DECODE CONFIDENCE
                    // YuNet (YOLOX style) final score = sqrt(cls * obj)
                    // Some models have obj=1.0, but using sqrt is safer.
                    float clsScore = Math.Clamp(clsData[i], 0f, 1f);
                    // Both scores are clamped to the range 0 to 1 so that their geometric mean
                    // stays in that range; for example, cls 0.81 and obj 1.0 give 0.9.
                    float objScore = Math.Clamp(objData[i], 0f, 1f);
                    float finalScore = MathF.Sqrt(clsScore * objScore);

                    if (finalScore > conf)
                    {
                        // 2. DECODE GRID COORDINATES
                        // YuNet anchors are "Anchor-Free", meaning they predict the 
                        // distance from the grid center directly.
                        int row = i / featureMapW;
                        // Cells are stored row by row on a grid featureMapW cells wide. With width
                        // 640 and stride 8 the grid is 80 wide, so i 165 is row 2, column 5.
                        int col = i % featureMapW;

                        // 3. DECODE BOUNDING BOX
                        // bbox_x = (grid_x + dx) * stride
                        // bbox_w = exp(dw) * stride
                        int boxIdx = i * 4;
                        // Worked case: column 5, dx 0.5 and stride 8 give cx = (5 + 0.5) * 8 = 44,
                        // and a dw of 1 gives bw = e * 8, about 21.7 pixels.
                        float cx = (col + bboxData[boxIdx + 0]) * stride;
                        float cy = (row + bboxData[boxIdx + 1]) * stride;
                        float bw = MathF.Exp(bboxData[boxIdx + 2]) * stride;
                        float bh = MathF.Exp(bboxData[boxIdx + 3]) * stride;

                        // 4. DECODE LANDMARKS
                        // kps_x = (grid_x + dx) * stride
                        var face = new FaceResponse.Face
                        {
                            confidence = finalScore,
                            x_min = (int)((cx - bw / 2 - padX) / scale),
                            y_min = (int)((cy - bh / 2 - padY) / scale),
                            x_max = (int)((cx + bw / 2 - padX) / scale),
                            y_max = (int)((cy + bh / 2 - padY) / scale),
                            unknown = true,
                            userid = "Unknown",
                            Landmarks = new PointF[5]
                        };

                        int kpsBase = i * 10;
                        for (int l = 0; l < 5; l++)
                        {
                            // Keypoints use the cell's column and row like the center does, ten
                            // floats per cell, then the same pad and scale mapping as the box.
                            float kX = (kpsData[kpsBase + l * 2 + 0] + col) * stride;
                            float kY = (kpsData[kpsBase + l * 2 + 1] + row) * stride;
                            face.Landmarks[l] = new PointF((kX - padX) / scale, (kY - padY) / scale);
                        }

                        rawFaces.Add(face);
                    }
                }
            }

            return rawFaces;
        }

        /// <summary>
        /// Decodes SCRFD's nine outputs by position: three score tensors, then three box tensors,
        /// then three keypoint tensors, each group in stride order 8, 16, 32. Each grid cell has
        /// two anchors, and boxes are distances from the cell's corner point to the four edges, in
        /// units of stride.
        /// </summary>
        private List<FaceResponse.Face> ParseSCRFD(IReadOnlyList<OrtValue> detections, int width, int height, float scale, int padX, int padY, float conf)
        {
            var faces = new List<FaceResponse.Face>();
            int[] strides = { 8, 16, 32 };
            int numAnchors = 2; // Standard for SCRFD

            for (int i = 0; i < strides.Length; i++)
            {
                var stride = strides[i];
                // Output order is [scores..., bboxes..., kps...]
                var score = detections[i].GetTensorDataAsSpan<float>();
                // Output i is the score tensor for stride i, and i + 3 and i + 6 are the matching
                // box and keypoint tensors. The model must emit its outputs in exactly this order.
                var bbox = detections[i + 3].GetTensorDataAsSpan<float>();
                var kps = detections[i + 6].GetTensorDataAsSpan<float>();

                // Grid size per stride by integer division; for example, a 640x640 input at stride
                // 8 gives 80 by 80 cells.
                int h = height / stride;
                int w = width / stride;

                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        for (int a = 0; a < numAnchors; a++)
                        {
                            // Flattened index over row, column and anchor. On an 80-wide grid, y
                            // 1, x 3, anchor 1 gives (80 + 3) * 2 + 1 = 167. Boxes use four floats
                            // and keypoints ten floats per index.
                            int index = (y * w + x) * numAnchors + a;
                            float s = score[index];

                            if (s > conf)
                            {
                                // The anchor point is the cell's top-left corner scaled by stride,
                                // with no half-cell offset; for example, x 10 at stride 8 is 80.
                                float cx = x * stride;
                                float cy = y * stride;
                                int bOff = index * 4;

                                // Left and top distances are subtracted and right and bottom
                                // distances added. With cx 80, bbox[0] 2 and stride 8, x1 is 80 -
                                // 16 = 64.
                                float x1 = cx - bbox[bOff + 0] * stride;
                                float y1 = cy - bbox[bOff + 1] * stride;
                                float x2 = cx + bbox[bOff + 2] * stride;
                                float y2 = cy + bbox[bOff + 3] * stride;

                                var face = new FaceResponse.Face
                                {
                                    confidence = s,
                                    x_min = (int)((x1 - padX) / scale),
                                    y_min = (int)((y1 - padY) / scale),
                                    x_max = (int)((x2 - padX) / scale),
                                    y_max = (int)((y2 - padY) / scale),
                                    unknown = true,
                                    userid = "Unknown",
                                    Landmarks = new PointF[5]
                                };

                                int kOff = index * 10;
                                for (int p = 0; p < 5; p++)
                                {
                                    // Keypoints are offsets from the same anchor point, also in
                                    // units of stride.
                                    float lx = cx + kps[kOff + p * 2] * stride;
                                    float ly = cy + kps[kOff + p * 2 + 1] * stride;
                                    face.Landmarks[p] = new PointF((lx - padX) / scale, (ly - padY) / scale);
                                }
                                faces.Add(face);
                            }
                        }
                    }
                }
            }
            return faces;
        }
        /// <summary>
        /// Builds RetinaFace priors as fractions of the input. For steps 8, 16 and 32 it lays a
        /// grid of ceil(size / step) cells and puts two square priors per cell, with the sizes
        /// listed for that step. For a 640x640 input that is 80x80x2 + 40x40x2 + 20x20x2 = 16800
        /// priors, which must equal the model's anchor count for the offsets to line up.
        /// </summary>
        private float[,] GeneratePriors(int inputW, int inputH, int totalAnchors)
        {
            var min_sizes = new int[][] { new[] { 16, 32 }, new[] { 64, 128 }, new[] { 256, 512 } };
            var steps = new int[] { 8, 16, 32 };
            var priors = new float[totalAnchors, 4];
            int anchorIdx = 0;

            for (int i = 0; i < steps.Length; i++)
            {
                int step = steps[i];
                int fW = (int)Math.Ceiling((double)inputW / step);
                int fH = (int)Math.Ceiling((double)inputH / step);

                for (int y = 0; y < fH; y++)
                {
                    for (int x = 0; x < fW; x++)
                    {
                        foreach (int minSize in min_sizes[i])
                        {
                            // Stops once the array is full, so a smaller anchor count from the
                            // model never writes past totalAnchors.
                            if (anchorIdx >= totalAnchors) return priors;
                            // Centers sit at cell midpoints; for example, x 0 at step 8 on a
                            // 640-wide input gives 4/640 = 0.00625.
                            priors[anchorIdx, 0] = (x + 0.5f) * step / inputW; // cx
                            priors[anchorIdx, 1] = (y + 0.5f) * step / inputH; // cy
                            priors[anchorIdx, 2] = (float)minSize / inputW;    // w
                            priors[anchorIdx, 3] = (float)minSize / inputH;    // h
                            anchorIdx++;
                        }
                    }
                }
            }
            return priors;
        }

        /// <summary>
        /// Greedy non-maximum suppression: the highest-scoring remaining face is kept, every face
        /// overlapping it above iouThreshold is removed, and this repeats until none remain. Empty
        /// input gives an empty list, and ties keep their input order because OrderByDescending is
        /// stable.
        /// </summary>
        private List<FaceResponse.Face> ApplyFaceNMS(List<FaceResponse.Face> rawFaces, float iouThreshold)
        {
            var finalFaces = new List<FaceResponse.Face>();
            var orderedFaces = rawFaces.OrderByDescending(f => f.confidence).ToList();

            while (orderedFaces.Count > 0)
            {
                var currentBest = orderedFaces[0];
                finalFaces.Add(currentBest);
                orderedFaces.RemoveAt(0);
                // Faces removed here never reach finalFaces, even if they would have suppressed
                // others.
                orderedFaces.RemoveAll(other => CalculateIoU(currentBest, other) > iouThreshold);
            }

            return finalFaces;
        }

        /// <summary>
        /// Intersection over union of two integer boxes, from 0 to 1. Boxes (0,0)-(10,10) and
        /// (5,0)-(15,10) share 50 of 150 total area, giving 0.33, which is below the 0.45 used by
        /// Process, so both survive.
        /// </summary>
        private float CalculateIoU(FaceResponse.Face boxA, FaceResponse.Face boxB)
        {
            int xA = Math.Max(boxA.x_min, boxB.x_min);
            int yA = Math.Max(boxA.y_min, boxB.y_min);
            int xB = Math.Min(boxA.x_max, boxB.x_max);
            int yB = Math.Min(boxA.y_max, boxB.y_max);

            // A negative overlap width or height clamps to zero, so disjoint or edge-touching
            // boxes return 0 at once.
            int interArea = Math.Max(0, xB - xA) * Math.Max(0, yB - yA);
            if (interArea == 0) return 0f;

            int boxAArea = Math.Max(0, boxA.x_max - boxA.x_min) * Math.Max(0, boxA.y_max - boxA.y_min);
            int boxBArea = Math.Max(0, boxB.x_max - boxB.x_min) * Math.Max(0, boxB.y_max - boxB.y_min);
            int unionArea = boxAArea + boxBArea - interArea;

            // Guards the division when the boxes have no area.
            if (unionArea <= 0) return 0f;
            return (float)interArea / unionArea;
        }

        /// <summary>
        /// Makes the stored thumbnail: the crop is shrunk to 64x64 with area interpolation, encoded
        /// with a pooled encoder at the camera's save quality, and returned as Base64. Returns null
        /// for a null or empty crop.
        /// </summary>
        private string MatToBase64(Mat faceCrop)
        {
            if (faceCrop == null || faceCrop.IsEmpty)
                return null;

            // 1. Resize the Mat to thumbnail size
            using (Mat thumbMat = new Mat())
            {
                CvInvoke.Resize(faceCrop, thumbMat, new Size(64, 64), 0, 0, Inter.Area);

                // 2. Encode once at the end
                Imaging.Encoder enc = EncoderPool.Pool.Get();
                Mat convert = null;
                try
                {
                    var jpg = enc.EncodeSingleImageToSpan(thumbMat, Processing.RealSize(thumbMat), _camera.CameraObject.savelocal.quality, "");
                    return Convert.ToBase64String(jpg);
                }
                finally
                {
                    // The encoder goes back to the pool whether encoding succeeds or throws.
                    EncoderPool.Pool.Return(enc);
                    MatPool.Return(convert);
                }
            }
        }

        /// <summary>
        /// Target positions for the five landmarks in the 112x112 crop that GetFaceInput produces.
        /// The landmark order from the parsers must match this order.
        /// </summary>
        private readonly static PointF[] dstPoints = new PointF[] {
            new PointF(38.2946f, 51.6963f),
            new PointF(73.5318f, 51.5014f),
            new PointF(56.0252f, 71.7366f),
            new PointF(41.5493f, 92.3655f),
            new PointF(70.7299f, 92.2041f)
        };
        /// <summary>
        /// Produces the 112x112 input for the embedding model. With five landmarks, it estimates a
        /// rotation, uniform scale and translation that maps them onto dstPoints using RANSAC, then
        /// warps the frame. Without landmarks, or when estimation yields no matrix, it resizes the
        /// box clipped to the frame. The caller owns and disposes the returned Mat, and null means
        /// the clipped box is too small.
        /// </summary>
        private Mat GetFaceInput(Mat rgbFrame, FaceResponse.Face facePred)
        {
            // Allocated up front so that both paths write into it; it is disposed here only on the
            // null return.
            Mat output = new Mat();
            bool aligned = false;

            // 1. Attempt High-Accuracy Alignment (Similarity Transform)
            if (facePred.Landmarks != null && facePred.Landmarks.Length == 5)
            {
                using (VectorOfPointF srcPts = new VectorOfPointF(facePred.Landmarks))
                using (VectorOfPointF dstVec = new VectorOfPointF(dstPoints))
                {
                    // Estimate the similarity matrix (Rotation + Scale + Translation)
                    using (Mat mat = CvInvoke.EstimateAffinePartial2D(srcPts, dstVec, null, Emgu.CV.CvEnum.RobustEstimationAlgorithm.Ransac, 3.0, 2000, 0.99, 10))
                    {
                        // A null or empty matrix means the estimate failed, which leaves aligned
                        // false so the crop below runs instead.
                        if (mat != null && !mat.IsEmpty)
                        {
                            // Warp directly into our pre-allocated output
                            CvInvoke.WarpAffine(rgbFrame, output, mat, new Size(112, 112), Inter.Linear);
                            aligned = true;
                        }
                    }
                }
            }

            // 2. Fallback: Optimized Non-Aligned Crop
            if (!aligned)
            {
                // Clamp bounds and perform safe ROI resize
                Rectangle safeRect = new Rectangle(facePred.x_min, facePred.y_min, facePred.x_max - facePred.x_min, facePred.y_max - facePred.y_min);
                // Clips the box to the frame, since parser boxes can extend past the edges or
                // start at negative coordinates.
                safeRect.Intersect(new Rectangle(0, 0, rgbFrame.Width, rgbFrame.Height));

                // A clipped box of one pixel or less in either direction, including one wholly
                // outside the frame, yields null.
                if (safeRect.Width > 1 && safeRect.Height > 1)
                {
                    // The Mat built on safeRect refers to that region of rgbFrame, so disposing it
                    // after the resize leaves rgbFrame intact.
                    using (Mat cropped = new Mat(rgbFrame, safeRect))
                    {
                        CvInvoke.Resize(cropped, output, new Size(112, 112), 0, 0, Inter.Cubic);
                    }
                }
                else { output.Dispose(); return null; }
            }

            return output;
        }

        /// <summary>
        /// Removes the stored face with this ident and saves the list. An unknown ident is not
        /// treated as an error and still returns "OK".
        /// </summary>
        public override async Task<string> DeleteFace(string ident, System.Threading.CancellationToken ct = default)
        {
            var localFace = Statics.Faces.GetFace(ident);
            if (localFace != null)
            {
                Statics.Faces.faces.Remove(localFace);
                Statics.SaveFaces(true);
            }
            return "OK";
        }

        /// <summary>
        /// Lists each stored face's name, ident and thumbnail straight from Statics.Faces.
        /// </summary>
        public override async Task<List<FaceDetail>> ListFaces(System.Threading.CancellationToken ct = default)
        {
            var result = new List<FaceDetail>();
            foreach (var f in Statics.Faces.faces)
            {
                result.Add(new FaceDetail(f.Name, f.Ident, f.Thumbnail));
            }
            return result;
        }

        /// <summary>
        /// Adds a new face or teaches an existing one. An empty userid creates a new entry from the
        /// single face in jpeg; a userid selects an existing face, renames it and, if jpeg is
        /// given, learns from it. Returns the face's ident on success or a short status code on
        /// failure. Detection uses a fixed 80 percent gate instead of the camera's setting.
        /// </summary>
        public override async Task<string> RegisterFace(string name, string userid, byte[] jpeg, System.Threading.CancellationToken ct = default)
        {
            if (!Available)
                return "licenserequired";
            ConfigurationData.Face learnFace = null;
            if (!string.IsNullOrEmpty(userid))
            {
                // An unknown id fails before anything is changed.
                learnFace = Statics.Faces.faces.FirstOrDefault(p => p.Ident == userid);
                if (learnFace == null)
                    return "facenotlisted";
                learnFace.Name = name;
                // With no image, the rename is saved and the existing ident returned at once.
                if (jpeg == null)
                {
                    Statics.SaveFaces(true);
                    return userid;
                }
            }

            // Past this point an image is required, which matters for new faces since existing
            // ones without an image have already returned.
            if (jpeg == null)
                return "addimage";

            // A name made only of whitespace is rejected.
            if (String.IsNullOrEmpty(name.Trim()))
                return "entername";

            Imaging.Decoder dec = null;
            try
            {
                dec = DecoderPool.Pool.Get();
                // Decodes jpeg with a pooled decoder; the decoder is returned in finally on every
                // path.
                Mat sourceMat = dec.DecodeSingleImage(jpeg, 0);
                if (sourceMat.IsEmpty)
                    return "errordecoding";

                // isRegister is true only for new faces, and existing faces pass learnFace
                // instead, so exactly one of the two modes applies.
                var result = await Process(_faceController, sourceMat, 80, learnFace, string.IsNullOrEmpty(userid)).ConfigureAwait(false);
                if (result == null)
                    return "nofacefound";

                // Compared by reference against the shared sentinel.
                if (result == InternalProcessResult.MultipleFaces)
                    return "multiplefaces";

                // Detector output with no face above the gate produces an empty list here rather
                // than null.
                if (result.FaceResponse.predictions.Length == 0)
                    return "nofacefound";


                // add it to internal database
                if (learnFace != null)
                    learnFace.Thumbnail = result.Thumbnail;

                // A new face gets a fresh GUID ident and one template holding the registration
                // embedding and its model ident.
                if (learnFace == null)
                {
                    ConfigurationData.Face newFace = new ConfigurationData.Face()
                    {
                        Name = name,
                        Ident = Guid.NewGuid().ToString(),
                        Templates = new List<ConfigurationData.FaceTemplate>
                        {
                            new ConfigurationData.FaceTemplate
                            {
                                Embedding = result.Embedding,
                                Model = result.ModelIdent,
                            }
                        },
                        Thumbnail = result.Thumbnail,
                    };
                    learnFace = newFace;
                    Statics.Faces.faces.Add(learnFace);
                }
                // Both the learn path and the new-face path persist the list before returning the
                // ident.
                Statics.SaveFaces(true);
                return learnFace.Ident;
            }
            finally
            {
                // Runs even after early returns such as "errordecoding".
                DecoderPool.Pool.Return(dec);
            }
        }
    }
}
