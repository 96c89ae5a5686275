/*
 * Builds virtual camera views from a named layout and maps a point in the frame to the layout
 * entry under it. Each entry gives a view its rectangle in percent and its yaw, pitch, roll and
 * field of view.
 */
using AlmeLio.Dewarp.VirtualViewer;
using System.Collections.Generic;
using System.Drawing;

public class VirtualCameraConfigurator
{
    public VirtualCameraConfigEntry Layout;
    public VirtualCameraConfigurator(VirtualCameraConfigEntry layout) 
    {
        Layout = layout;
    }

    public List<VirtualCamera> ConfigureLayout(Size sz) 
    {
        var ret = new List<VirtualCamera>();

        foreach(var entry in Layout.Entries) 
        {
            var vc = new VirtualCamera(entry, sz);
            vc.SetPose(entry.Yaw, entry.Pitch, entry.Roll, entry.Fov);
            ret.Add(vc);
        }
        
        return ret;
    }

    /// <summary>
    /// The coordinates are fractions of the frame, scaled to percent before the test; for example
    /// (0.6, 0.2) becomes (60, 20), which lies inside an entry with X 50, W 50, Y 0, H 50. Edges
    /// are excluded, the first hit wins, and no hit returns 0, the same as the first entry.
    /// </summary>
    public int GetSelectedViewIndex(double xpc, double ypc)
    {
        int ret = 0;
        xpc *= 100;
        ypc *= 100;
        foreach(var entry in Layout.Entries) 
        {
            if(xpc > entry.X && xpc < entry.X + entry.W && ypc > entry.Y && ypc < entry.Y + entry.H) 
            {
                return ret;
            }
            ret++;
        }
        return 0;
    }
}

public class VirtualCameraConfigEntry
{
    public string Name { get; set; }
    public VirtualCameraConfigParams[] Entries { get; set; }
}

public class VirtualCameraConfigParams
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public float Yaw { get; set; }
    public float Pitch { get; set; }
    public float Roll { get; set; }
    public float Fov { get; set; }

}
