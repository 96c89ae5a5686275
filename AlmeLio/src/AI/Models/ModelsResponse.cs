/*
 * Maps detection model names to request paths and known object classes. Class lists are read once
 * from the ai_model_classes.json resource on first access and cached in a static list. Each Model,
 * built from a name or implicitly from a string, derives its URL and comma-joined class list from
 * that table; the models list is bound through a custom converter.
 */
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlmeLio.AI.Models
{
    public class ModelsResponse : BaseResponse
    {
        private static List<ModelLookup> _modelLookups;
        public static List<ModelLookup> ModelLookups
        {
            get
            {
                // Lazy load on first read; later reads return the same cached list.
                if (_modelLookups == null)
                {
                    _modelLookups = AlmeLio.Utilities.Json.Deserialize<List<ModelLookup>>(Helper.GetResourceText("ai_model_classes.json"));
                }
                return _modelLookups;
            }
        }
        public static List<string> DefaultObjects
        {
            get
            {
                // First throws InvalidOperationException if the table has no entry named exactly
                // "default".
                return ModelLookups.First(p => p.name == "default").classes.ToList();
            }
        }
        /// <summary>
        /// Comma-separated class names, mutable and static.
        /// </summary>
        public static string DefaultFindObjects = "person,car,truck,bus,bicycle,boat";
        public class ModelLookup
        {
            public string name { get; set; }
            public List<string> classes { get; set; }
        }
        public class Model
        {
            public string ObjectClasses { get; set; }
            public string URL { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// "default" maps to "/v1/vision/detection"; any other name, e.g. "plates", maps to
            /// "/v1/vision/custom/plates". Class lookup ignores case, and an unknown name leaves
            /// ObjectClasses empty.
            /// </summary>
            public Model(string model)
            {
                this.Name = model;
                this.URL = "/v1/vision/custom/" + model;
                if (model == "default")
                {
                    this.URL = "/v1/vision/detection";
                }
                var modelLookup = ModelLookups.FirstOrDefault(p => p.name.ToLower() == model.ToLower());
                if (modelLookup != null)
                {
                    ObjectClasses = string.Join(",", modelLookup.classes);
                } else
                {
                    ObjectClasses = "";
                }
                
            }

            /// <summary>
            /// Lets a bare string be used wherever a Model is expected, running the full
            /// constructor lookup.
            /// </summary>
            public static implicit operator Model(string model)
            {
                return new Model(model);
            }
        }
        [JsonConverter(typeof(AlmeLio.Utilities.Json.ModelListJsonConverter))]
        public List<Model> models { get; set; }
    }
}
