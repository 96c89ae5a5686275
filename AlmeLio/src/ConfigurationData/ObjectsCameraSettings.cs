/*
 * Holds camera configuration as plain objects with public get/set properties and no methods
 * besides parameterless constructors, which set starting values. objectsCameraSettings is the main
 * record; it points to the YouTube, cloud, token, storage, picture-in-picture, Pelco and ONVIF
 * classes but never creates them, so those stay null until something assigns them. The dewarp,
 * GPU, FTP, local-save, tagging, detector and plate-reading classes are separate records that
 * nothing here links to. One default in objectsCameraSettings is read from the global
 * configuration in AlmeLio.Statics.Conf; every other default is a literal. No property is
 * validated, so any value can be stored.
 */
using System;
using System.Collections.Generic;

namespace ConfigurationData
{
    /// <summary>
    /// Holds per-camera settings for the stream source, login, timestamp overlay, PTZ, ffmpeg
    /// transport, audio overlay and resizing. Min/max pairs and related transport flags are not
    /// checked against each other.
    /// </summary>
    public class objectsCameraSettings
    {
        /// <summary>
        /// Sets most properties, but not all of them. Any property it skips keeps the value a bare
        /// field of that type gets: 0, false or null. For example, deviceuuid starts as null while
        /// nearly every other string starts as "", and all seven nested settings objects start as
        /// null. Any property not set afterwards, whether by code or by a deserializer that runs
        /// this constructor, keeps the value set here.
        /// </summary>
        public objectsCameraSettings()
        {
            // -1 differs from the 0 an unset int would hold. The same -1 start is used for
            // fontfamilyindex, ptzflipmode, ptzspin and order below.
            iconindex = -1;
            ndilevel = 80;
            autoswitchtransport = true;
            color = "";
            previewDurationSeconds = 5;
            plugin = "";
            pluginconfig = "";
            pluginenabled = true;
            appendfake = true;
            enablemask = false;
            maskzonemap = "";
            // The font size starts at 10, and timestampfontsizeauto starts false, so the fixed
            // size applies by default. The two properties are independent and nothing here makes
            // one override the other.
            timestampfontsize = 10;
            timestampfontsizeauto = false;
            timestampoutlinecolor = "";
            timestampoutlinesize = 0;
            timestampoffset = 0;
            timestampforecolor = "";
            timestampbackcolor = "";
            timestampshowback = true;
            // The opacity starts at 8. No range is enforced here, so callers that need a bounded
            // value must clamp it themselves.
            timestampopacity = 8;
            timestampuseglobal = false;
            fontfamilyindex = -1;
            // Unlike the other string defaults, the font family starts with the non-empty text
            // "unset" rather than "". Code that tests for an empty string therefore will not treat
            // it as blank.
            fontfamily = "unset";
            fontalign = 0;
            fontbold = false;
            fontitalic = false;
            loopfile = false;
            ptzflipx = false;
            ptzflipy = false;
            ptzrotate90 = false;
            ptzflipmode = -1;
            ptzspin = -1;
            // ptzport is an int, but ptzchannel on the next line is a string holding "0". A
            // channel value must be parsed wherever a number is needed.
            ptzport = 80;
            ptzchannel = "0";
            ptzautotrack = false;
            ptzautotrackreverse = false;
            ptzautohome = false;
            ptzautohomecommand = "";
            // The auto-home delay starts at 30 and the maximum track delay at 1500. These two look
            // like different scales, so don't assume they share a unit when comparing them.
            ptzautohomedelay = 30;
            ptzautotrackmode = 0;
            ptzmaxtrackdelay = 1500;
            ptzzoomoutdelay = 0;
            ptzzoomoutdelaydigital = 0;
            ptzdigitalzoom = true;
            imagereloadinterval = 0;
            // Written as a product, which gives 300: 5 * 60 = 300. imagereloadinterval above
            // starts at 0 instead.
            urlreloadinterval = 5 * 60;
            // The stream frame rate is copied from the global configuration when the object is
            // built, so later changes to that setting do not reach existing instances.
            // AlmeLio.Statics.Conf must be readable whenever one of these is built, including by
            // any serializer that runs this constructor.
            maxframerate = AlmeLio.Statics.Conf.StreamFPS;
            // Copies the same global rate as maxframerate. Both start equal but are separate ints,
            // so changing one later leaves the other unchanged.
            maxframeraterecord = AlmeLio.Statics.Conf.StreamFPS;
            reconnectinterval = 0;
            namevaluesettings = "";
            accessgroups = "";
            forcebasic = true;
            crossbarindex = 0;
            cookies = "";
            borderTimeout = 0;
            headers = "";
            analyseduration = 0;
            probesize = 0;
            // This timeout starts at 8000. It is separate from the timeout in
            // objectsCameraSettingsOnvif, which starts at 15; the two must not be mixed up.
            timeout = 8000;
            ffmpegbuffer = true;
            // rtspmode, rtspmodenew and prefer_tcp all describe the transport and are set
            // separately: 1, "tcp" and true. Nothing keeps them in step, so a change to one must
            // be mirrored by hand where consistency matters.
            rtspmode = 1;
            rtspmodenew = "tcp";
            prefer_tcp = true;
            http_tunneling = false;
            low_delay = true;
            procAmpConfig = "";

            messaging = true;
            directoryIndex = 0;
            order = -1;
            ffmpegoptions = "";
            ffmpegfilter = "";
            vlcoptions = "";
            dvrmodel = "MobilePort";
            dvrchannel = 0;
            schedule = false;
            // The point is stored as text holding two comma-separated numbers, "-1,-1", not as a
            // numeric type. Any reader must split and parse it. zFactor beside it is a double
            // starting at 1.
            zPoint = "-1,-1";
            zFactor = 1;
            findbeststream = true;
            audiostreamindex = 0;
            videostreamindex = 0;
            scalemode = 1;
            p2pport = 5000;
            mqttpush = false;
            geofenceevents = true;
            enableoverlay = false;
            overlayimage = "";
            // maxdelay is a double, so this 1 is stored as 1.0. reordersize and threadcount start
            // at 0.
            maxdelay = 1;
            reordersize = 0;
            threadcount = 0;
            playspeed = 1;
            fillmode = "inherit";
            reconnectstrategy = 0;
            // The HD-stream switches start off: usehdstreamwhenmax false, usehdmode 0, hdondemand
            // false. Each can be set without the others.
            usehdstreamwhenmax = false;
            usehdmode = 0;
            hdondemand = false;
            useinternaldecoder = false;
            audiooverlaylocation = 0;
            audiodisplaymode = 0;
            audioshowback = false;
            audiosizex = 10;
            audiosizey = 10;
            // Both bitrate limits are doubles starting at 0. maxbitrateraw is kept apart from
            // maxbitrate, and the two are never derived from each other.
            maxbitrate = 0;
			maxbitrateraw = 0;
            // Width 640 with height 0 gives a resize target with only one side fixed. The dummy
            // size on the next lines is fully set to 640 by 480.
            resizewidth = 640;
            resizeheight = 0;
            dummywidth = 640;
            dummyheight = 480;
            rtbufsizekb = 0;
            resize = false;
            ignoreaudio = false;
            codec = "";
            videosourcestring = "";
            substream = "";
            substreamoverride = "";
            mainstream = "";
            mainstreamoverride = "";
            onvifident = "";
            rtmpident = "";
            nestident = "";
            p2pident = "";
            p2pmodel = "";
            p2pid = "";
            p2pkey = "";
            login = "";
            password = "";
            useragent = "";
            audiomodel = "";
            tapocloudpassword = "";
            v380deviceid = "";
            sipaddress = "";
            rtpaddress = "";
            rtpcodec = "";
            talkport = 0;
            talkchannel = 1;
            talkgain = 10;
            emailondisconnect = "";
            smsnumber = "";
            emailaddress = "";
            maskimage = "";
            image = "";
            timestampformatter = "";
            timestampappend = "";
            tagsnv = "";
            desktoparea = "";
            ptzusername = "";
            ptzpassword = "";
            ptzurlbase = "";
            // The OSC PTZ target starts at the loopback address on port 16284, channel 1, model
            // "Tiny". The VISCA address starts empty, with port 5678.
            ptzoscaddress = "127.0.0.1";
            ptzoscport = 16284;
            ptzoscchannel = 1;
            ptzoscmodel = "Tiny";
            ptzviscaaddress = "";
            ptzviscaport = 5678;
            // Resetting to 0 here means a freshly built object reports no usage until something
            // assigns a count.
            usedbytes = 0;

        }
        /// <summary>
        /// Kept as long rather than int, so byte counts above int.MaxValue (2,147,483,647, about 2
        /// GB) fit without overflow.
        /// </summary>
        public long usedbytes { get; set; }


        public int sourceindex { get; set; }
        public int iconindex { get; set; }
        public string codec { get; set; }
        public string videosourcestring { get; set; }
        public string substream { get; set; }
        public string substreamoverride { get; set; }
        public string mainstream { get; set; }
        public string mainstreamoverride { get; set; }
        public string onvifident { get; set; }
        /// <summary>
        /// The constructor never sets this, so it is null on a new object, not "". Check for null
        /// before calling string methods on it.
        /// </summary>
        public string deviceuuid { get; set; }
        public int ndilevel { get; set; }
        public string rtmpident { get; set; }
        public string nestident { get; set; }
        public string p2pident { get; set; }
        public string p2pmodel { get; set; }
        public string p2pid { get; set; }
        public string p2pkey { get; set; }
        public bool p2pstreamhd { get; set; }
        public bool autoswitchtransport { get; set; }
        /// <summary>
        /// This initializer runs before the constructor body. The constructor never touches the
        /// property, so "" is its starting value.
        /// </summary>
        public string transportverified { get; set; } = "";
        public string color { get; set; }
        public int previewDurationSeconds { get; set; }
        public string login { get; set; }
        public string password { get; set; }
        public string plugin { get; set; }
        public string pluginconfig { get; set; }
        public bool pluginenabled { get; set; }
        public bool appendfake { get; set; }
        public string useragent { get; set; }
        public bool suppressnoise { get; set; }
        public string audiomodel { get; set; }
        public string tapocloudpassword { get; set; }
        public string v380deviceid { get; set; }

        public string sipaddress { get; set; }
        public string rtpaddress { get; set; }
        public string rtpcodec { get; set; }
        public int talkport { get; set; }
        public int talkchannel { get; set; }
        public int talkgain { get; set; }



        /// <summary>
        /// usehttp10 and validatecertificate are not set in the constructor, so both start false.
        /// </summary>
        public bool usehttp10 { get; set; }
        public bool validatecertificate { get; set; }

        /// <summary>
        /// active is not set in the constructor, so a new camera starts inactive (false) until
        /// something sets it. notifyondisconnect likewise starts false.
        /// </summary>
        public bool active { get; set; }
        public bool notifyondisconnect { get; set; }
        public string emailondisconnect { get; set; }
        /// <summary>
        /// Nothing in this file reads or sets framerate, and the constructor leaves it at 0.
        /// maxframerate and maxframeraterecord hold the rate here.
        /// </summary>
        [Obsolete("Dead since 8.0.5 - use maxframerate / maxframeraterecord. Kept only for 8.0.4.x rollback compatibility.")]
        public int framerate { get; set; }
        public string smsnumber { get; set; }
        public string emailaddress { get; set; }


        /// <summary>
        /// Not set in the constructor, so it starts at 0.
        /// </summary>
        public int micpair { get; set; }




        public bool enablemask { get; set; }
        public string maskimage { get; set; }
        public string maskzonemap { get; set; }


        public string image { get; set; }

        public string timestampformatter { get; set; }

        public string timestampappend { get; set; }
        /// <summary>
        /// The only timestamp property the constructor skips, so its location starts at 0.
        /// </summary>
        public int timestamplocation { get; set; }
        public int timestampfontsize { get; set; }
        public bool timestampfontsizeauto { get; set; }
        public string timestampoutlinecolor { get; set; }
        public int timestampoutlinesize { get; set; }
        /// <summary>
        /// The only decimal property in this file. The constructor's integer 0 converts to 0m, and
        /// fractional offsets keep exact decimal precision.
        /// </summary>
        public decimal timestampoffset { get; set; }
        public string timestampforecolor { get; set; }
        public string timestampbackcolor { get; set; }
        public bool timestampshowback { get; set; }
        public int timestampopacity { get; set; }
        public bool timestampuseglobal { get; set; }

        public int fontfamilyindex { get; set; }
        public string fontfamily { get; set; }
        public int fontalign { get; set; }
        public bool fontbold { get; set; }
        public bool fontitalic { get; set; }
        public string tagsnv { get; set; }

        public string desktoparea { get; set; }

        public bool loopfile { get; set; }

        public string ptzusername { get; set; }
        public string ptzpassword { get; set; }

        public bool ptzflipx { get; set; }
        public bool ptzflipy { get; set; }
        public bool ptzrotate90 { get; set; }
        public int ptzflipmode { get; set; }
        public int ptzspin { get; set; }

        public string ptzurlbase { get; set; }
        public int ptzport { get; set; }


        public string ptzoscaddress { get; set; }
        public string ptzoscmodel { get; set; }
        public int ptzoscchannel { get; set; }
        public int ptzoscport { get; set; }
        public string ptzviscaaddress { get; set; }
        public int ptzviscaport { get; set; }
        public string ptzchannel { get; set; }

        public bool ptzautotrack { get; set; }
        public bool ptzautotrackreverse { get; set; }
        public bool ptzautohome { get; set; }
        public string ptzautohomecommand { get; set; }
        public int ptzautohomedelay { get; set; }
        public int ptzautotrackmode { get; set; }
        public int ptzmaxtrackdelay { get; set; }
        public int ptzzoomoutdelay { get; set; }
        public int ptzzoomoutdelaydigital { get; set; }
        public bool ptzdigitalzoom { get; set; }
        public int imagereloadinterval { get; set; }
        public int urlreloadinterval { get; set; }
        /// <summary>
        /// Starts at the global stream FPS captured by the constructor, not at 0.
        /// </summary>
        public int maxframerate { get; set; }
        public int maxframeraterecord { get; set; }
        public int reconnectinterval { get; set; }
        public string namevaluesettings { get; set; }

        public string accessgroups { get; set; }
        public bool forcebasic { get; set; }
        public int crossbarindex { get; set; }
        public string cookies { get; set; }
        public int borderTimeout { get; set; }
        public string headers { get; set; }
        public int analyseduration { get; set; }
        public int probesize { get; set; }
        public int timeout { get; set; }
        public bool ffmpegbuffer { get; set; }
        /// <summary>
        /// rtspmode is the integer form and rtspmodenew the text form. Both are kept, and neither
        /// is computed from the other.
        /// </summary>
        public int rtspmode { get; set; }
        public string rtspmodenew { get; set; }
        public bool prefer_tcp { get; set; }
        public bool http_tunneling { get; set; }
        public bool low_delay { get; set; }
        public string procAmpConfig { get; set; }

        public bool messaging { get; set; }
        public int directoryIndex { get; set; }
        public int order { get; set; }

        public string ffmpegoptions { get; set; }
        public string ffmpegfilter { get; set; }
        public string vlcoptions { get; set; }

        public string dvrmodel { get; set; }
        public int dvrchannel { get; set; }

        public bool schedule { get; set; }

        public string zPoint { get; set; }
        public double zFactor { get; set; }

        public bool findbeststream { get; set; }

        public int audiostreamindex { get; set; }
        public int videostreamindex { get; set; }

        public int scalemode { get; set; }
        public int p2pport { get; set; }

        public bool mqttpush { get; set; }

        public bool geofenceevents { get; set; }

        public bool enableoverlay { get; set; }
        public string overlayimage { get; set; }

        // New settings for ffmpeg networking
        public double maxdelay { get; set; }
        public int reordersize { get; set; }
        public int threadcount { get; set; }
        public int playspeed { get; set; }

        public string fillmode { get; set; }
        public int reconnectstrategy { get; set; }
        public bool usehdstreamwhenmax { get; set; }
        public int usehdmode { get; set; }
        public bool hdondemand { get; set; }
        public bool useinternaldecoder { get; set; }

        public int audiooverlaylocation { get; set; }
        public int audiodisplaymode { get; set; }
        public bool audioshowback { get; set; }
        public int audiosizex { get; set; }
        public int audiosizey { get; set; }



        /// <summary>
        /// Both bitrate limits are doubles and start at 0.
        /// </summary>
        public double maxbitrate { get; set; }
		public double maxbitrateraw { get; set; }
        /// <summary>
        /// None of these seven nested settings objects is created by the constructor. Each is null
        /// on a new objectsCameraSettings until assigned, so code that reads, for example,
        /// pelco.baudrate must create or null-check it first.
        /// </summary>
        public objectsCameraSettingsYoutube youtube { get; set; }
        public objectsCameraSettingsCloudprovider cloudprovider { get; set; }
        public objectsCameraSettingsTokenconfig tokenconfig { get; set; }
        public objectsCameraSettingsStoragemanagement storagemanagement { get; set; }
        public objectsCameraSettingsPip pip { get; set; }
        public objectsCameraSettingsPelco pelco { get; set; }
        public objectsCameraSettingsOnvif onvif { get; set; }
        
        public int resizewidth { get; set; }
        public int resizeheight { get; set; }
        public int dummywidth { get; set; }
        public int dummyheight { get; set; }
        public int rtbufsizekb { get; set; }
        
        /// <summary>
        /// resize starts false while resizewidth starts at 640, so the width has no effect unless
        /// this flag is enabled elsewhere. desktopmouse is not set in the constructor and starts
        /// false.
        /// </summary>
        public bool resize { get; set; }
        public bool desktopmouse { get; set; }
        public bool ignoreaudio { get; set; }

    }

    public class objectsCameraSettingsYoutube
    {
        public objectsCameraSettingsYoutube()
        {
            @public = false;
            tags = "";
            category = "";
        }
        /// <summary>
        /// Reflection and serializers see the name as "public", without the @.
        /// </summary>
        public bool @public { get; set; }
        public string tags { get; set; }
        public string category { get; set; }
    }

    /// <summary>
    /// Cloud upload settings. Recordings and images are switched separately, and each has its own
    /// counter limit.
    /// </summary>
    public class objectsCameraSettingsCloudprovider
    {
        public objectsCameraSettingsCloudprovider()
        {
            provider = "";
            recordings = false;
            images = false;
            // The default path is a template of two brace-wrapped tokens with a trailing slash.
            // remoteFolder likewise ends in a slash, so any joining code should not add another.
            path = "{MEDIATYPE}/{NAME}/";
            remoteFolder = "Agent/";
            recordingfilename = "";
            recordingimagefilename = "";
            recordingfilename = "";
            // Both counter limits start at 20. countermax goes with recordingfilename and
            // countermaximage with recordingimagefilename.
            countermax = 20;
            recordingimagefilename = "";
            countermaximage = 20;
        }
        public string provider { get; set; }
        public bool recordings { get; set; }
        public bool images { get; set; }
        public string path { get; set; }
        public string recordingfilename { get; set; }
        public int countermax { get; set; }
        public string recordingimagefilename { get; set; }
        public int countermaximage { get; set; }
        public string remoteFolder { get; set; }
    }

    /// <summary>
    /// Token request settings. The path and post body start empty and the port starts at 80.
    /// </summary>
    public class objectsCameraSettingsTokenconfig
    {
        public objectsCameraSettingsTokenconfig()
        {
            tokenpath = "";
            tokenpost = "";
            tokenport = 80;
        }
        public string tokenpath { get; set; }
        public string tokenpost { get; set; }
        public int tokenport { get; set; }
    }

    /// <summary>
    /// Storage limits start disabled. maxsize and maxage are not set, so both start at 0, and
    /// archive starts false.
    /// </summary>
    public class objectsCameraSettingsStoragemanagement
    {
        public objectsCameraSettingsStoragemanagement()
        {
            enabled = false;
            archive = false;
        }
        public bool enabled { get; set; }
        public int maxsize { get; set; }
        public int maxage { get; set; }
        public bool archive { get; set; }
    }

    /// <summary>
    /// Picture-in-picture starts disabled, at full opacity (100), with an empty config string.
    /// </summary>
    public class objectsCameraSettingsPip
    {
        public objectsCameraSettingsPip()
        {
            enabled = false;
            opacity = 100;
            config = "";
        }
        public bool enabled { get; set; }
        public int opacity { get; set; }
        public string config { get; set; }
    }

    /// <summary>
    /// Serial settings for Pelco PTZ control: COM1 at 9600 baud with 8 data bits, address 1.
    /// </summary>
    public class objectsCameraSettingsPelco
    {
        public objectsCameraSettingsPelco()
        {
            comport = "COM1";
            baudrate = 9600;
            databit = 8;
            // Stop bits and parity are strings, "One" and "Odd". Their text matches member names
            // of the StopBits and Parity enums in System.IO.Ports, so they can be parsed into
            // those enums.
            stopbit = "One";
            parity = "Odd";
            address = 1;
            // Speeds range from 1 to 63 by default. minspeed is not checked to stay below
            // maxspeed.
            minspeed = 1;
            maxspeed = 63;
            supportspresets = true;
        }
        public string comport { get; set; }
        public int baudrate { get; set; }
        public int databit { get; set; }
        public string stopbit { get; set; }
        public string parity { get; set; }
        public int address { get; set; }
        public int minspeed { get; set; }
        public int maxspeed { get; set; }
        public bool supportspresets { get; set; }
    }

    /// <summary>
    /// ONVIF settings. Pan, tilt and focus speeds start at 50 and zoom at 100. Both ports start at
    /// 0, and up to 16 presets are allowed.
    /// </summary>
    public class objectsCameraSettingsOnvif
    {
        public objectsCameraSettingsOnvif()
        {
            angular = false;
            digitalzoom = false;
            panspeed = 50;
            tiltspeed = 50;
            zoomspeed = 100;
            focusspeed = 50;
            rtspport = 0;
            httpport = 0;
            presetlimit = 16;
            timeout = 15;
            usesnapshot = false;
            forcereload = false;
            // The preset map starts empty, and presetmapreconciled starts false. The two are
            // separate flags that nothing here keeps in step.
            presetmap = "";
            presetmapreconciled = false;
        }

        public bool angular { get; set; }
        public bool digitalzoom { get; set; }
        public int panspeed { get; set; }
        public int tiltspeed { get; set; }
        public int zoomspeed { get; set; }
        public int focusspeed { get; set; }
        public int rtspport { get; set; }
        public int httpport { get; set; }
        public int presetlimit { get; set; }
        public int timeout { get; set; }
        public bool usesnapshot { get; set; }
        public bool forcereload { get; set; }
        public string presetmap { get; set; }
        public bool presetmapreconciled { get; set; }
    }

    /// <summary>
    /// Dewarp settings start disabled in "FishEye" mode, with limit 1500, scale 9 and focal length
    /// 700.
    /// </summary>
    public class objectsCameraDewarp
    {
        public objectsCameraDewarp()
        {
            enabled = false;
            applymain = false;
            mode = "FishEye";
            limit = 1500;
            scale = 9;
            focallength = 700;
            quadmodel = "Default";
            // The virtual camera mode starts at 0 and its config string empty.
            virtualCameraMode = 0;
            virtualCameraConfig = "";
        }
        public bool enabled { get; set; }
        public bool applymain { get; set; }
        public string mode { get; set; }
        public int limit { get; set; }
        public int scale { get; set; }
        public int focallength { get; set; }
        public string quadmodel { get; set; }
        public int virtualCameraMode { get; set; }
        public string virtualCameraConfig { get; set; }
    }

    /// <summary>
    /// Older GPU selection: encoder and decoder names start empty and the device index starts at 0.
    /// </summary>
    public class objectsCameraGpu
    {
        public objectsCameraGpu()
        {
            encoder = "";
            decoder = "";
            index = 0;
        }
        public string encoder { get; set; }
        public string decoder { get; set; }
        public int index { get; set; }
    }

    /// <summary>
    /// Expanded GPU selection. Encode and decode each have their own device name and index, and
    /// both indices start at -1, unlike objectsCameraGpu.index, which starts at 0.
    /// </summary>
    public class objectsCameraGpuNew
    {
        public objectsCameraGpuNew()
        {
            encoderMethod = "";
            encoder = "";
            decoder = "";
            encodeDeviceIndex = -1;
            decodeDeviceIndex = -1;
            decodeDevice = "";
            encodeDevice = "";
            // gpuEncode starts false even though encoder fields are present. Setting gpuEncoder
            // does not turn it on.
            gpuEncode = false;
            gpuDecoder = "";
            gpuEncoder = "";
        }

        public string encoderMethod { get; set; }
        public string encoder { get; set; }
        public string decoder { get; set; }
        public int encodeDeviceIndex { get; set; }
        public int decodeDeviceIndex { get; set; }
        public string decodeDevice { get; set; }
        public string encodeDevice { get; set; }
        public bool gpuEncode { get; set; }
        public string gpuDecoder { get; set; }
        public string gpuEncoder { get; set; }
    }

    /// <summary>
    /// FTP snapshot upload settings. enabled, countermax, ftpcounter and quality are not set in the
    /// constructor, so uploads start off, with counters and quality at 0.
    /// </summary>
    public class objectsCameraFtp
    {
        public objectsCameraFtp()
        {
            identrecordings = "notset";
            filename = "mylivecamerafeed.jpg";
            // intervalnew is a double starting at -1, and minimumdelay starts at 0.5. Both are
            // fractional values, not whole numbers.
            intervalnew = -1;
            invertcounter = false;
            minimumdelay = 0.5;
            mode = 2;
            text = "";
            savelocal = false;
            usephotourl = false;
            // The local file name is a String.Format pattern. Argument 0 is formatted with a
            // year-to-millisecond date-time pattern and ".jpg" appended, so two names made within
            // the same millisecond would match.
            localfilename = "{0:yyyy-MM-dd_HH-mm-ss_fff}.jpg";
            ident = "";
        }
        public bool enabled { get; set; }
        public string ident { get; set; }
        public string identrecordings { get; set; }
        public string filename { get; set; }
        public double intervalnew { get; set; }
        public int countermax { get; set; }
        public bool invertcounter { get; set; }
        public int ftpcounter { get; set; }
        public double minimumdelay { get; set; }
        public int mode { get; set; }
        public string text { get; set; }
        public bool savelocal { get; set; }
        public bool usephotourl { get; set; }
        public int quality { get; set; }
        public string localfilename { get; set; }
    }

    /// <summary>
    /// Local snapshot saving. enabled, ftppath, countermax and quality are not set in the
    /// constructor, so ftppath starts null and the others start at false or 0.
    /// </summary>
    public class objectsCameraSavelocal
    {
        public objectsCameraSavelocal()
        {
            ftp = false;
            photourl = "";
            // Uses the same date-time file name pattern as objectsCameraFtp.localfilename.
            filename = "{0:yyyy-MM-dd_HH-mm-ss_fff}.jpg";
            text = "";
            aiident = "";
            intervalnew = -1;
            minimumdelay = 0.5;
            mode = 2;
            text = "";
            aiident = "";
            applydigitalzoom = false;
        }
        public bool enabled { get; set; }
        public bool ftp { get; set; }
        public string ftppath { get; set; }
        public string photourl { get; set; }
        public string filename { get; set; }
        public double intervalnew { get; set; }
        public int countermax { get; set; }
        public double minimumdelay { get; set; }
        public int mode { get; set; }
        public string text { get; set; }
        public int quality { get; set; }
        public string aiident { get; set; }
        public bool applydigitalzoom { get; set; }
    }

    /// <summary>
    /// Tagging settings. enabled is not set in the constructor and starts false; the minimum score
    /// is a double starting at 60.
    /// </summary>
    public class objectsCameraTagging
    {
        public objectsCameraTagging()
        {
            tagsnapshots = false;
            tagrecordings = false;
            minscore = 60;
            alerttags = "";
        }
        public bool enabled { get; set; }
        public bool tagsnapshots { get; set; }
        public bool tagrecordings { get; set; }
        public double minscore { get; set; }
        public string alerttags { get; set; }
    }

    /// <summary>
    /// Motion and object detection settings. Defaults cover the Reolink, Hikvision and ONVIF motion
    /// sources, the AI options and the tracker choice.
    /// </summary>
    public class objectsCameraDetector
    {
        /// <summary>
        /// This initializer runs before the constructor body, so zonenames is an empty list, not
        /// null, and callers can add names straight away.
        /// </summary>
        public List<string> zonenames { get; set; } = new List<string>();

        public objectsCameraDetector()
        {
            reolinkChannel = 0;
            reolinkInterval = 1;
            reolinkMode = 0;
            reolinkSSL = false;
            onvifMotionTimeout = 3;
            ftpsnapshots = false;
            checkCorners = 0;
            motiontimeout = 3;
            usesnapshoturi = false;
            zonemap = "";
            zonemapid = "";
            zonematch = "";
            alertonfailure = true;
            // Sensitivity ranges from 20 to 100 by default. Nothing enforces minsensitivity <=
            // maxsensitivity.
            maxsensitivity = 100;
            minsensitivity = 20;
            // Movement and no-movement intervals start at 1 and 30. Both are doubles, so
            // fractional values are accepted.
            movementintervalnew = 1;
            nomovementintervalnew = 30;
            color = "#26c9ff";
            recordmode = -1;
            processinterval = 200;
            trackinterval = 200;
            autooff = 0;
            // The f suffix is needed because gain is a float; 10.0 alone is a double literal and
            // would not compile here.
            gain = 10.0f;
            highlight = false;
            grayscale = true;
            mintravel = 10;
            mintime = 1;
            // Object size limits start at 5 to 30 for width and height. These min/max pairs are
            // not checked against each other.
            minobjectwidth = 5;
            maxobjectwidth = 30;
            minobjectheight = 5;
            maxobjectheight = 30;
            threshold = 50;
            tripwires = "";
            wirecountmode = 3;
            wirealertmode = 3;
            haarcascade = "face.xml";
            usegpu = false;
            // The speed range starts at 0 to 100 in "kph", with distancex and distancey at 100.
            speedmax = 100;
            speedmin = 0;
            distancex = 100;
            distancey = 100;
            speedunit = "kph";
            framesizeindex = 0;
            count = false;
            alertcount = 0;
            alertcondition = 1;
            minpersonconfidence = 70;
            hikvisionSensitivity = 60;
            ainorepeat = false;
            confidence = 50;
            findobject = "";
            aicrop = false;
            aimaskzonemap = "";
            aiinterval = 0;
            aiident = "";
            aifilteronfailure = false;
            aisnapshots = false;
            aisnapshotslabel = true;
            // useai starts false, so the AI-related defaults around it take effect only once it is
            // turned on elsewhere.
            useai = false;
            enabled = true;
            heatmap = false;
            // Pixel stability ranges from 1 to 40, and useHistory starts false.
            minPixelStability = 1;
            useHistory = false;
            maxPixelStability = 40;
            parallelProcess = true;
            backgroundSubtractor = "CNT";
            trackingTimeout = 3;
            movementTimeout = 3;
            tracker = "CSRT";
            maxObjects = 3;
            // The Hikvision source starts on port 80, channel 1. hikvisionSSL is not set here and
            // starts false.
            hikvisionPort = 80;
            hikvisionChannel = 1;
            tripRepeat = false;
            type = "";
        }

        /// <summary>
        /// Not created by the constructor, so it is null on a new detector. Even after it is
        /// created, its entries list is also null until assigned.
        /// </summary>
        public objectsCameraDetectorZonemaps zonemaps { get; set; }
        public int reolinkChannel { get; set; }
        public int reolinkInterval { get; set; }
        public int reolinkMode { get; set; }
        public bool reolinkSSL { get; set; }
        public bool hikvisionSSL { get; set; }
        public int hikvisionSensitivity { get; set; }
        public int hikvisionPort { get; set; }
        public int hikvisionChannel { get; set; }
        public int onvifMotionTimeout { get; set; }
        public bool ftpsnapshots { get; set; }
        public int checkCorners { get; set; }
        public int motiontimeout { get; set; }
        public bool usesnapshoturi { get; set; }
        public string zonemap { get; set; }
        public string zonemapid { get; set; }
        public string zonematch { get; set; }
        public bool alertonfailure { get; set; }
        public string type { get; set; }
        /// <summary>
        /// calibrationdelay, recordondetect, recordonalert and blur are not set in the constructor
        /// and start at 0 or false.
        /// </summary>
        public int calibrationdelay { get; set; }
        public double maxsensitivity { get; set; }
        public double minsensitivity { get; set; }
        public double movementintervalnew { get; set; }
        public double nomovementintervalnew { get; set; }
        public string color { get; set; }
        public bool recordondetect { get; set; }
        public bool recordonalert { get; set; }
        public int recordmode { get; set; }
        public int processinterval { get; set; }
        public int trackinterval { get; set; }
        public int autooff { get; set; }
        public float gain { get; set; }
        public bool highlight { get; set; }
        public bool blur { get; set; }
        public bool grayscale { get; set; }
        public int mintravel { get; set; }
        public int mintime { get; set; }
        public int minobjectwidth { get; set; }
        public int maxobjectwidth { get; set; }
        public int minobjectheight { get; set; }
        public int maxobjectheight { get; set; }
        public int threshold { get; set; }
        public string tripwires { get; set; }
        public int wirecountmode { get; set; }
        public int wirealertmode { get; set; }
        public string haarcascade { get; set; }
        public bool usegpu { get; set; }
        public int speedmax { get; set; }
        public int speedmin { get; set; }
        public double distancex { get; set; }
        public double distancey { get; set; }
        public string speedunit { get; set; }
        public int framesizeindex { get; set; }
        public bool count { get; set; }
        public int alertcount { get; set; }
        public int alertcondition { get; set; }
        public int minpersonconfidence { get; set; }
        public bool ainorepeat { get; set; }
        public int confidence { get; set; }
        public string findobject { get; set; }
        public bool aicrop { get; set; }
        public string aimaskzonemap { get; set; }
        public int aiinterval { get; set; }
        public string aiident { get; set; }
        public bool aifilteronfailure { get; set; }
        public bool aisnapshots { get; set; }
        public bool aisnapshotslabel { get; set; }
        public bool useai { get; set; }
        public bool enabled { get; set; }
        public bool heatmap { get; set; }
        public int minPixelStability { get; set; }
        public bool useHistory { get; set; }
        public int maxPixelStability { get; set; }
        public bool parallelProcess { get; set; }
        public string backgroundSubtractor { get; set; }
        public int trackingTimeout { get; set; }
        public int movementTimeout { get; set; }
        public string tracker { get; set; }
        public int maxObjects { get; set; }
        public bool tripRepeat { get; set; }
    }

    /// <summary>
    /// Has no constructor, so entries starts null rather than as an empty list. Create the list
    /// before adding entries.
    /// </summary>
    public class objectsCameraDetectorZonemaps
    {
        public List<objectsCameraDetectorZonemapsEntry> entries { get; set; }
    }

    /// <summary>
    /// A named zone map. All three strings start empty, so a new entry has no map, name or id.
    /// </summary>
    public class objectsCameraDetectorZonemapsEntry
    {
        public objectsCameraDetectorZonemapsEntry()
        {
            name = "";
            id = "";
            map = "";
        }
        public string map { get; set; }
        public string name { get; set; }
        public string id { get; set; }
    }

    /// <summary>
    /// Licence-plate reading settings. Plate detection starts disabled at confidence 60, with
    /// snapshots on and repeat suppression on for both photos and alerts.
    /// </summary>
    public class objectsCameraLpr
    {
        public objectsCameraLpr()
        {
            enabled = false;
            mode = 1;
            interval = 1;
            confidence = 60;
            snapshots = true;
            mmc = false;
            usesnapshoturi = false;
            ftpsnapshots = false;
            aicrop = false;
            aisnapshotslabel = true;
            norepeatphoto = true;
            norepeatalert = true;
            zonematch = "";
            platelist = "";
            checkCorners = 0;
            // aiident starts as "agent_ai" here, while the detector class starts its aiident as
            // "".
            aiident = "agent_ai";
            reloadinterval = 30;
            normalize = false;
            overlay = true;
            alertonfailure = true;
            resizemode = 2;
            blur = false;
            usegpu = false;
            // processrate and interval are doubles, starting at 2 and 1.
            processrate = 2;
            label = true;
            linewidth = 2;
            // The box colour starts as "#ffff00" and the label colour as "#000000", with a line
            // width of 2 and confidence shown on the label.
            color = "#ffff00";
            labelcolor = "#000000";
            showconfidence = true;
        }

        public bool enabled { get; set; }
        public int mode { get; set; }
        public double interval { get; set; }
        /// <summary>
        /// This initializer and minSnapshotInterval's run before the constructor body, which sets
        /// neither, so device starts as "" and minSnapshotInterval at 1.
        /// </summary>
        public string device { get; set; } = "";
        public int confidence { get; set; }
        public bool snapshots { get; set; }
        public int minSnapshotInterval { get; set; } = 1;

        public bool mmc { get; set; }
        public bool usesnapshoturi { get; set; }
        public bool ftpsnapshots { get; set; }
        public bool aicrop { get; set; }
        public bool aisnapshotslabel { get; set; }

        public bool norepeatphoto { get; set; }
        public bool norepeatalert { get; set; }
        public string zonematch { get; set; }
        public string platelist { get; set; }
        public int checkCorners { get; set; }
        public string aiident { get; set; }

        public int reloadinterval { get; set; }
        public bool normalize { get; set; }
        public bool overlay { get; set; }
        public bool blur { get; set; }
        public double processrate { get; set; }
        public bool usegpu { get; set; }
        public bool alertonfailure { get; set; }
        public int resizemode { get; set; }
        public bool label { get; set; }
        public int linewidth { get; set; }
        public string color { get; set; }
        public string labelcolor { get; set; }
        public bool showconfidence { get; set; }

    }

}
