/*
 * Runs local ONNX object detection for one camera and maps the results back to boxes in the
 * original frame. GetModelDefinition resolves the configured model ident, caches the definition,
 * and rebuilds the label list when the model or its class string changes. Translate and Process
 * call it first, while ClassesJSON uses whatever labels the last call left. Process gets a
 * session, runs inference through the ObjectController, then picks a decoder for each output from
 * its tensor shape: post-NMS rows are decoded here and filtered by a per-class NMS, and raw
 * layouts go to NanoDetDecoder.
 */
using AlmeLio.AI.Models;
using AlmeLio.AI.ONNX;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Text.Json;
using ConfigurationData;
using FoundObject = AlmeLio.AI.Models.ObjectResponse.FoundObject;

namespace AlmeLio.AI.ObjectRecognizers
{
    public class AgentObjectRecognizer : BaseObject, IObjectRecognizer
    {
        List<string>? _labels;
        /// <summary>
        /// _modelDef and _cachedIdent cache the resolved definition for the current ident;
        /// _lastModel and _lastclasses record what _labels was built from.
        /// </summary>
        ConfigurationData.configurationAIModel _modelDef;
        string _cachedIdent;
        ConfigurationData.configurationAIModel _lastModel;
        string _lastclasses;
        private NanoDetDecoder _nanoDecoder = new NanoDetDecoder();

        /// <summary>
        /// Hides the base Installed, which reads the controller; this one starts true and is seen
        /// only through a reference typed as AgentObjectRecognizer.
        /// </summary>
        public new bool Installed { get; set; } = true;

        public AgentObjectRecognizer(Camera camera, ObjectController objectController, ConfigurationData.objectsCameraObjectdetect settings = null) : base(camera, objectController, settings)
        {
            GetModelDefinition(); //just get the labels
        }

        public override bool Available => !Statics.Restricted;
        public override string EndPoint => "";
        public override string APIKey => "";
        public override string Name => "Internal";
        public override string Model => "AgentDVR";

        ConfigurationData.configurationAIModel GetModelDefinition()
        {
            var ident = _obj.modelident;

            // The lookup reruns only when the ident changes (compared without case) or nothing is
            // cached yet.
            if (!string.Equals(_cachedIdent, ident, StringComparison.OrdinalIgnoreCase) || _modelDef == null)
            {
                // The lookup tries internal models first, then configured models, then a fixed
                // internal model; First throws if that fallback is absent.
                _cachedIdent = ident;

                // resolve keyword idents (e.g. "high-recall", "background-removal", "default")
                // to the real GUID before looking up the model definition
                var resolvedIdent = ModelDefinition.ResolveObjectModelIdent(ident);

                // both internal and external models
                _modelDef =
                    ModelDefinition.InternalModels.FirstOrDefault(p => p.ident == resolvedIdent)
                    ?? Statics.Conf.AIModels.FirstOrDefault(p => p.ident == resolvedIdent)
                    ?? ModelDefinition.InternalModels.First(p => p.ident == "bef9b4c4-2c1e-48d0-98fd-91b13b4285ec");
            }

            ConfigurationData.configurationAIModel modelDef = _modelDef;
            // Labels are rebuilt when the definition object or its class text changes; classes "
            // person, car,,dog" gives [person, car, dog] because entries are trimmed and empty
            // ones dropped.
            if (modelDef != _lastModel || !string.Equals(_lastclasses, modelDef.classes, StringComparison.OrdinalIgnoreCase))
            {
                _lastModel = modelDef;
                _lastclasses = modelDef.classes;
                _labels = (modelDef.classes ?? "")
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => x.Length > 0)
                    .ToList();
            }
            return modelDef;
        }

        public string Translate(string classes, string lc, out string valueList)
        {
            GetModelDefinition();

            var classList = classes.Split(',');

            var translatedClassesList = new System.Text.StringBuilder();
            var valueListBuilder = new System.Text.StringBuilder();

            foreach (var detection in classList)
            {
                if (string.IsNullOrEmpty(detection)) 
                    continue;

                // With labels [person, car] and classes "Person, boat,car", the value list becomes
                // "person,car" and the return holds their localized names in the same order;
                // "boat" is dropped because the model lacks it.
                var cleanDetection = detection.ToLower().Trim();

                // filter out classes the model doesn't know
                if (!_labels.Contains(cleanDetection, StringComparer.OrdinalIgnoreCase)) continue;

                // sanitize
                if (valueListBuilder.Length > 0) valueListBuilder.Append(',');
                valueListBuilder.Append(cleanDetection.Replace(",", ""));
                // Commas are stripped from each localized name so it cannot add extra entries to
                // the comma-separated result.
                var translatedClass = LocRm.GetWebString($"ai_{cleanDetection}", lc, cleanDetection).Replace(",", "");

                if (translatedClassesList.Length > 0) translatedClassesList.Append(',');
                translatedClassesList.Append(translatedClass);
            }

            valueList = valueListBuilder.ToString();
            return translatedClassesList.ToString();
        }

        public string ClassesJSON(string lc)
        {
            var d = new System.Text.StringBuilder("[");
            // Labels are sorted and each becomes an {original, translated} object, with
            // JsonSerializer.Serialize quoting and escaping the strings; the length check skips
            // the comma right after the opening bracket.
            foreach (var classStr in _labels.OrderBy(p => p).ToList())
            {
                if (string.IsNullOrEmpty(classStr)) continue;
                if (d.Length > 1) d.Append(',');

                var trans = LocRm.GetWebString($"ai_{classStr}", lc, classStr);
                d.Append("{\"original\":");
                d.Append(JsonSerializer.Serialize(classStr));
                d.Append(",\"translated\":");
                d.Append(JsonSerializer.Serialize(trans));
                d.Append("}");
            }
            d.Append("]");
            return d.ToString();
        }


        public override async Task<List<FoundObject>> Process(ArraySegment<byte> jpeg, Mat frame)
        {
            var model = GetModelDefinition();

            try
            {
                var session = await ModelHelper.GetSessionForModel(model,
                    _obj.usegpu, _obj.device, _camera.CameraObject.id.ToString()).ConfigureAwait(false);

                Mat? preprocessed = null;
                using var runOptions = new RunOptions();
                using var results = _objectController.RunInference(session, runOptions,
                    frame, model, out int originalWidth, out int originalHeight,
                    out float scale, out int padX, out int padY,
                    out preprocessed,
                    false);

                // The preprocessed Mat is returned to the pool right after inference, before
                // decoding, which reads only the results.
                MatPool.Return(preprocessed);

                // An empty result, like any exception caught below, yields null rather than an
                // empty list.
                if (results == null || results.Count == 0)
                    return null;

                var found = new List<FoundObject>();

                for (var outputIdx = 0; outputIdx < session.OutputNames.Count; outputIdx++)
                {
                    var outputName = session.OutputNames[outputIdx];
                    var dims = session.OutputMetadata[outputName].Dimensions;
                    // POST-NMS  [N, 6] OR  [1, N, 6]: last dimension is 6 or 7
                    int stride = dims[dims.Length - 1];

                    var outputSpan = results[outputIdx].GetTensorDataAsSpan<float>();

                    var labels = _labels;
                    var lc = labels.Count;
                    // Thresholds are stored as percentages: a confidence of 45 becomes 0.45, and
                    // defaultNms is scaled the same way.
                    float model_nms = model.defaultNms / 100f;
                    // For an 80-label model the expected widths are 85 for this raw form (five
                    // leading values plus one per class), 84 for nanoStride and 112 for the legacy
                    // stride.
                    int rawStride = 5 + lc;

                    int nanoStride = 4 + lc;
                    int legacyNanoStride = lc + 32;

                    bool is3D = dims.Length == 3;
                    var shapeOfOutput = "[" + string.Join(", ", dims) + "]";

                    // The checks run in this order, so a last dimension of 6 or 7 is always
                    // decoded as post-NMS, even for a two-label model in [1, N, 6] layout whose
                    // nanoStride is also 6.
                    if (model.modelHasNms || stride == 6 || stride == 7)
                    {
                        if (stride == 6 || stride == 7)
                            ProcessOutput(outputSpan, found, padX, padY, scale, stride);
                        else
                            throw new ApplicationException($"ModelHasNms=true but output shape is {shapeOfOutput}. " +
                                "Only 6/7 post-NMS format is supported.");
                    }
                    else if (stride == legacyNanoStride)
                    {
                        _nanoDecoder.ProcessOutput(outputSpan, found, originalWidth, originalHeight,
                            _obj.confidence / 100f, model_nms, labels, padX, padY, scale);
                    }
                    else if (is3D && dims[1] == nanoStride)
                    {
                        // A second dimension of 4 plus the label count places the box values and
                        // class scores along dimension 1; the next branch handles the same values
                        // along the last dimension.
                        _nanoDecoder.ProcessYoloV8Raw(outputSpan, found, originalWidth, originalHeight,
                            _obj.confidence / 100f, model_nms, labels, padX, padY, scale);
                    }
                    else if (is3D && dims[2] == nanoStride)
                    {
                        _nanoDecoder.ProcessYoloV8RowMajor(outputSpan, found, originalWidth, originalHeight,
                            _obj.confidence / 100f, model_nms, labels, padX, padY, scale);
                    }
                    else if (is3D && stride == rawStride)
                    {
                        _nanoDecoder.ProcessYoloV5Raw(outputSpan, found, originalWidth, originalHeight,
                            _obj.confidence / 100f, model_nms, labels, padX, padY, scale);
                    }
                    else
                    {
                        throw new ApplicationException($"Model Output '{outputName}' Shape: {shapeOfOutput} not recognized.");
                    }
                }

                return found;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera);
            }

            return null;
        }

        void ProcessOutput(ReadOnlySpan<float> outputSpan, List<FoundObject> found, int padX, int padY, float scale, int stride)
        {
            // post-NMS rows: [0]=x1  [1]=y1  [2]=x2  [3]=y2  [4]=conf  [5]=classId
            // with stride 7 each row starts with an extra leading value (offset of 1)

            float confThreshold = _obj.confidence / 100f;
            // With stride 7 every field shifts by one: for the row starting at i = 7, confidence
            // is read at index 12 and the class id at 13.
            int nms_offset = (stride == 7) ? 1 : 0;

            var foundRaw = new List<FoundObject>();
            for (int i = 0; i < outputSpan.Length; i += stride)
            {
                float confidence = outputSpan[i + nms_offset + 4];

                if (confidence < confThreshold)
                    continue;

                // Coordinates are in the padded model input; subtracting the pad and dividing by
                // scale maps them back, so x1 = 340 with padX = 20 and scale 0.5 gives x_min 640.
                float x1 = outputSpan[i + nms_offset];
                float y1 = outputSpan[i + nms_offset + 1];
                float x2 = outputSpan[i + nms_offset + 2];
                float y2 = outputSpan[i + nms_offset + 3];

                // The class id is stored as a float and truncated; ids at or beyond the label
                // count are skipped.
                int classIndex = (int)outputSpan[i + nms_offset + 5];

                if (classIndex >= _labels.Count) continue;

                // FoundObject is original dimensions
                foundRaw.Add(new FoundObject()
                {
                    confidence = confidence,
                    label = _labels[classIndex],
                    x_min = (int)((x1 - padX) / scale),
                    y_min = (int)((y1 - padY) / scale),
                    x_max = (int)((x2 - padX) / scale),
                    y_max = (int)((y2 - padY) / scale)
                });
            }

            // Run NMS
            float nmsThreshold = 0.45f;
            // Rows are filtered again with a fixed 0.45 IoU threshold, independent of the model's
            // defaultNms.
            var filtered = ApplyNMS(foundRaw, nmsThreshold);
            found.AddRange(filtered);
        }

        public List<FoundObject> ApplyNMS(List<FoundObject> rawDetections, float iouThreshold)
        {
            var keep = new List<FoundObject>();

            // ensure NMS is done per-class
            var classes = rawDetections.GroupBy(d => d.label);

            foreach (var group in classes)
            {
                // In each label group the most confident box is kept and every remaining box that
                // overlaps it by more than the threshold is dropped, repeating until the group is
                // empty; boxes with different labels never suppress each other.
                var groupDetections = group.OrderByDescending(b => b.confidence).ToList();

                while (groupDetections.Count > 0)
                {
                    var current = groupDetections[0];
                    keep.Add(current);
                    groupDetections.RemoveAt(0);

                    // Remove boxes with high overlap (IoU) with the box we just kept
                    groupDetections.RemoveAll(b => CalculateIoU(current, b) > iouThreshold);
                }
            }
            return keep;
        }

        private float CalculateIoU(FoundObject boxA, FoundObject boxB)
        {
            // Calculate intersection area
            int xA = Math.Max(boxA.x_min, boxB.x_min);
            int yA = Math.Max(boxA.y_min, boxB.y_min);
            int xB = Math.Min(boxA.x_max, boxB.x_max);
            int yB = Math.Min(boxA.y_max, boxB.y_max);

            // Disjoint boxes give zero intersection; returning early there also means both areas
            // below are positive, so the union is never zero.
            int interArea = Math.Max(0, xB - xA) * Math.Max(0, yB - yA);
            if (interArea == 0) return 0f;

            // Calculate union area
            int boxAArea = Math.Max(0, (boxA.x_max - boxA.x_min)) * Math.Max(0, (boxA.y_max - boxA.y_min));
            int boxBArea = Math.Max(0, (boxB.x_max - boxB.x_min)) * Math.Max(0, (boxB.y_max - boxB.y_min));

            // For example, boxes (0,0,10,10) and (5,0,15,10) share 50 of a 150 union, giving an
            // IoU of 0.33, below the 0.45 used by ProcessOutput, so both are kept.
            return (float)interArea / (boxAArea + boxBArea - interArea);
        }

    }
}
