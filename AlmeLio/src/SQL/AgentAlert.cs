/*
 * Two SQLite-mapped row classes. The first holds alerts raised for an object, with a read flag,
 * text fields, image data and AI output, all stored as plain strings. The second holds embedding
 * rows looked up by identifier, with the vector stored as a string.
 */
using SQLite;

namespace AlmeLio.SQL
{
    public class AgentAlert
    {
        [PrimaryKey] [AutoIncrement] public int ID { get; set; }

        public bool Read { get; set; }

        public int ObjectTypeID { get; set; }
        public int ObjectID { get; set; }
        public string Reason { get; set; }
        public string Message { get; set; }
        public string TimeStamp { get; set; }

        public string ImageData { get; set; }

        public string Tags { get; set; }
        public string Description { get; set; }
        public string AIJson { get; set; }
    }

    public class DetectionEmbedding
    {
        [PrimaryKey] [AutoIncrement] public int ID { get; set; }
        /// <summary>
        /// Indexed so lookups by identifier need not scan the whole table.
        /// </summary>
        [Indexed] public string Ident { get; set; }
        public string Vector { get; set; }
    }
}
