using AlmeLio.Utilities;
using ConfigurationData;
using Xunit;

namespace Tests;

public class ObjectsJsonTests
{
    // The objects file is written and read through the source-generated context: a device with
    // an action survives the round trip.
    [Fact]
    public void ObjectsSurviveTheRoundTrip()
    {
        var objs = new objects
        {
            cameras = new List<objectsCamera> { new objectsCamera { id = 3, name = "Gate", directory = "GATEA" } },
            actions = new objectsActions
            {
                entries = new List<objectsActionsEntry>
                {
                    new objectsActionsEntry
                    {
                        ident = "a1", mode = "alert", objecttypeid = 2, objectid = 3,
                        actionEntries = new List<objectsActionsEntryEntry> { new objectsActionsEntryEntry { type = "LOG", param1 = "{NAME} alert" } }
                    }
                }
            }
        };

        var back = Json.Deserialize<objects>(Json.Serialize(objs));

        Assert.Equal("Gate", back.cameras.Single().name);
        Assert.Equal("GATEA", back.cameras.Single().directory);
        var entry = back.actions.entries.Single();
        Assert.Equal(("alert", 2, 3), (entry.mode, entry.objecttypeid, entry.objectid));
        Assert.Equal("{NAME} alert", entry.actionEntries.Single().param1);
    }
}
