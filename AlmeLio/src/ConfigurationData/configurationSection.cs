/*
 * Per-section visibility switches. Every section starts enabled through its initializer, while
 * adminAll has none and so starts false.
 */
using System.Xml.Serialization;

namespace ConfigurationData
{
    public class configurationSection
    {
        public configurationSection()
        {
        }

        public bool live { get; set; } = true;
        public bool timemachine { get; set; } = true;
        public bool timeline { get; set; } = true;
        public bool floorplans { get; set; } = true;
        public bool recordings { get; set; } = true;
        public bool photos { get; set; } = true;
        public bool vr { get; set; } = true;
        public bool analytics { get; set; } = true;
        public bool adminAll { get; set; }
    }
}
