/*
 * Holds the catalogue of bundled ONNX models and the rules for choosing among them. InternalModels
 * is the single list of model settings, and LegacyIdents marks the entries that count only when
 * their onnx file sits in ModelHelper.ModelsPath. IsAvailable applies that rule, and the Resolve
 * helpers and PlateFinders use it to turn a requested ident into one that can run, falling back to
 * a standard model. FaceFinderFor and FaceMatchThresholds derive the face detector and match
 * thresholds from whichever face reader was chosen.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using configurationAIModel = ConfigurationData.configurationAIModel;

namespace AlmeLio.AI.ONNX
{
    public sealed class ModelDefinition
    {
        // Well-known ONNX model identifiers (configurationAIModel.ident) of the bundled models.
        public const string StandardObjectIdent      = "bef9b4c4-2c1e-48d0-98fd-91b13b4285ec";
        /// <summary>
        /// Fallback for ResolveFaceModelIdent; FaceMatchThresholds gives this reader alone its
        /// higher threshold tuple.
        /// </summary>
        public const string StandardFaceIdent        = "92ee4810-2074-4463-83cd-181ec21baf76";
        /// <summary>
        /// Face finder returned by FaceFinderFor for every reader that is neither the antelope
        /// reader nor a legacy ident, null included.
        /// </summary>
        public const string YuNetFinderIdent         = "5ca3c74b-e97e-4ba7-bb78-2124fdc4b2c6";
        public const string RetinaFaceFinderIdent    = "65e5a7a6-dcfc-441c-bd0a-6037c5926c0b";
        /// <summary>
        /// Also listed in LegacyIdents, so ResolveFaceModelIdent keeps it only while
        /// antelopev2.onnx is installed.
        /// </summary>
        public const string AntelopeReaderIdent      = "8e1b8c95-ffaa-4d27-97f8-be394bd74c1e";
        public const string AntelopeFinderIdent      = "d0af9036-3600-4ba6-a8d1-0fc4403dfd28";
        /// <summary>
        /// Not in LegacyIdents, so IsAvailable always accepts it; ResolvePlateFinder relies on that
        /// for its last fallback.
        /// </summary>
        public const string StandardPlateFinderIdent = "4d6e8b3f-d936-4105-bce0-080c7e348feb";
        public const string WpodPlateFinderIdent     = "1486b210-060d-4ec0-b585-aa064b06c3b2";

        /// <summary>
        /// Yields the standard and WPOD plate finders, in that order, skipping any that IsAvailable
        /// rejects.
        /// </summary>
        public static IEnumerable<configurationAIModel> PlateFinders()
        {
            // First throws if either ident has no InternalModels entry. The query is deferred, so
            // each enumeration runs the file check again.
            return new[] { StandardPlateFinderIdent, WpodPlateFinderIdent }
                .Select(id => InternalModels.First(p => p.ident == id))
                .Where(IsAvailable);
        }

        /// <summary>
        /// Chooses the requested finder if it is available, else WPOD, else standard. Example: an
        /// unknown ident with lpd.onnx missing leaves only the standard entry, which is returned.
        /// </summary>
        public static configurationAIModel ResolvePlateFinder(string ident)
        {
            // ToList fixes the file-existence result once, so all three lookups see the same set.
            var finders = PlateFinders().ToList();
            // The final First can only fail if the standard entry is removed from InternalModels,
            // because it is never filtered out.
            return finders.FirstOrDefault(p => p.ident == ident)
                ?? finders.FirstOrDefault(p => p.ident == WpodPlateFinderIdent)
                ?? finders.First(p => p.ident == StandardPlateFinderIdent);
        }

        /// <summary>
        /// True for older bundled models whose onnx file may not be installed; they are only
        /// available when the file is present in the models folder.
        /// </summary>
        public static bool IsLegacy(string ident) => ident != null && LegacyIdents.Contains(ident);

        /// <summary>
        /// Built before InternalModels, because static initializers run in textual order. It
        /// includes the values of AntelopeReaderIdent and WpodPlateFinderIdent.
        /// </summary>
        static readonly HashSet<string> LegacyIdents = new HashSet<string>
        {
            "b682cf34-f3e4-41e5-8211-5068eef80e1b", "c86c22da-a6b7-417b-a8c9-326cc7c983b5",
            "c607d3e9-4a18-4dd5-ba43-72ad860e3bc4", "8e1b8c95-ffaa-4d27-97f8-be394bd74c1e",
            "1486b210-060d-4ec0-b585-aa064b06c3b2",
        };

        // The embedder is the first internal model whose ModelType == "Embedding", resolved once.
        static readonly Lazy<configurationAIModel> _embeddingModel = new Lazy<configurationAIModel>(() =>
            InternalModels.FirstOrDefault(p => p.ModelType == "Embedding"));

        /// <summary>
        /// The Lazy lambda runs on first access, after InternalModels exists, and keeps that
        /// result. Later edits to the list are not seen, and the value is null when no entry has
        /// ModelType "Embedding".
        /// </summary>
        public static configurationAIModel EmbeddingModel => _embeddingModel.Value;
        /// <summary>
        /// Falls back to an empty string rather than null when no embedder exists.
        /// </summary>
        public static string EmbeddingModelIdent => EmbeddingModel?.ident ?? "";

        /// <summary>
        /// Availability depends on the file only for legacy idents. Any other model, even one whose
        /// file is missing, counts as available.
        /// </summary>
        public static bool IsAvailable(configurationAIModel model)
        {
            if (model == null)
                return false;
            if (!LegacyIdents.Contains(model.ident))
                return true;
            // Only the file name of onnx is used, so any directory part in it is ignored and the
            // file is looked up directly in the models folder.
            return File.Exists(Path.Combine(ModelHelper.ModelsPath, Path.GetFileName(model.onnx)));
        }

        /// <summary>
        /// Returns the ident only when it names an internal "Face" entry that is available.
        /// Example: an object-model ident returns StandardFaceIdent, and so does the antelope
        /// reader when antelopev2.onnx is absent.
        /// </summary>
        public static string ResolveFaceModelIdent(string ident)
        {
            // A null or empty ident skips the lookup and falls straight through to the default.
            var m = string.IsNullOrEmpty(ident)
                ? null
                : InternalModels.FirstOrDefault(p => p.ident == ident && p.ModelType == "Face");
            if (m == null || !IsAvailable(m))
                return StandardFaceIdent;
            return ident;
        }

        /// <summary>
        /// Pairs a face reader with a finder. Example: the "Small (W600k_face_reader)" ident is
        /// legacy and so maps to RetinaFaceFinderIdent.
        /// </summary>
        public static string FaceFinderFor(string readerIdent)
        {
            // Checked before IsLegacy, because this ident is itself legacy and would otherwise get
            // the RetinaFace finder.
            if (readerIdent == AntelopeReaderIdent)
                return AntelopeFinderIdent;
            // IsLegacy returns false for null, so a null reader gets YuNet.
            return IsLegacy(readerIdent) ? RetinaFaceFinderIdent : YuNetFinderIdent;
        }

        /// <summary>
        /// Each tuple rises in order: scoreFloor &lt; accept &lt; confident.
        /// </summary>
        public static (float scoreFloor, float accept, float confident) FaceMatchThresholds(string readerIdent)
        {
            // Every reader other than StandardFaceIdent, including null or custom idents, gets the
            // lower set.
            return readerIdent == StandardFaceIdent ? (0.42f, 0.47f, 0.70f) : (0.30f, 0.35f, 0.60f);
        }

        /// <summary>
        /// Unlike ResolveFaceModelIdent, an ident missing from InternalModels is returned unchanged
        /// rather than replaced.
        /// </summary>
        public static string ResolveObjectModelIdent(string ident)
        {
            if (string.IsNullOrEmpty(ident))
                return StandardObjectIdent;
            // Matches an internal entry of any ModelType, not only object-recognition entries.
            var m = InternalModels.FirstOrDefault(p => p.ident == ident);
            if (m == null)
                return ident; // user-custom model - leave as typed
            // An internal legacy model whose file is missing falls back to the standard object
            // model.
            if (!IsAvailable(m))
                return StandardObjectIdent;
            return ident;
        }

        /// <summary>
        /// Stored in each entry as an int in normalize01, so the numeric values must stay fixed.
        /// </summary>
        public enum NormalizeMode
        {
            None = 0,
            /// <summary>[0, 1] range (1/255)</summary>
            Rescaling = 1,
            /// <summary>ImageNet mean/std</summary>
            ImageNet = 2,
            /// <summary>
            /// Used by the PaddleOCR, W600k, antelopev2 reader and antelope finder entries.
            /// </summary>
            Padded = 3,
            Linear = 4,
            /// <summary>
            /// Used only by the RetinaFace_r18 entry.
            /// </summary>
            RetinaFace = 5
        }

        /// <summary>
        /// Must stay above InternalModels: static fields initialize in textual order, and moving it
        /// below would leave the entries' classes null.
        /// </summary>
        private static string internalObjects = "person,bicycle,car,motorcycle,bus,truck,cat,dog,bird,backpack,umbrella,handbag,suitcase,baseball bat,knife,laptop,cell phone";
        /// <summary>
        /// A public mutable list that every lookup here searches with First or FirstOrDefault. If
        /// an ident appears twice, the earlier entry wins, and a removed entry breaks PlateFinders.
        /// </summary>
        public static List<configurationAIModel> InternalModels = new List<configurationAIModel>()
        {
            new configurationAIModel
            {
                // Entries tied to the ident constants must keep them, because the resolvers fall
                // back to these exact values.
                ident = StandardObjectIdent,
                name = "Standard (Agent DVR)",
                onnx = "standard-v1.onnx",
                classes = internalObjects,
                layout = "NCHW",
                color = "Y",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "ObjectRecognition",
                IsPrivate = false
            },
            new configurationAIModel
            {
                ident = "b682cf34-f3e4-41e5-8211-5068eef80e1b",
                name = "Small (Agent DVR)",
                onnx = "tiny.onnx",
                classes = internalObjects,
                layout = "NCHW",
                color = "Y",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "ObjectRecognition",
                IsPrivate = false
            },
            new configurationAIModel
            {
                ident = "c86c22da-a6b7-417b-a8c9-326cc7c983b5",
                name = "Medium (Agent DVR)",
                onnx = "medium.onnx",
                classes = internalObjects,
                layout = "NCHW",
                color = "Y",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "ObjectRecognition",
                IsPrivate = false
            },
            new configurationAIModel
            {
                ident = "753f1282-b7de-45f0-aa71-09458f9ad1ff",
                name = "YOLO-v9-plate-finder",
                onnx = "yolo-v9-s-608-license-plates-end2end.onnx",
                classes = "",
                layout = "NCHW",
                color = "RGB",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "LPR"
            },
            new configurationAIModel
            {
                ident = StandardPlateFinderIdent,
                name = "Standard (Agent DVR)",
                onnx = "plate-v1.onnx",
                classes = "",
                layout = "NCHW",
                color = "RGB",
                letterbox = true,
                defaultNms = 40,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "LPR"
            },
            new configurationAIModel
            {
                // WPOD-NET plate finder; legacy, only available when its file is installed.
                ident = WpodPlateFinderIdent,
                name = "WPOD-NET (legacy)",
                onnx = "lpd.onnx",
                classes = "",
                layout = "NHWC",
                color = "RGB",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "LPR"
            },
            new configurationAIModel
            {
                ident = "31157aec-75b1-4411-a0e2-fe25a8cd9f53",
                name = "CCTReader",
                onnx = "cct_s_v1_global.onnx",
                classes = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_",
                layout = "NHWC",
                color = "RGB",
                letterbox = false,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "LPR"
            },
            new configurationAIModel
            {
                ident = "f13e5776-f3f4-4acb-80d1-8a5894ff499b",
                name = "PaddleOCR",
                onnx = "en_rec_v4.onnx",
                classes = " 0123456789       ABCDEFGHIJKLMNOPQRSTUVWXYZ      ABCDEFGHIJKLMNOPQRSTUVWXYZ                     ",
                layout = "NCHW",
                color = "RGB",
                letterbox = false,
                defaultNms = 0,
                normalize01 = (int)NormalizeMode.Padded,
                isInternal = true,
                ModelType = "LPR"
            },
            new configurationAIModel
            {
                ident = "19ba20b0-41f0-4439-8bd4-f23c9354f2d7",
                name = "YamNet",
                onnx = "yamnet.onnx",
                classes = "",
                layout = "NCHW",
                color = "Y",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "Audio"
            },
            new configurationAIModel
            {
                ident = "bdbed97e-2b2c-43a4-856e-a10e6248ea0c",
                name = "FaceFinder",
                onnx = "yolo-face.onnx",
                classes = "",
                layout = "NCHW",
                color = "RGB",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Rescaling,
                isInternal = true,
                ModelType = "Face"
            },
            new configurationAIModel
            {
                ident = StandardFaceIdent,
                name = "Standard (SFace)",
                onnx = "sface.onnx",
                classes = "",
                layout = "NCHW",
                color = "BGR",
                letterbox = false,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.None,
                isInternal = true,
                ModelType = "Face",
                IsPrivate = false
            },
            new configurationAIModel
            {
                ident = YuNetFinderIdent,
                name = "FaceFinder (YuNet)",
                onnx = "yunet.onnx",
                classes = "",
                layout = "NCHW",
                color = "BGR",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.None,
                isInternal = true,
                ModelType = "Face"
            },
            new configurationAIModel
            {
                ident = RetinaFaceFinderIdent,
                name = "RetinaFace_r18",
                onnx = "retinaface_r18.onnx",
                classes = "",
                layout = "NCHW",
                color = "BGR",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.RetinaFace,
                isInternal = true,
                ModelType = "Face"
            },
            new configurationAIModel
            {
                ident = "c607d3e9-4a18-4dd5-ba43-72ad860e3bc4",
                name = "Small (W600k_face_reader)",
                onnx = "w600k_mbf.onnx",
                classes = "",
                layout = "NCHW",
                color = "RGB",
                letterbox = false,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Padded,
                isInternal = true,
                ModelType = "Face",
                IsPrivate = false
            },
            new configurationAIModel
            {
                ident = AntelopeReaderIdent,
                name = "Large (antelopev2)",
                onnx = "antelopev2.onnx",
                classes = "",
                layout = "NCHW",
                color = "RGB",
                letterbox = false,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Padded,
                isInternal = true,
                ModelType = "Face",
                IsPrivate = false
            },
            new configurationAIModel
            {
                ident = AntelopeFinderIdent,
                name = "FaceFinder (antelopev2)",
                onnx = "antelope-finder.onnx",
                classes = "",
                layout = "NCHW",
                color = "BGR",
                letterbox = true,
                defaultNms = 45,
                normalize01 = (int)NormalizeMode.Padded,
                isInternal = true,
                ModelType = "Face"
            },
            new configurationAIModel
            {
                ident = "9f4c7c1e-2d35-4a8e-b1a4-6e1d2f8a0c53",
                name = "Embedder (DINOv2-S)",
                onnx = "dinov2_vits14.onnx",
                classes = "",
                layout = "NCHW",
                color = "RGB",
                letterbox = false,
                defaultNms = 0,
                normalize01 = (int)NormalizeMode.ImageNet,
                isInternal = true,
                ModelType = "Embedding"
            },
        };
    }
}
