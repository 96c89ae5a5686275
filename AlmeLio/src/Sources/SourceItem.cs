/*
 * Describes one selectable source by display name, object and source type IDs, and an experimental
 * flag fixed at construction; ToString returns the name, so string-based lists display it.
 */
namespace AlmeLio.Sources
{
    public class SourceItem
    {
        public SourceItem(string name, int objectTypeID, int sourceTypeID, bool experimental = false)
        {
            Name = name;
            SourceTypeID = sourceTypeID;
            ObjectTypeID = objectTypeID;
            Experimental = experimental;
        }

        public bool Experimental { get; }

        public string Name { get; set; }

        public int ObjectTypeID { get; set; }

        public int SourceTypeID { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
