using System.Drawing;
using AlmeLio;
using AlmeLio.AI;
using AlmeLio.Utilities;
using ConfigurationData;
using Xunit;

namespace Tests;

[Collection("Statics")]
public class AlertRulesTests
{
    // An AI hit counts only inside an alert zone of the detector's zone map (64x48 cells,
    // column-major): here zone 1 covers the left half of the picture.
    [Fact]
    public void DetectionsOutsideTheAlertZonesAreIgnored()
    {
        var cam = new objectsCamera { detector = new objectsCameraDetector() };
        cam.detector.zonemap = new string('1', 32 * 48) + new string('0', 32 * 48);
        cam.detector.zonematch = "";
        var frame = new Size(640, 480);
        var tag = new AlertTag("person");

        Assert.True(Helper.CheckAlertZones(new Rectangle(40, 100, 80, 80), cam, frame, ref tag, 0));
        Assert.Equal(new List<int> { 1 }, tag.Zones);
        Assert.False(Helper.CheckAlertZones(new Rectangle(500, 100, 80, 80), cam, frame, ref tag, 0));
    }

    // Devices in one alert group share its minimum interval: the first alert passes and marks
    // the group, the next one within the interval is held back; checking alone marks nothing.
    [Fact]
    public void AlertGroupHoldsBackAlertsWithinItsInterval()
    {
        var group = new objectsAlertGroupsEntry { name = "yard", minimumInterval = 60, lastAlert = DateTime.UtcNow.AddHours(-1) };
        Statics.AlertGroups.Add(group);
        int index = Statics.AlertGroups.Count - 1;
        try
        {
            Assert.True(Helper.GroupAlertCheck(index));
            Assert.True(Helper.GroupAlertCheck(index));
            Assert.True(Helper.GroupAlert(index));
            Assert.False(Helper.GroupAlert(index));
            Assert.False(Helper.GroupAlertCheck(index));
            Assert.True(Helper.GroupAlert(-1));
        }
        finally
        {
            Statics.AlertGroups.RemoveAt(index);
        }
    }
}
