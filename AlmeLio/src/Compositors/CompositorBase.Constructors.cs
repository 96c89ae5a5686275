using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV.Structure;
using System.Drawing;
using System.Text.Json.Nodes;

namespace AlmeLio.Compositors
{
    public partial class CompositorBase
    {
        protected CompositorBase(string jsonConfig, Size sz, Bgr backColor, bool fillSpace, bool allAudio)
            : this(null, jsonConfig, sz, backColor, fillSpace, allAudio)
        {
        }

        /// <summary>
        /// Lays out the sources the configuration names (for a session, only the devices its access
        /// mask allows) on a canvas of the requested size, made even for 4:2:0, filled with the
        /// background colour. Frames go out at the stream frame rate unless Framerate is set.
        /// </summary>
        protected CompositorBase(RTCSession session, string jsonConfig, Size sz, Bgr backColor, bool fillSpace, bool allAudio)
        {
            _session = session;
            JsonConfig = jsonConfig;
            RequestedSize = sz;
            Size = new Size(Math.Max(2, sz.Width & ~1), Math.Max(2, sz.Height & ~1));
            FillSpace = fillSpace;
            _allAudio = allAudio;
            Framerate = Statics.StreamFPS;
            SetBackColor(backColor);

            try
            {
                ViewConfiguration = string.IsNullOrWhiteSpace(jsonConfig) ? new JsonObject() : JsonNode.Parse(jsonConfig);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Parsing view configuration");
                ViewConfiguration = new JsonObject();
            }

            layoutCalculator = new LayoutCalculator(jsonConfig, Size, session == null ? Statics.Controls : RTCServer.AllowedControls(session.AccessMask));
            layoutCalculator.ControlChanged += LayoutCalculator_ControlChanged;
            layoutCalculator.GridChanged += LayoutCalculator_GridChanged;
            DistinctControls = layoutCalculator.ControlList;

            Resampler = new AudioResampler();
            Mixer = new AudioMixer(this);
            _composite = Processing.CreateMatFromMatPool(Size, backColor);
        }
    }
}
