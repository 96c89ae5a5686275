using System.Collections.Generic;
using Emgu.CV;
using AlmeLio;
using AlmeLio.AI;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// Groups the settings of a single alert into one object.
    /// </summary>
    public class AlertConfig
    {
        /// <summary>
        /// Holds the settings of one alert so they travel together.
        /// </summary>
        public string         reason;
        public IAgentControl  source;
        /// <summary>
        /// These strings start empty rather than null; the other fields start null until set.
        /// </summary>
        public string         tags        = "";
        public string         aijson      = "";
        public string         msg         = "";
        public string         filename    = "";
        public List<AlertTag> alertTags;
        public string         trackedZones;
        public Mat            annotatedImage;
    }
}
