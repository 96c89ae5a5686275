/*
 * An SQLite row that ties an object ID to a name and a tag string.
 */
using SQLite;

namespace AlmeLio.SQL
{
    public class ImageTag
    {
        [PrimaryKey] [AutoIncrement] public int ID { get; set; }

        public int ObjectID { get; set; }
        public string Name { get; set; }
        public string Tags { get; set; }
    }
}
