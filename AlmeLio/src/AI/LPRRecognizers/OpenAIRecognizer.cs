/*
 * Runs the BaseLPR flow unchanged against the URL, key and model under Statics.Conf.OpenAI, read
 * from configuration each time they are used.
 */
using AlmeLio.Objects;
using Emgu.CV;

namespace AlmeLio.AI.LPRRecognizers
{
    /// <summary>
    /// OpenAI-based LPR recognizer. Uses OpenAI API for license plate detection.
    /// </summary>
    internal class OpenAIRecognizer : BaseLPR
    {
        public OpenAIRecognizer(Camera camera, LPRController lprController)
            : base(camera, lprController)
        {
        }

        public override string EndPoint 
        { 
            get { return Statics.Conf.OpenAI.URL; } 
        }

        public override string APIKey 
        { 
            get { return Statics.Conf.OpenAI.APIKey; } 
        }

        public override string Model 
        { 
            get { return Statics.Conf.OpenAI.Model; } 
        }

        public override string Name 
        { 
            get { return "OpenAI LPR Recognizer"; } 
        }

        public override bool Available 
        { 
            // Requires a key and a model; the URL is not checked here.
            get { return !string.IsNullOrEmpty(Statics.Conf.OpenAI.APIKey) && !string.IsNullOrEmpty(Statics.Conf.OpenAI.Model); } 
        }
    }
}
