/*
 * Holds the per-camera state that motion analyzers share: detector settings copied from the camera
 * object, a scaled-down motion frame size with an optional zone mask, the last frame, and the
 * detection timing that drives alerts. UpdateConfig and IsModified compare the live detector
 * settings with cached copies and flag recalculation, and PreProcess then lazily rebuilds the
 * motion size and mask before it scales, masks and blurs each frame into a pool-rented Mat. Object
 * rectangles live in motion-frame coordinates: ScaleMotionToFrame maps them back for drawing,
 * FindAlertZones maps them onto a 64x48 zone grid, and MergeResults carries them across frames
 * until a timeout. Setting Level turns a motion measure, or a special sentinel value, into
 * detected, stopped and alert calls on the camera. One lock guards the frame copy and a second
 * guards the configuration state.
 */
using ConfigurationData;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using AlmeLio.YUVTools;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace AlmeLio.Analyzers{
  public class AnalyzerBase:IDisposable{
    private DateTime _lastFind=DateTime.MinValue;
    internal ObjectFindResult[] _results;
    internal const int MaxBlobs=30;
    internal const int ResultPersist=3;
    private DateTime _lastTrack=DateTime.MinValue;
    internal double AlarmLevel=0;
    internal double AlarmLevelMax=0;
    private float _motionLevel=0;
    private DateTime _motionLastDetected;
    private DateTime _motionFirstDetected;
    private Size _motionFrameSize=Size.Empty;
    public Size MotionFrameSize=>_motionFrameSize;
    private readonly Lock _lock=new();
    private Mat _lastFrame;
    public List<Rectangle> Regions{get;set;}

    // Keeps a private copy of the frame, guarded by the lock.
    public void SetLastFrame(Mat value){
      using(_lock.EnterScope()){
        // A null Mat, or one with no native data, clears the held frame instead of copying it.
        if(value is null||value.Ptr==IntPtr.Zero){
          _lastFrame?.Dispose(); _lastFrame=null; return;}
        try{
          // The buffer is reused through CopyTo while size and channel count match, and it is
          // reallocated through Clone only when either changes, so a steady stream of frames does
          // not allocate each time.
          if(_lastFrame==null||_lastFrame.Size!=value.Size||_lastFrame.NumberOfChannels!=value.NumberOfChannels){
            _lastFrame?.Dispose(); _lastFrame=value.Clone();}
          else value.CopyTo(_lastFrame);
        }catch(Exception ex){Logger.LogException(ex,Camera,"SetLastFrame",false);}
      }
    }
    /// <summary>
    /// The default writes nothing and returns false, so callers must check the result before using
    /// destination.
    /// </summary>
    public virtual bool GetMotionMask(Mat destination)=>false;
    // Copies the held frame into the caller's own buffer.
    public bool GetLastFrame(Mat destination){
      // The destination must be allocated by the caller. The method returns false, leaving
      // destination untouched, when no frame has been stored or the stored frame was released.
      if(destination is null)throw new ArgumentNullException(nameof(destination));
      using(_lock.EnterScope()){
        if(_lastFrame!=null&&_lastFrame.Ptr!=IntPtr.Zero){
          _lastFrame.CopyTo(destination);
          return true;
        }
      }
      return false;
    }
    public virtual void Close(){
      // Releases the same resources as Dispose, but without setting the disposed flag.
      Mask?.Dispose(); Mask=null;
      ReleaseLastFrame();
    }
    private void ReleaseLastFrame(){
      using(_lock.EnterScope()){
        _lastFrame?.Dispose(); _lastFrame=null;
      }
    }
    /// <summary>
    /// Refreshing this time holds off the motiontimeout stop alert and resets the clock that the
    /// "notdetected" alert mode measures.
    /// </summary>
    public void SetDetected()=>_motionLastDetected=DateTime.UtcNow;
    /// <summary>
    /// Reads the detector settings live from the camera object, not the cached copies that
    /// IsModified keeps.
    /// </summary>
    public IBackgroundSubtractor GetSubtractor(){
      var cnt=Camera.CameraObject.detector.backgroundSubtractor=="CNT";
      return new Emgu.CV.BgSegm.BackgroundSubtractorCNT(Camera.CameraObject.detector.minPixelStability,
        Camera.CameraObject.detector.useHistory,Camera.CameraObject.detector.maxPixelStability,
        Camera.CameraObject.detector.parallelProcess);
      }
    internal int minPixelStability;
    internal int maxPixelStability;
    internal bool useHistory;
    internal bool parallelProcess;
    internal int maxObjects=3;
    internal string tripwires;
    internal Enums.TrackerModel tracker;
    private readonly Lock _configLock=new();
    private string _lastZoneMap;
    private Size _lastSize;
    private Rectangle[] Zones;
    private bool _needMask;
    private bool _applyMask;
    internal Mat Mask;
    private bool _modified;
    internal int MaskArea;
    internal int MinWidth;
    internal AlmeLio.Objects.Camera Camera;
    /// <summary>
    /// Copying the detector settings here gives IsModified a baseline to compare against. An
    /// unparseable tracker name falls back to CSRT.
    /// </summary>
    public AnalyzerBase(AlmeLio.Objects.Camera camera){
      Camera=camera;
      _motionLastDetected=_motionFirstDetected=DateTime.UtcNow;
      var obj=Camera.CameraObject;
      minPixelStability=obj.detector.minPixelStability;
      maxPixelStability=obj.detector.maxPixelStability;
      useHistory=obj.detector.useHistory;
      parallelProcess=obj.detector.parallelProcess;
      maxObjects=obj.detector.maxObjects;
      if(!Enum.TryParse(Camera.CameraObject.detector.tracker,out tracker))
        tracker=Enums.TrackerModel.CSRT;
    }
    public virtual void UpdateConfig(Size frameSize){
      // Sensitivities are percentages turned into fractions, so a minsensitivity of 20 gives an
      // AlarmLevel of 0.2, which Level compares against the clamped 0..1 motion level.
      AlarmLevel=Camera.CameraObject.detector.minsensitivity/100.0;
      AlarmLevelMax=Camera.CameraObject.detector.maxsensitivity/100.0;
      TrackedZones=null;
      using(_configLock.EnterScope()){
        // A new frame size recomputes the motion size and clears _lastZoneMap so the zone check
        // below rebuilds the zones for the new size. _modified makes the next IsModified call
        // return true.
        if(_lastSize!=frameSize){  
          _lastSize=frameSize;
          SetMotionFrameSize(frameSize);
          _lastZoneMap=null;
          _modified=true;
          Camera.SetCalibrating();
        }  
        // Zones are recomputed only when the zonemap text changes. The mask itself is rebuilt
        // later, inside PreProcess, because _needMask is set here.
        if(_lastZoneMap!=Camera.CameraObject.detector.zonemap){
            _lastZoneMap=Camera.CameraObject.detector.zonemap;
            Zones=Helper.ImageZones(Camera.CameraObject.detector.zonemap,_motionFrameSize);
            _needMask=true;
            Camera.SetCalibrating();
        }
      }
    }
    public bool IsModified(){
      var obj=Camera.CameraObject;
      // Returns false only when nothing was flagged and every cached detector value still matches.
      // Otherwise it refreshes all the caches and clears the flag, so a single change is reported
      // once.
      if(!_modified&& obj.detector.tripwires==tripwires&&obj.detector.minPixelStability==minPixelStability
        &&obj.detector.maxPixelStability==maxPixelStability
        &&obj.detector.useHistory==useHistory&&obj.detector.parallelProcess==parallelProcess
        &&obj.detector.maxObjects==maxObjects)return false;
      
      minPixelStability=obj.detector.minPixelStability;
      maxPixelStability=obj.detector.maxPixelStability;
      useHistory=obj.detector.useHistory;
      parallelProcess=obj.detector.parallelProcess;
      maxObjects=obj.detector.maxObjects;
      tripwires=obj.detector.tripwires;
      _modified=false;
      Camera.SetCalibrating();
      return true;
    }
    public Size MinArea{
      get{
        // Minimum object size is a percentage of the motion frame, e.g. a width of 320 with
        // minobjectwidth 5 gives 16 pixels.
        int w=Convert.ToInt32(MotionFrameSize.Width/100.0*Camera.CameraObject.detector.minobjectwidth);
        int h=Convert.ToInt32(MotionFrameSize.Height/100.0*Camera.CameraObject.detector.minobjectheight);
        return new Size(w,h);
      }
    }

    public Size MaxArea{
      get{
        int w=Convert.ToInt32(MotionFrameSize.Width/100.0*Camera.CameraObject.detector.maxobjectwidth);
        int h=Convert.ToInt32(MotionFrameSize.Height/100.0*Camera.CameraObject.detector.maxobjectheight);
        return new Size(w,h);
      }
    }
    internal void SetMotionFrameSize(Size frameSize){
      // framesizeindex 1 selects 480, 2 selects 640, and any other value keeps 320.
      var width=320;
      switch(Camera.CameraObject.detector.framesizeindex){
        case 1:
          width=480;
          break;
        case 2:
          width=640;
          break;
      }
      // The width never exceeds the source width, but MinWidth, when set, can raise it again.
      width=Math.Min(frameSize.Width,width);
      if (MinWidth>0) width=Math.Max(width,MinWidth);
      if(width%2!=0)width++; //must be even
      // The height keeps the source aspect ratio and is rounded up to even. For example, a 704x576
      // source at index 0 gives width 320, s=1.222, height 261, which becomes 262, so the motion
      // size is 320x262.
      var s=frameSize.Width/Convert.ToDouble(frameSize.Height);
      var height=(int)(width/s);
      if(height%2!=0)height++;
      _motionFrameSize=new Size(width,height);
    }
    public bool FindObjects(){
      var interval=Camera.CameraObject.detector.processinterval;
      // Throttles detection: with processinterval 200, true is returned at most once per 200 ms.
      // An interval of zero or less returns true on every call.
      if(interval>0){
        if((DateTime.UtcNow-_lastFind).TotalMilliseconds>interval){
          _lastFind=DateTime.UtcNow;
          return true;
        }
        return false;
      }
      return true;
    }
    public bool TrackObjects(){
      var interval=Camera.CameraObject.detector.trackinterval;
      // Same throttling as FindObjects, driven by trackinterval and its own timestamp.
      if(interval>0){
        if((DateTime.UtcNow-_lastTrack).TotalMilliseconds>interval){
          _lastTrack=DateTime.UtcNow;
          return true;
        }
        return false;
      }
      return true;
    }  


    #region "Alarm Functions"

    private void SetMask(){
      _applyMask=false;
      _needMask=false;
      Mask?.Dispose(); Mask=null;
      // With no zones the whole motion frame counts as the mask area, and _applyMask stays false
      // so PreProcess resizes without masking.
      if (Zones==null || Zones.Length==0){
          MaskArea=_motionFrameSize.Width*_motionFrameSize.Height;
          return;
      }
      Mask=new Mat(_motionFrameSize.Height,_motionFrameSize.Width,DepthType.Cv8U,1);
      Mask.SetTo(new MCvScalar(0));
      var c=new MCvScalar(255);
      // A thickness of -1 fills each zone rectangle with 255, so overlapping zones are counted
      // once by CountNonZero.
      foreach(var r in Zones)CvInvoke.Rectangle(Mask,r,c,-1); //draw all zones
      MaskArea=CvInvoke.CountNonZero(Mask);
      // Falls back to the full frame area if the zones cover no pixels, so MaskArea stays
      // positive.
      if (MaskArea<=0) MaskArea=_motionFrameSize.Width*_motionFrameSize.Height;
      _applyMask=true;
    }


    #endregion

    #region "Overlay Functions"

    private string _overlayColorString="notset";
    private Bgr _overlayColor;
    public Bgr OverlayColor{
      get{
        // Parses the HTML color again only when the configured text changes. The "notset" start
        // value forces a parse on first use. The components are placed into Bgr in blue, green,
        // red order.
        if(Camera.CameraObject.detector.color!= _overlayColorString) { //text has changed
          _overlayColorString=Camera.CameraObject.detector.color;
          var c=Statics.FromHtml(Camera.CameraObject.detector.color);
          _overlayColor=new Bgr(c.B,c.G,c.R);
        }
        return _overlayColor;
      }
    }
    public bool SuppressOverlay{get;set;}
    public bool Blur=>Camera.CameraObject.detector.blur;
    public bool Overlay=>!SuppressOverlay && Camera.CameraObject.detector.highlight;
    public bool HeatMap=>!SuppressOverlay && Camera.CameraObject.detector.heatmap;
  

    #endregion

    #region "Pre Processing"

    // Scales the frame down to the motion frame size, applies the zone mask
    // and optionally smooths it. The returned Mat is rented from the pool.
    internal Mat PreProcess(Mat frame,bool smooth=true){
      using(_configLock.EnterScope()){
        var realSize=Processing.RealSize(frame);
        // The motion size is derived from the frame on first use if UpdateConfig has not set it
        // yet.
        if(_motionFrameSize==Size.Empty)SetMotionFrameSize(realSize);
        if(_needMask)SetMask();
        var target=MatPool.Rent(_motionFrameSize.Height,_motionFrameSize.Width,1);
        Mat resized=null;
        // Zeroing the target leaves pixels outside the mask black when the masked copy below
        // writes only inside the zones.
        target.SetTo(new MCvScalar(0));
        try{
          // The region of interest limits the source to the size that Processing.RealSize reports
          // for this frame.
          using(var roi=new Mat(frame,new Rectangle(0,0,realSize.Width,realSize.Height))){
            if(_applyMask && Zones!=null && Zones.Length!=0){
              resized=MatPool.Rent(_motionFrameSize.Height,_motionFrameSize.Width,1);
              CvInvoke.Resize(roi,resized,_motionFrameSize,0,0,Extensions.ResizeMethod(frame,_motionFrameSize));
              // Rebuilds the mask if its dimensions no longer match the motion size, so CopyTo
              // always gets a mask of the same size.
              if(Mask==null || Mask.Width!=_motionFrameSize.Width || Mask.Height!=_motionFrameSize.Height)SetMask();
              resized.CopyTo(target,Mask);
            }
            else CvInvoke.Resize(roi,target,_motionFrameSize,0,0,Extensions.ResizeMethod(frame,_motionFrameSize));
          }
          // When smoothing, the unblurred target goes back to the pool and the blurred Mat is
          // returned instead. Setting target to null stops the catch block from returning it a
          // second time.
          if(smooth){
            var blurred=MatPool.Rent(_motionFrameSize.Height,_motionFrameSize.Width,1);
            try{
              CvInvoke.GaussianBlur(target,blurred,new Size(3,3),1,0,BorderType.Default);
            }catch{
              MatPool.Return(blurred);
              throw;
            }
            MatPool.Return(target);
            target=null;
            return blurred;
          }
          // Ownership of the returned Mat passes to the caller, who must hand it back to MatPool.
          // The intermediate resized Mat is always returned in finally.
          var result=target;
          target=null;
          return result;
        }catch{
          if(target!=null)MatPool.Return(target);
          throw;
        }finally{
          if(resized!=null)MatPool.Return(resized);
        }
      }
    }

    #endregion

 
    internal void DrawRectangles(Mat frame,ObjectFindResult[] rects,bool overlay,bool blur){
      if (rects==null || rects.Length==0) return;
      foreach(var m in rects){
        // Rectangles are kept in motion-frame coordinates, so each one is scaled to camera size
        // before it is pixelated or outlined.
        var r=ScaleMotionToFrame(m.rect);
        if(blur)Processing.PixelateRectangle(frame,r);
        if(overlay){
          OverlayStyle.DrawRectangle(frame,r,OverlayColor,OverlayStyle.LineWidth(frame));
          // A confidence of -1 or lower draws no label. Otherwise 0.87 is shown as "87%". The
          // unscaled location is passed because OverlayText scales it itself.
          if(m.confidence>-1)OverlayText(m.rect.Location,frame,Convert.ToInt32(m.confidence*100).ToString()+"%");
        }
      }
    }


    #region Transforms

    internal Rectangle ScaleMotionToFrame(Rectangle r){
      // Scale is camera size over motion size. For example, 1920x1080 over 320x180 gives 6, so
      // (10,10,20,20) becomes (60,60,120,120).
      var scaleX=Convert.ToSingle(Camera.Width)/Convert.ToSingle(_motionFrameSize.Width);
      var scaleY=Convert.ToSingle(Camera.Height)/Convert.ToSingle(_motionFrameSize.Height);
      return new Rectangle(Convert.ToInt32(r.X*scaleX),
        Convert.ToInt32(r.Y*scaleY),
        Convert.ToInt32(r.Width*scaleX),
        Convert.ToInt32(r.Height*scaleY));
    }
    internal Point ScaleMotionToFrame(Point p){
      var scaleX=Convert.ToSingle(Camera.Width)/Convert.ToSingle(_motionFrameSize.Width);
      var scaleY=Convert.ToSingle(Camera.Height)/Convert.ToSingle(_motionFrameSize.Height);
      // The point overload converts to Int16 rather than Int32.
      return new Point(
        Convert.ToInt16(p.X*scaleX),
        Convert.ToInt16(p.Y*scaleY));
    }
    #endregion

    #region "Text Overlay"

    internal void OverlayText(Point p,Mat target,string txt) {
      if(string.IsNullOrEmpty(txt))return;
      var p2=ScaleMotionToFrame(p);
      YuvDrawing.DrawText(target,p2,txt,Camera.CameraObject.settings);
    }

    #endregion

    #region "Tracking Functions"
    /// <summary>
    /// Sentinel levels that the Level setter recognises before it clamps the value.
    /// </summary>
    public static float SpecialAlert=9999;
    public static float SpecialDetect=10000;
    public void SetSpecial(bool alert,List<int> zones){
      // Assigning Level uses TrackedZones and Tags while they hold this call's zones. Tags is
      // cleared only after the setter has consumed it.
      TrackedZones=string.Join(",",zones);
      Tags=string.Join(", ",zones.Select(z=>$"zone {z}").ToArray())+ ","+Camera.DetectorAreaName;
      Level=alert? SpecialAlert : SpecialDetect;
      Tags="";
    }

    //zoneMatch in cameraobject limits the zones that will trigger alerts
    //if empty then any zones that motion is detected in will trigger
    public static List<int> FindAlertZones(Rectangle r,string zoneAreaMap,Size frameSize,int cornerPercent,string zoneMatch=""){
      var l=new List<int>();
      // An empty map reports zone 0 alone. Otherwise zone 0 hits are dropped and each zone is
      // listed once, in the order the sample points reach it.
      if(string.IsNullOrEmpty(zoneAreaMap)){
        l.Add(0);
        return l;
      }
      var fsw=Convert.ToDouble(frameSize.Width);
      var fsh=Convert.ToDouble(frameSize.Height);
      var points=GridPoints(r,cornerPercent);
      foreach(var p in points){
        var z=CalcZone(p,fsw,fsh,zoneAreaMap);
        if(z!=0 && !l.Contains(z))l.Add(z);
      }
      // if zonematch is in play then only add those zones
      if (!string.IsNullOrEmpty(zoneMatch)){
        var ids=new List<int>();
        foreach(var s in zoneMatch.Split(',')){
          if(Int32.TryParse(s,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var id))ids.Add(id);
        }
        l.RemoveAll(p=>!ids.Contains(p));
      }
      return l;
    }
    // zone number at a point; 0 when there is no map or the frame is degenerate.
    internal static int ZoneAt(Point p,Size frameSize,string zoneAreaMap){
      if(string.IsNullOrEmpty(zoneAreaMap) || frameSize.Width<=0 || frameSize.Height<=0)return 0;
      return CalcZone(p,frameSize.Width,frameSize.Height,zoneAreaMap);
    }
    // 64x48 grid stored column-major (map[x*48+y]).
    private static int CalcZone(Point p,double fsw,double fsh,string zoneAreaMap){
      // Example: in a 640x480 frame, point (320,240) gives col 32, row 24 and index 32*48+24=1560.
      // A point on the right or bottom edge would give 64 or 48, so it is capped to the last cell.
      var col=Math.Min(63,Convert.ToInt32(Math.Floor(p.X/fsw*64)));
      var row=Math.Min(47,Convert.ToInt32(Math.Floor(p.Y/fsh*48)));
      var index=col*48+row;
      // The index is clamped so that a map shorter than 3072 characters reads its last character
      // instead of going out of range.
      var clamped=Math.Max(0,Math.Min(zoneAreaMap.Length-1,index));
      // Subtracting '0' (48) converts an ASCII digit to its numeric value.
      return zoneAreaMap[clamped]-'0';
    }
    internal string TrackedZones;
    internal string Tags="";
    private static List<Point> GridPoints(Rectangle r,int cornerPercent){
      // The centre point is always sampled first.
      var _pointCache=new List<Point>(){new Point(r.X+r.Width/2,r.Y+r.Height/2)};
      
      // With cornerPercent above 0, a 5x5 grid covering that percentage of the rectangle, centred
      // on it, is added. For a 100x100 rectangle at 50, the points run from 25 to 75 in steps of
      // 12.5, giving 26 points in all.
      if(cornerPercent > 0){
        var w=Convert.ToInt32(cornerPercent/100.0*r.Width);
        var h=Convert.ToInt32(cornerPercent/100.0*r.Height);
        var xo=r.Width/2-(w/2);
        var yo=r.Height/2-(h/2);
        double stepx=Convert.ToDouble(w)/4;
        double stepy=Convert.ToDouble(h)/4;
        double x=r.X+xo;
        double y=r.Y+yo;
        for(int i=0;i <= 4;i++)
          for(int j=0;j <= 4;j++)
            _pointCache.Add(new Point(Convert.ToInt32(x+i*stepx),Convert.ToInt32(y+j*stepy)));
      }
      return _pointCache;
    }
    #endregion

    #region "Level Properties"
    public float Level{
      get=>_motionLevel;
      set{
        // The sentinels are detected on the raw value, because after multiplying by gain and
        // clamping to 0..1 they would be indistinguishable from ordinary full motion.
        bool isSpecialAlert = value == SpecialAlert;
        bool isSpecialDetect = value == SpecialDetect;              
        _motionLevel=Math.Max(0,Math.Min(value*Camera.CameraObject.detector.gain,1));//clamp
        // The clamped level is still stored while calibrating, but no alerts are raised.
        if(Camera.Calibrating)return;
        
        var tags = Tags;        
        // Sentinel levels always raise "detected". In "detected" alert mode, SpecialAlert also
        // raises "alert", and both sentinels skip the interval check below.
        if(isSpecialDetect || isSpecialAlert) {
          _motionLastDetected=DateTime.UtcNow;
          if(_motionFirstDetected==DateTime.MinValue) _motionFirstDetected=DateTime.UtcNow;
          Camera.DoAlert("detected",tags,JSON,"","",null,null,TrackedZones,null,null);
          if(Camera.CameraObject.alerts.mode=="detected") {
            if(isSpecialAlert) Camera.DoAlert("alert",tags,JSON,"","",null,null,TrackedZones,null,null);
            return;
          }
        }
        else {
          // A level counts as motion only when it is non-zero and lies within the
          // AlarmLevel..AlarmLevelMax band. A level above the maximum is treated as no motion.
          if(_motionLevel > float.Epsilon && (_motionLevel >= AlarmLevel && _motionLevel <= AlarmLevelMax)) {
            _motionLastDetected=DateTime.UtcNow;
            if(_motionFirstDetected==DateTime.MinValue) _motionFirstDetected=DateTime.UtcNow;
            Camera.DoAlert("detected",tags,JSON,"","",null,null,TrackedZones,null,null);
          }
          else if(_motionFirstDetected!=DateTime.MinValue){
            var span=DateTime.UtcNow-_motionLastDetected;
            // motiontimeout is in seconds with a floor of one, so 0 waits 1000 ms after the last
            // detection before "detectedstopped" is sent and the first-detected time is reset.
            if(span.TotalMilliseconds>Math.Max(1,Camera.CameraObject.detector.motiontimeout)*1000) {
              _motionFirstDetected=DateTime.MinValue;
              Camera.DoAlert("detectedstopped","","","","",null,null,null,null,null);
            }
          }

          switch(Camera.CameraObject.alerts.mode) {
              case "detected":
                  // In "detected" mode, an alert fires once motion has lasted from first to last
                  // detection for at least movementintervalnew seconds.
                  if(_motionFirstDetected!=DateTime.MinValue){
                    var span=_motionLastDetected-_motionFirstDetected;
                    if(span.TotalSeconds>=Camera.CameraObject.detector.movementintervalnew && _motionLevel>0) {
                      Camera.DoAlert("alert",tags,JSON,"","",null,null,TrackedZones,null,null);
                      return;
                    }
                  }
                  break;
              case "notdetected":
                  // In "notdetected" mode, an alert fires on each assignment while no motion has
                  // been seen for longer than nomovementintervalnew seconds.
                  var sp=DateTime.UtcNow - _motionLastDetected;
                  if(sp.TotalSeconds > Camera.CameraObject.detector.nomovementintervalnew) {
                    Camera.DoAlert("alert","","","","",null,null,null,null,null);
                  }
                  break;
          }
        }        
      }
    }
    #endregion

    #region "Results Helper"

    internal class ObjectFindResult{
      public Rectangle rect;
      public double confidence;
      public DateTime lastSeen;
      public ObjectFindResult(Rectangle rect,double confidence){
        this.confidence=confidence;
        this.rect=rect;
        // Creation counts as the first sighting for the MergeResults timeout.
        this.lastSeen=DateTime.UtcNow;
      }
    }
    /// <summary>
    /// Each previous result is matched greedily to the first unclaimed new result that overlaps
    /// enough. The match keeps the new rectangle with the higher of the two confidences. Unmatched
    /// previous results survive only while last seen within timeoutSeconds, and unmatched new
    /// results are appended.
    /// </summary>
    internal ObjectFindResult[] MergeResults(ObjectFindResult[] lastResults,ObjectFindResult[] thisResults,int timeoutSeconds,double overlapThreshold=0.1){
      lastResults??=Array.Empty<ObjectFindResult>();
      thisResults??=Array.Empty<ObjectFindResult>();

      var currentTime=DateTime.UtcNow;
      var merged=new List<ObjectFindResult>();
      var matchedIndices=new HashSet<int>();

      foreach(var lastRec in lastResults){
        bool foundMatch=false;
        int matchIndex=-1;

        for(int i=0;i < thisResults.Length;i++){
          if(matchedIndices.Contains(i)) continue;
          var currentRec=thisResults[i];
          if(RectanglesOverlap(lastRec.rect,currentRec.rect,overlapThreshold)){
            foundMatch=true;
            matchIndex=i;
            break;
          }
        }

        if(foundMatch){
          var updatedRec=thisResults[matchIndex];
          // This changes the ObjectFindResult object held in thisResults itself, not a copy.
          updatedRec.lastSeen=currentTime;
          updatedRec.confidence=Math.Max(lastRec.confidence,updatedRec.confidence);
          matchedIndices.Add(matchIndex);
          merged.Add(updatedRec);
        } else if((currentTime-lastRec.lastSeen).TotalSeconds <= timeoutSeconds){
          // A carried-over result keeps its old lastSeen, so it drops out once timeoutSeconds have
          // passed without a match.
          merged.Add(lastRec);
        }
      }

      for(int i=0;i < thisResults.Length;i++){
        if(!matchedIndices.Contains(i)){
          merged.Add(thisResults[i]);
        }
      }

      return merged.ToArray();
    }
    private bool RectanglesOverlap(Rectangle r1,Rectangle r2,double threshold){
      var intersection=Rectangle.Intersect(r1,r2);
      if(intersection.IsEmpty || intersection.Width==0 || intersection.Height==0){
        return false;
      }

      var intersectionArea=intersection.Width * intersection.Height;
      var area1=r1.Width * r1.Height;
      var area2=r2.Width * r2.Height;      
      var minArea=Math.Min(area1,area2);
      // Overlap is measured against the smaller rectangle. For example, a 10x10 and a 20x20
      // sharing a 5x5 area give 25/100=0.25, which passes the default 0.1.
      var overlapRatio=intersectionArea/(double)minArea;
      return overlapRatio>=threshold;
    }
    #endregion

    #region "JSON Properties"
    internal string JSON;
    #endregion
    #region "IDisposable"
    private bool _disposed;
    public void Dispose(){
      // The flag makes repeated Dispose calls harmless.
      if(!_disposed){
        Mask?.Dispose(); Mask=null;
        ReleaseLastFrame();
        _disposed=true;
      }
    }
    #endregion
  }

  /// <summary>
  /// Overlay styling shared by the analyzers that draw tripwires and boxes.
  /// </summary>
  public static class OverlayStyle{
    public const double TripDisplaySeconds=2.0;
    public static readonly Bgr Idle=new(233,180,86),Active=new(0,159,230),Alert=new(0,94,213);

    /// <summary>Alert color for TripDisplaySeconds after a trip, idle color otherwise.</summary>
    public static Bgr WireColor(DateTime lastTripped)=>IsTripped(lastTripped) ? Alert : Idle;
    /// <summary>
    /// A trip counts as active for TripDisplaySeconds, i.e. two seconds, after lastTripped.
    /// </summary>
    public static bool IsTripped(DateTime lastTripped)=>lastTripped>DateTime.UtcNow.AddSeconds(-TripDisplaySeconds);

    /// <summary>Line width scaled to the frame size, at least 2px.</summary>
    public static int LineWidth(Mat f){
      var width=f.Cols;
      // Example: 1920x1080 gives (1920+720)/2*0.003=3.96, which rounds to 4. A 640x480 frame gives
      // 1.44, which is raised to the minimum of 2.
      var height=f.Rows*2/3;
      return Math.Max((int)Math.Round((width+height)/2.0*0.003),2);
    }

    public static void DrawLine(Mat f,Point p1,Point p2,Bgr color,int thickness){
      // A thickness of zero or less draws nothing.
      if(thickness<=0)return;
      Processing.DrawLine(f,p1,p2,color,thickness);
    }
    public static void DrawRectangle(Mat f,Rectangle r,Bgr color,int thickness){
      if(thickness<=0)return;
      Processing.DrawRectangle(f,r,color,thickness);
    }
  }
}
