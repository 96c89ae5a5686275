/*
 * Keeps a lock-guarded, time-stamped list of event types and serializes the recent ones to JSON.
 * Adding an event also drops entries older than 900 seconds, so pruning happens only on writes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeLio.Objects.Helpers
{
    internal class ObjectEvents
    {
        public void AddEvent(string type)
        {
            using Lock.Scope _ = _lock.EnterScope();
            _eventInfos.Add(new EventInfo(type));
            _eventInfos.RemoveAll(p => p.TimeStamp < DateTime.UtcNow.AddSeconds(-900));
        }

        public string EventJson(int seconds)
        {
            string str = "";

            using (_lock.EnterScope())
            {
                // With seconds = 60, only events stamped within the last minute are output; the
                // array is built inside the lock so an add cannot change the list while it is
                // being enumerated.
                str = JsonSerializer.Serialize(_eventInfos.Where(p => p.TimeStamp > DateTime.UtcNow.AddSeconds(0 - seconds)).ToArray(), new JsonSerializerOptions());
            }

            return str;
        }

        private readonly List<EventInfo> _eventInfos = [];
        private readonly System.Threading.Lock _lock = new();


        private struct EventInfo
        {
            public string Type { get; }
            [JsonIgnore]
            public DateTime TimeStamp { get; }

            public Guid Ident { get; }
            public EventInfo(string type)
            {
                Type = type;
                TimeStamp = DateTime.UtcNow;
                Ident = Guid.NewGuid();
            }

            /// <summary>
            /// Serialized in place of the ignored TimeStamp; Convert.ToInt32 rounds halves to even,
            /// so 2.5 seconds gives 2.
            /// </summary>
            public int Ago => Convert.ToInt32((DateTime.UtcNow - TimeStamp).TotalSeconds);
        }
    }
}
