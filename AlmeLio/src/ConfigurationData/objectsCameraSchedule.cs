/*
 * Holds one settable boolean flag and has a public parameterless constructor.
 */
using Newtonsoft.Json;
using SQLite;

namespace ConfigurationData
{
    public  class objectsCameraSchedule
    {
        public bool active
        {
            get; set;
        }
        public objectsCameraSchedule() { }
    }
}
