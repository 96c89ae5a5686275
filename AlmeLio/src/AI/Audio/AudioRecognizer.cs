/*
 * Classifies microphone audio into sound classes with an ONNX model and passes each frame through
 * unchanged. ProcessAudioFrame takes the first channel of each 16-bit frame, scales it to floats,
 * resamples it and writes it into a feature buffer. Each time 64×96 feature values are ready, it
 * copies them as one patch to OnPatchReceived and then consumes only half, so patches overlap.
 * OnPatchReceived runs the model, keeps the top three scores above the microphone's confidence,
 * writes a summary and JSON, and raises alerts or MQTT events for labels in the find set. The
 * class map is loaded lazily from a CSV resource into static collections shared by every instance
 * and by Translate and ClassesJSON.
 */
using AlmeLio.AI.ONNX;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlmeLio.AI.Audio
{
    public class AudioRecognizer
    {
        private Microphone _mic;
        private static Dictionary<int, YamClass> _classesById;
        private static Dictionary<string, YamClass> _classesByName;
        /// <summary>
        /// Kept across calls so that a patch can span audio from several frames.
        /// </summary>
        private AudioFeatureBuffer _featureBuffer = new AudioFeatureBuffer(160, 400, 64);
        private InferenceSession modelSession;

        private string _inputNameCache;
        private readonly List<NamedOnnxValue> _onnxContainer = new List<NamedOnnxValue>();
        private readonly List<string> _foundLabels = new List<string>();
        private readonly StringBuilder _aiJsonBuilder = new StringBuilder(1024);
        private readonly StringBuilder _summaryBuilder = new StringBuilder(256);

        private double _inferenceTimeTotal;
        private long _timestamp;
        private readonly Queue<double> _inferenceTimes = new Queue<double>();
        private DateTime _lastError = DateTime.MinValue;
        /// <summary>
        /// Reused for every patch and overwritten before each model run.
        /// </summary>
        private readonly float[] _featurePatch = new float[64 * 96];
        public AudioRecognizer(Microphone mic)
        {
            _mic = mic;
        }
        public void Mark()
        {
            _timestamp = Stopwatch.GetTimestamp();
        }
        /// <summary>
        /// Keeps a rolling total of the last three timings, e.g. 10, 20, 30 give 60; adding 40
        /// gives 100, then dequeuing 10 leaves 90.
        /// </summary>
        public void MarkComplete()
        {
            double stamp = Stopwatch.GetElapsedTime(_timestamp).TotalMilliseconds;
            _inferenceTimes.Enqueue(stamp);

            _inferenceTimeTotal += stamp;
            if (_inferenceTimes.Count > 3)
            {
                _inferenceTimeTotal -= _inferenceTimes.Dequeue();
            }
        }
        public int InferenceTimeMs
        {
            get
            {
                if (_inferenceTimes.Count == 0)
                {
                    return 0;
                }
                // Average over at most three runs, so 90 over 3 gives 30; the result is rounded
                // and clamped to int.MaxValue.
                double ave = _inferenceTimeTotal / _inferenceTimes.Count;
                return ave >= int.MaxValue ? int.MaxValue : (int)Math.Round(ave);
            }
        }

        private static List<YamClass> _classes;
        private static List<YamClass> Classes
        {
            get
            {
                // Built once; later calls return the cached list, and _classesById/_classesByName
                // are filled at the same time.
                if (_classes != null)
                {
                    return _classes;
                }
                var classes = new List<YamClass>();
                string text = Helper.GetResourceText("yamnet_class_map.csv");

                // Splitting on both CR and LF with empty entries removed handles either line
                // ending; the loop starts at 1 to skip the header row.
                var lines = text.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                for (int n = 1; n < lines.Length; n++)
                {
                    var line = lines[n];
                    var items = line.Split(',');
                    int id = Convert.ToInt32(items[0]);
                    string name = items[2];
                    // A quoted name may contain commas, so everything from the first quote is
                    // taken and the quotes are trimmed instead of using the third column.
                    if (line.Contains("\""))
                    {
                        name = line.Substring(line.IndexOf("\"")).Trim('"');
                    }
                    // Commas become dashes so names can later be joined into comma-separated
                    // lists; Translate(label) turns "- " back into ", " for display.
                    name = name.Replace(",", "-").ToLowerInvariant();
                    classes.Add(new YamClass(id, name));
                }
                classes.Sort((x, y) => string.Compare(x.name, y.name));
                _classes = classes;
                // ToDictionary throws if two rows share an id or a lowercased name.
                _classesById = _classes.ToDictionary(c => c.id);
                _classesByName = _classes.ToDictionary(c => c.name);

                return _classes;
            }
        }
        /// <summary>
        /// Keeps only names found in the class map and returns their localized forms, with the
        /// canonical names in valueList. For example, "Speech, Dog,foo" gives valueList
        /// "speech,dog" when both are known and drops foo; null or empty input gives two empty
        /// strings.
        /// </summary>
        public string Translate(string classes, string lc, out string valueList)
        {
            // Reading Classes loads _classesByName before it is used.
            _ = Classes;
            var names = (classes ?? "").Split(',');
            string txt = "";
            valueList = "";
            foreach (var name in names)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    var cname = name.ToLower().Trim();
                    if (_classesByName.ContainsKey(cname))
                    {
                        valueList = valueList + (cname.Replace(",", "") + ",");

                        string token = "aai_" + cname.Replace(" ", "_").Replace(",", "_");
                        txt = txt + (LocRm.GetWebString(token, lc, cname).Replace(",", "") + ",");
                    }
                }
            }
            valueList = valueList.Trim(',');
            return txt.Trim(',');
        }
        /// <summary>
        /// Builds a JSON array of {original, translated} pairs for every class in name order.
        /// </summary>
        public static string ClassesJSON(string lc)
        {
            var sb = new StringBuilder(Classes.Count * 80);
            sb.Append("[");
            foreach (var ob in Classes)
            {
                var translation = LocRm.GetWebString(ob.token, lc, ob.name);
                sb.Append("{\"original\":").Append(JsonSerializer.Serialize(ob.name)).Append(",\"translated\":").Append(JsonSerializer.Serialize(translation)).Append("},");
            }

            if (Classes.Count > 0)
            {
                // Drops the trailing comma left by the last element; skipped when the array is
                // empty.
                sb.Length--;
            }
            sb.Append("]");
            return sb.ToString();
        }
        private class YamClass
        {
            public int id;
            public string name;
            public string token;
            public YamClass(int id, string name)
            {
                this.name = name;
                this.id = id;
                // Same token form as Translate builds, so both look up the same localized strings.
                this.token = "aai_" + name.Replace(" ", "_").Replace(",", "_");
            }
        }
        private bool Errored
        {
            get
            {
                // True for 30 seconds after _lastError. Because a failed model load sets
                // _lastError ten minutes ahead, processing then stays off for about 10.5 minutes.
                return _lastError > DateTime.UtcNow.AddSeconds(-30);
            }
        }
        private bool? _fileExists;
        private bool FileExists
        {
            get
            {
                // Checked only once; a model file added later is not seen by this instance.
                if (_fileExists != null)
                {
                    return _fileExists.Value;
                }
                _fileExists = File.Exists(Path.Combine(Statics.AppDataPath, "Models", "ONNX", "yamnet.onnx"));
                return _fileExists.Value;
            }
        }       
        private Task _installTask;
        public byte[] ProcessAudioFrame(byte[] rawData, int samplerate, int channels)
        {
            // && binds tighter than ||, so the missing-file test applies only when Restricted.
            // Reading Classes also loads the class map before any patch needs _classesById.
            if (Statics.Restricted && !FileExists || Errored || Classes == null || (OperatingSystem.IsWindows() && !ModelHelper.IsDirectMLCompatible()))
            {
                return rawData;
            }
            if (modelSession == null)
            {
                // Only one load task runs at a time; frames that arrive while it loads pass
                // through without analysis.
                if (!Helper.TaskRunning(_installTask))
                {
                    _installTask = Task.Run(async () => {
                        modelSession = await ModelHelper.GetSessionForModel(ModelDefinition.InternalModels.Single(p => p.name == "YamNet"), _mic.MicrophoneObject.listen.usegpu, _mic.MicrophoneObject.listen.device, "mic" + _mic.MicrophoneObject.id.ToString());
                        if (modelSession == null)
                        {
                            Logger.LogError("Couldn't get audio model - retry in 10 minutes", null, false, nameof(ProcessAudioFrame));
                            _lastError = DateTime.UtcNow.AddMinutes(10);
                        }
                    });
                }
                return rawData;
            }
            try
            {
                // Each frame holds channels × 2 bytes, e.g. 4800 bytes of stereo give 1200
                // samples; leftover bytes from a partial frame are ignored.
                int inputSampleCount = rawData.Length / (channels * 2);

                if (_monoSamplesBuffer == null || _monoSamplesBuffer.Length != inputSampleCount)
                {
                    _monoSamplesBuffer = new float[inputSampleCount];
                }

                int stride = channels * 2;
                for (int i = 0; i < inputSampleCount; i++)
                {
                    // The offset is the start of each frame, so only the first channel's sample is
                    // read.
                    short sample = BitConverter.ToInt16(rawData, i * stride);
                    // Dividing by 32768 maps -32768..32767 into [-1, 1).
                    _monoSamplesBuffer[i] = sample / 32768f;
                }

                var resampledMono = _featureBuffer.Resample(_monoSamplesBuffer, samplerate);

                int inputPos = 0;
                // Write may accept fewer samples than offered, so the loop keeps writing and
                // drains finished patches between writes until all resampled input is used.
                while (inputPos < resampledMono.Length)
                {
                    int written = _featureBuffer.Write(resampledMono, inputPos, resampledMono.Length - inputPos);
                    inputPos += written;

                    while (_featureBuffer.OutputCount >= (64 * 96))
                    {
                        try
                        {
                            Array.Copy(_featureBuffer.OutputBuffer, 0, _featurePatch, 0, _featurePatch.Length);
                            OnPatchReceived(_featurePatch);
                        }
                        finally
                        {
                            // Consuming 64×48 of the 64×96 values gives 50% overlap between
                            // patches; doing it in finally means an inference error cannot leave
                            // the same patch to be read again.
                            _featureBuffer.ConsumeOutput(64 * 48);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _mic, nameof(ProcessAudioFrame), false);
                Logger.LogMessage("Suspending Processing for 30 seconds", null, nameof(ProcessAudioFrame));
                // Makes Errored true, pausing analysis for 30 seconds.
                _lastError = DateTime.UtcNow;
            }
            return rawData;
        }
        private float[] _monoSamplesBuffer;
        private void OnPatchReceived(float[] features)
        {
            if (modelSession == null)
            {
                return;
            }
            // Taken from the model's first input; the tensor shape comes from the same metadata,
            // so the patch length must equal the product of those dimensions.
            _inputNameCache = modelSession.InputMetadata.Keys.First();

            _onnxContainer.Clear();
            _foundLabels.Clear();
            _aiJsonBuilder.Clear().Append("[");
            _summaryBuilder.Clear();

            var inputTensor = new DenseTensor<float>(features, modelSession.InputMetadata[_inputNameCache].Dimensions);
            _onnxContainer.Add(NamedOnnxValue.CreateFromTensor(_inputNameCache, inputTensor));
            Mark();
            IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results;
            // Runs on GPU sessions are serialized by locking the session object; CPU runs are not
            // locked.
            if (ModelHelper.IsGpuSession(modelSession))
            {
                lock (modelSession)
                {
                    results = modelSession.Run(_onnxContainer);
                }
            }
            else
            {
                results = modelSession.Run(_onnxContainer);
            }
            // Disposing releases the native output tensors after the scores have been read.
            using (results)
            {
                MarkComplete();
                int[] matches = MaxProbabilities(results.First().AsTensor<float>(), out var percents);
                for (int j = 0; j < matches.Length; j++)
                {
                    // confidence is a percentage, so a score of 0.42 gives 42 and is skipped when
                    // the setting is 50. Ids missing from the class map are skipped too.
                    if (percents[j] * 100 < _mic.MicrophoneObject.listen.confidence || !_classesById.TryGetValue(matches[j], out var ob))
                    {
                        continue;
                    }
                    var sd = ob.name;
                    var pd = percents[j];

                    // A length above 1 means an entry already follows the opening "[".
                    if (_aiJsonBuilder.Length > 1)
                    {
                        _aiJsonBuilder.Append(",");
                    }
                    _aiJsonBuilder.Append("{\"sound\":").Append(JsonSerializer.Serialize(sd)).Append(",\"probability\": ").Append(pd.ToString(CultureInfo.InvariantCulture)).Append("}");

                    // Labels outside the find set appear in the summary only when overlayall is
                    // set and are never alerted on.
                    bool isMatch = _mic.GetFindObjectSet().Contains(sd);
                    if (isMatch || _mic.MicrophoneObject.listen.overlayall)
                    {
                        _summaryBuilder.Append((int)(pd * 100)).Append(": ").Append(Translate(sd)).AppendLine();
                    }
                    if (isMatch)
                        _foundLabels.Add(sd);
                }
                _aiJsonBuilder.Append("]");

                _mic.AISummary = _summaryBuilder.ToString();
                // The JSON lists every label that passed the threshold, not only the matches that
                // caused the event.
                if (_foundLabels.Count > 0)
                {
                    var det = string.Join(",", _foundLabels);
                    var json = _aiJsonBuilder.ToString();
                    // Alert tags are built only if some action is set up for "soundrecognized".
                    if (AlertProcessor.ActionList("soundrecognized", _mic).Count > 0)
                    {
                        var alertdata = _foundLabels.Select(l => new AlertTag(l) { Alias = Translate(l).Trim().ToLowerInvariant() }).ToList();
                        _mic.DoAlert("soundrecognized", det, json, "", "", null, alertdata);
                    }
                    if (_mic.MicrophoneObject.settings.mqttpush)
                    {
                        MQTT.MQTTGateway.ProcessEvent(_mic, "soundrecognized", json);
                    }
                }
            }
        }
        private static string Translate(string label)
        {
            var token = label.Replace(" ", "_").Replace(",", "_");
            // Looks up the label in the configured language, passing the label itself as the
            // default text.
            return LocRm.GetWebString("aai_" + token, Statics.Conf.Language, label).Replace("- ", ", ");
        }
        /// <summary>
        /// Keeps the three highest scores in one pass, in descending order, by shifting lower
        /// entries down. For scores [0.1, 0.7, 0.3, 0.9] it returns indices [3, 1, 2] and values
        /// [0.9, 0.7, 0.3]. On a tie the earlier index stays ahead, because only a strictly greater
        /// value displaces it.
        /// </summary>
        private static int[] MaxProbabilities(Tensor<float> tensorArray, out float[] max)
        {
            int[] maxIndices = new int[3];
            // With fewer than three elements, unused slots keep float.MinValue and index 0, which
            // fall below any confidence threshold in OnPatchReceived.
            float[] maxValues = new float[] { float.MinValue, float.MinValue, float.MinValue }; 

            for (int i = 0; i < tensorArray.Length; i++)
            {
                float current = tensorArray.GetValue(i);

                if (current > maxValues[0])
                {
                    maxValues[2] = maxValues[1];
                    maxIndices[2] = maxIndices[1];

                    maxValues[1] = maxValues[0];
                    maxIndices[1] = maxIndices[0];

                    maxValues[0] = current;
                    maxIndices[0] = i;
                }
                else if (current > maxValues[1])
                {
                    maxValues[2] = maxValues[1];
                    maxIndices[2] = maxIndices[1];

                    maxValues[1] = current;
                    maxIndices[1] = i;
                }
                else if (current > maxValues[2])
                {
                    maxValues[2] = current;
                    maxIndices[2] = i;
                }
            }
            max = maxValues;
            return maxIndices;
        }
    }
}
