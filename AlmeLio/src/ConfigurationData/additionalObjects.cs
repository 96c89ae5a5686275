namespace ConfigurationData
{
    // =====================================================================
    // ✅ Camera | Facial Recognition
    // =====================================================================
    /// <summary>
    /// Per-camera facial recognition settings.
    /// </summary>
    public class objectsCameraFace
    {
        /// <summary>
        /// Assigned by its initializer rather than in the constructor; an empty string means no
        /// device has been chosen.
        /// </summary>
        public string device { get; set; } = "";
        /// <summary>
        /// Stays at 1 after construction because the constructor body never assigns it.
        /// </summary>
        public int minSnapshotInterval { get; set; } = 1;

        /// <summary>
        /// Every value set here is a default that holds only until deserialization overwrites it. A
        /// property missing from stored settings therefore keeps the value assigned below.
        /// </summary>
        public objectsCameraFace()
        {
            aiident = "agent_ai";
            enabled = false;
            mode = 1;
            interval = 1;
            // Percentage threshold, matching the 60 used by object detection and analytics.
            confidence = 60;
            snapshots = true;
            usesnapshoturi = false;
            ftpsnapshots = false;
            aicrop = false;
            aisnapshotslabel = true;
            norepeatphoto = true;
            // An integer rather than a flag; 0 is the default and the constructor sets no other
            // value.
            checkCorners = 0;
            norepeatalert = true;
            // An empty string is the "no zone restriction" case described on the property.
            zonematch = "";
            saveunknown = false;
            overlay = true;
            blur = false;
            alertonfailure = true;
            // With the mapping on resizemode, 2 selects crop.
            resizemode = 2;
            usegpu = false;
            // Declared as double, so fractional rates can be stored even though the default is a
            // whole number.
            processrate = 2;
            label = true;
            linewidth = 2;
            // Hex colour strings in #rrggbb form. Box colour and label text colour are kept
            // separate so the label stays readable on the box fill.
            color = "#ffff00";
            labelcolor = "#000000";
            showconfidence = true;
        }

        /// <summary>AI server that runs the recognition endpoints</summary>
        public string aiident { get; set; }
        public bool enabled { get; set; }
        /// <summary>0 off, 1 periodic, 2 on motion</summary>
        public int mode { get; set; }
        /// <summary>
        /// A double, so fractional intervals can be stored; the constructor sets 1.
        /// </summary>
        public double interval { get; set; }
        public int confidence { get; set; }
        public bool snapshots { get; set; }
        public bool usesnapshoturi { get; set; }
        public bool ftpsnapshots { get; set; }
        public bool aicrop { get; set; }
        public bool aisnapshotslabel { get; set; }
        public bool norepeatphoto { get; set; }
        /// <summary>
        /// Zero by default; the constructor never sets another value, so any other meaning comes
        /// from stored settings.
        /// </summary>
        public int checkCorners { get; set; }
        public bool norepeatalert { get; set; }

        /// <summary>
        /// Zone names for recognition results. Blank means no zone restriction.
        /// </summary>
        public string zonematch { get; set; }

        /// <summary>Keep the raw snapshot when a face matches no one</summary>
        public bool saveunknown { get; set; }
        public bool overlay { get; set; }
        public bool blur { get; set; }
        public bool alertonfailure { get; set; }
        public double processrate { get; set; }
        public bool usegpu { get; set; }
        /// <summary>0 stretch, 1 letter, 2 crop</summary>
        public int resizemode { get; set; }

        // Overlay drawing params
        public bool label { get; set; }
        public int linewidth { get; set; }
        public string color { get; set; }
        public string labelcolor { get; set; }
        /// <summary>
        /// Show the confidence suffix in the overlay label.
        /// </summary>
        public bool showconfidence { get; set; }
    }

    // =====================================================================
    // ✅ Camera | Object Detection
    // =====================================================================
    public class objectsCameraObjectdetect
    {
        /// <summary>
        /// Holds an identifier string and is set in the constructor. Replacing the default changes
        /// which model a new camera refers to.
        /// </summary>
        public string modelident { get; set; }

        public objectsCameraObjectdetect()
        {
            // A fixed default identifier. Camera settings created before this value changes keep
            // whatever value they had when saved.
            modelident = "b682cf34-f3e4-41e5-8211-5068eef80e1b";
            aiident = "agent_ai";
            enabled = false;
            mode = 1;
            interval = 1;
            confidence = 60;
            // Empty means any class, as stated on findobject.
            findobject = "";
            snapshots = false;
            aisnapshotslabel = true;
            norepeatphoto = true;
            norepeatalert = true;
            usesnapshoturi = false;
            checkCorners = 0;
            ftpsnapshots = false;
            aicrop = false;
            overlay = true;
            blur = false;
            // Empty until something fills in the model's class list; the constructor never fills
            // it.
            objects = "";
            // Path relative to the AI server named by aiident. Changing it alters the default
            // endpoint for new cameras only.
            modelEndpoint = "/v1/vision/detection";
            zonematch = "";
            alertonfailure = true;
            // Both legacy flags start false, so staticfilter reads 0 on a new object.
            ignorestatics = false;
            movingonly = false;
            resizemode = 2;
            motionpassthrough = true;
            // Given in pixels, as stated on statictolerance.
            statictolerance = 50;
            processrate = 2;
            // Set in the constructor here, whereas objectsCameraFace uses an initializer; both
            // default to 1.
            minSnapshotInterval = 1;
            usegpu = false;
            feedback = false;
            label = true;
            linewidth = 2;
            color = "#ffff00";
            labelcolor = "#000000";
            showconfidence = true;
        }

        public string aiident { get; set; }
        public bool enabled { get; set; }
        public bool feedback { get; set; }
        public bool usegpu { get; set; }

        /// <summary>0 off, 1 periodic, 2 on motion</summary>
        public int mode { get; set; }
        public double interval { get; set; }
        public double processrate { get; set; }
        public int confidence { get; set; }

        /// <summary>Comma list of object classes to match; empty = any</summary>
        public string findobject { get; set; }

        public bool snapshots { get; set; }
        public int minSnapshotInterval { get; set; }
        /// <summary>
        /// Uses an initializer, unlike the other properties, which the constructor assigns.
        /// </summary>
        public string device { get; set; } = "";
        public bool aisnapshotslabel { get; set; }
        public bool norepeatphoto { get; set; }
        public bool norepeatalert { get; set; }

        public bool usesnapshoturi { get; set; }
        public int checkCorners { get; set; }
        public bool ftpsnapshots { get; set; }

        /// <summary>Send cropped detection area as inline image on ⚠️ alert</summary>
        public bool aicrop { get; set; }

        /// <summary>Draw detection overlay (box + label)</summary>
        public bool overlay { get; set; }

        /// <summary>📌 Labels: draw class name on overlay boxes</summary>
        public bool label { get; set; }

        /// <summary>📌 Linewidth: overlay box thickness</summary>
        public int linewidth { get; set; }

        /// <summary>📌 Color: overlay box and label color, hex format e.g. #ffff00</summary>
        public string color { get; set; }

        /// <summary>📌 Labelcolor: overlay label text color, hex format e.g. #000000</summary>
        public string labelcolor { get; set; }

        /// <summary>
        /// Show the confidence suffix on overlay boxes. Off → class names only.
        /// </summary>
        public bool showconfidence { get; set; }

        /// <summary>Pixelate detected objects</summary>
        public bool blur { get; set; }

        /// <summary>All object classes this model can detect</summary>
        public string objects { get; set; }

        /// <summary>HTTP endpoint on the AI server for this model's detection pass</summary>
        public string modelEndpoint { get; set; }

        /// <summary>Comma list of zone names for the detection</summary>
        public string zonematch { get; set; }

        public bool alertonfailure { get; set; }

        /// <summary>Legacy boolean kept for config compatibility. Use staticfilter instead.</summary>
        public bool ignorestatics { get; set; }

        /// <summary>Legacy boolean kept for config compatibility. Use staticfilter instead.</summary>
        public bool movingonly { get; set; }

        /// <summary>
        /// Not serialized, so only the two legacy booleans are persisted. Stored files keep that
        /// format while callers work with the single value.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public int staticfilter
        {
            // movingonly is checked first, so it wins when both flags are true. Both flags true
            // reads 2, ignorestatics alone reads 1, neither reads 0.
            get { return movingonly ? 2 : (ignorestatics ? 1 : 0); }
            // The values round-trip as follows: 2 sets both flags true, 1 sets only ignorestatics,
            // and 0 or any negative clears both. Any value above 2 sets only ignorestatics and
            // reads back as 1, so it is not preserved.
            set { movingonly = (value == 2); ignorestatics = (value >= 1); }
        }

        /// <summary>0 Stretch, 1 Letterbox, 2 Center-crop</summary>
        public int resizemode { get; set; }

        /// <summary>
        /// Defaults to true in the constructor.
        /// </summary>
        public bool motionpassthrough { get; set; }

        /// <summary>
        /// Tolerance in pixels used by the static filters.
        /// </summary>
        public int statictolerance { get; set; }
    }

    /// <summary>
    /// Per-camera Analytics — zone-map and tripwire counting.
    /// </summary>
    public class objectsCameraAnalytics
    {
        /// <summary>
        /// Has no constructor, so all defaults come from initializers. Unset members stay at their
        /// type defaults: false, 0, or null for strings without an initializer.
        /// </summary>
        public bool enabled { get; set; }

        /// <summary>
        /// Counting model this camera follows.
        /// </summary>
        public string ident { get; set; } = "";

        /// <summary>Comma list of classes to analyze</summary>
        public string classes { get; set; } = "person";

        /// <summary>
        /// Percentage threshold, matching the 60 default used by face and object detection.
        /// </summary>
        public int confidence { get; set; } = 60;
        /// <summary>
        /// No initializer, so it is 0 after construction.
        /// </summary>
        public int rate { get; set; }
        /// <summary>
        /// No initializer, so it is false after construction.
        /// </summary>
        public bool overlay { get; set; }

        /// <summary>Comma list of zone names used as this camera's study area.</summary>
        public string zonemap { get; set; }

        /// <summary>Comma list of tripwire names enabled for this camera.</summary>
        public string tripwires { get; set; }

        /// <summary>Human-readable names for zones/lines/numbers.</summary>
        public System.Collections.Generic.List<objectsCameraAnalyticsName> names { get; set; } = new System.Collections.Generic.List<objectsCameraAnalyticsName>();
    }

    /// <summary>
    /// A human-readable name for an annotator element.
    /// </summary>
    public class objectsCameraAnalyticsName
    {
        /// <summary>
        /// Empty-string defaults keep these members non-null on a new object, and number starts at
        /// 0.
        /// </summary>
        public string kind { get; set; } = "";
        public string key { get; set; } = "";
        public string name { get; set; } = "";
        public int number { get; set; } = 0;
    }

    // =====================================================================
    // ✅ Camera | OpenAI
    // =====================================================================
    public class objectsCameraOpenai
    {
        /// <summary>
        /// Initialized outside the constructor, with 1 as the default.
        /// </summary>
        public int minSnapshotInterval { get; set; } = 1;

        public objectsCameraOpenai()
        {
            enabled = false;
            // Defaults to 0; the meaning of other values is not set here.
            provider = 0;
            mode = 1;
            interval = 1;
            snapshots = false;
            aisnapshotslabel = true;
            usesnapshoturi = false;
            ftpsnapshots = false;
            norepeatphoto = true;
            norepeatalert = true;
            overlay = true;
            color = "#ffff00";
            labelcolor = "#000000";
            resizemode = 2;
            // A default question paired with find. The reply is searched for the word in find, so
            // changing one of the two without the other breaks the match.
            prompt = "If you see fire in image respond only with FIRE";
            // The reply is asked to start with a KEYWORDS: line followed by a sentence. Anything
            // that parses the reply depends on that layout, so edit the prompt and the parser
            // together.
            describeprompt = "On the first line reply with KEYWORDS: followed by any of these that apply: person, vehicle, animal, package, fire, smoke, nothing. On the next line, in one short sentence, describe the activity for a security notification, focusing on any people, vehicles or animals. If it looks like a false trigger (an insect, rain, headlights or shadows) just say so briefly.";
            // Must match the word the default prompt asks the model to reply with.
            find = "FIRE";
            motionpassthrough = true;
            // One of low, high or auto, as listed on detailmode.
            detailmode = "low";
            usevideo = false;
            // Only used when usevideo is on, which it is not by default.
            seconds = 5;
            includeaudio = false;
        }

        /// <summary>
        /// Prompt used on each frame in "AI describe" mode.
        /// </summary>
        public string describeprompt { get; set; }

        public bool enabled { get; set; }

        /// <summary>
        /// An integer selector whose default is 0.
        /// </summary>
        public int provider { get; set; }

        /// <summary>0 off, 1 periodic, 2 on motion</summary>
        public int mode { get; set; }
        public double interval { get; set; }

        public bool snapshots { get; set; }
        public bool aisnapshotslabel { get; set; }
        public bool usesnapshoturi { get; set; }
        public bool ftpsnapshots { get; set; }
        public bool norepeatphoto { get; set; }

        public bool norepeatalert { get; set; }

        public bool overlay { get; set; }
        public string color { get; set; }
        public string labelcolor { get; set; }
        public int resizemode { get; set; }

        /// <summary>OpenAI question asked about each frame</summary>
        public string prompt { get; set; }

        /// <summary>Word to look for in the reply</summary>
        public string find { get; set; }

        public bool motionpassthrough { get; set; }

        /// <summary>OpenAI image detail: low, high or auto</summary>
        public string detailmode { get; set; }

        /// <summary>Collect frames over a short window instead of single frames</summary>
        public bool usevideo { get; set; }

        /// <summary>Number of seconds of stream data to collect when usevideo is on</summary>
        public int seconds { get; set; }

        /// <summary>Include an audio clip of the camera&apos;s feed alongside the video</summary>
        public bool includeaudio { get; set; }
    }
}
