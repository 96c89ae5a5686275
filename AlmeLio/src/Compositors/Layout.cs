/*
 * Turns a layout configuration into pixel rectangles on the output and decides which controls each
 * one shows. LayoutCalculator parses the JSON settings, takes a named layout from
 * Statics.LayoutConfigs or falls back on a built-in grid or interval layout, gives each
 * LayoutRectangle the configured objects whose position matches its index, and re-raises the
 * rectangles' ControlChanged and GridChanged events. Each LayoutRectangle scales its percentage
 * coordinates to pixels, precomputes grid tiles and grid JSON in SetSize, and keeps a cached
 * current control and rectangle. Tick advances that cache when an interval elapses or when a
 * grid's set of enabled controls changes. Stop detaches the calculator from the rectangles'
 * events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Utilities;

namespace AlmeLio.Compositors
{
    public class LayoutCalculator
    {
        /// <summary>
        /// Fallback for the file constructor and for configurations with no matching named layout:
        /// one rectangle covering the whole output (0,0,100,100 in percent) laid out as a grid. Its
        /// main is -1, so it never matches index 1 and no rectangle becomes main.
        /// </summary>
        private static readonly ConfigurationData.layoutsLayout StaticGridLayout = new ConfigurationData.layoutsLayout()
        {
            ident = "",
            main = -1,
            name = "stream",
            rectangles = new List<ConfigurationData.layoutsLayoutRectangle>() 
            {
                new ConfigurationData.layoutsLayoutRectangle()
                {
                    coordinates = "0,0,100,100",
                    index = 1,
                    mode = "grid"
                }
            }
        };

        /// <summary>
        /// A single full-size rectangle that rotates through its controls at the given interval.
        /// </summary>
        private static ConfigurationData.layoutsLayout StaticIntervalLayout(int interval)
        {
            // Built anew on each call because the interval differs; as with the grid fallback,
            // main -1 never matches index 1, so the rectangle is not main.
            return new ConfigurationData.layoutsLayout
            {
                ident = "",
                main = -1,
                name = "stream",
                rectangles = new List<ConfigurationData.layoutsLayoutRectangle>
                {
                    new ConfigurationData.layoutsLayoutRectangle
                    {
                        coordinates = "0,0,100,100",
                        index = 1,
                        mode = "interval",
                        interval = interval,
                    }
                }
            };
        }

        public event CompositorEvents.ControlChangedEventHandler? ControlChanged;
        public event CompositorEvents.ControlChangedEventHandler? GridChanged;
        public ConfigurationData.layoutsLayout? Layout;
        public List<LayoutRectangle>? Rectangles;
        /// <summary>
        /// First rectangle whose index equals Layout.main; null for both built-in layouts.
        /// </summary>
        public LayoutRectangle? MainRectangle;
        /// <summary>
        /// Control named by the "initDevice" setting written as "ot,oid"; stays null when that
        /// value is missing or does not split into two integers.
        /// </summary>
        public IAgentControl? InitControl;

        /// <summary>
        /// Distinct controls assigned by configuration across all rectangles; alert or motion
        /// rectangles that fall back on the whole allowed list add nothing to it.
        /// </summary>
        public List<IAgentControl> ControlList = new List<IAgentControl>();
        public Size Size;
        /// <summary>
        /// Builds a single grid rectangle with one tile per file; no JSON, control filtering or
        /// main rectangle is involved.
        /// </summary>
        public LayoutCalculator(List<AgentFile> files, Size size)
        {
            Size = size;
            Layout = StaticGridLayout;
            Rectangles = new List<LayoutRectangle>();
            var lr = new LayoutRectangle(Layout.rectangles[0], Size, files);
            lr.ControlChanged += Lr_ControlChanged;
            lr.GridChanged += Lr_GridChanged;
            Rectangles.Add(lr);
            MainRectangle = null;
        }
        public LayoutCalculator(string jsonConfig, Size size, List<IAgentControl> allowedControls)
        {
            // A null allowed list becomes empty, so every configured object is then filtered out.
            if (allowedControls == null)
            {
                allowedControls = new List<IAgentControl>();
            }

            ControlList.Clear();
            JsonNode json;
            try
            {
                // A blank string gives an empty object directly; JSON that fails to parse is
                // logged and replaced by an empty object as well.
                json = string.IsNullOrWhiteSpace(jsonConfig) ? new JsonObject() : Json.Parse(jsonConfig);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Parsing layout configuration");
                json = new JsonObject();
            }
            if (json["initDevice"] != null)
            {
                var parts = (json["initDevice"]?.ToString() ?? "").Split(",");
                if (parts.Length == 2 && int.TryParse(parts[0], out var initOT) && int.TryParse(parts[1], out var initOID))
                {
                    InitControl = Statics.GetControl(initOT, initOID);
                }
            }
            Size = size;
            var layoutIdent = "";
            if (json["ident"] != null)
            {
                layoutIdent = json["ident"]?.ToString() ?? "";
            }
            // A named layout takes precedence; mode and interval are read only when no configured
            // ident matches.
            Layout = Statics.LayoutConfigs.FirstOrDefault(p => p.ident == layoutIdent);

            if (Layout == null)
            {
                // No named layout matched: fall back on the mode given in the
                // configuration. An interval layout rotates a single rectangle.
                var staticMode = json["mode"]?.ToString() ?? "grid";
                if (staticMode == "interval")
                {
                    // A missing or non-numeric interval parses as 0 and negatives are raised to 0;
                    // Tick rotates only when the interval is above 0, so such a layout never
                    // rotates.
                    int.TryParse(json["interval"]?.ToString() ?? "0", out var staticInterval);
                    Layout = StaticIntervalLayout(Math.Max(0, staticInterval));
                }
                else
                {
                    Layout = StaticGridLayout;
                }
            }
            Rectangles = new List<LayoutRectangle>();
            // Every rectangle scans the whole objects array and keeps the entries whose position
            // equals its own index.
            foreach (var r in Layout.rectangles ?? new List<ConfigurationData.layoutsLayoutRectangle>())
            {
                var controlsForThis = new List<IAgentControl>();
                var objs = json["objects"]?.AsArray() ?? new JsonArray();
                foreach (var obj in objs)
                {
                    if (int.TryParse(obj["oid"]?.ToString(), out var oid))
                    {
                        if (int.TryParse(obj["ot"]?.ToString(), out var ot))
                        {
                            // An object without a position, or with a position that is not an
                            // integer, defaults to the index of the rectangle being filled, so it
                            // lands in every rectangle. Example: such an object in a layout with
                            // rectangles 1 and 2 is added to both.
                            int objectPosition = r.index;
                            if (obj["position"] != null)
                            {
                                if (!int.TryParse(obj["position"]?.ToString(), out objectPosition))
                                {
                                    //Optional position check failed, treat as this rectangle
                                    objectPosition = r.index;
                                }
                            }
                            if (objectPosition == r.index)
                            {
                                var objToAdd = Statics.GetControl(ot, oid);
                                // Kept only if it resolves to a control, is in the allowed list
                                // and is not already in this rectangle; Contains uses the list's
                                // default equality.
                                if (objToAdd != null && allowedControls.Contains(objToAdd) && !controlsForThis.Contains(objToAdd)) 
                                {
                                    controlsForThis.Add(objToAdd);
                                    if (!ControlList.Contains(objToAdd))
                                    {
                                        ControlList.Add(objToAdd);
                                    }
                                }
                            }
                        }
                    }
                }
                //If no controls specified and this is an alert or motion layout, add all allowed controls.
                if (controlsForThis.Count == 0)
                {
                    switch (r.mode)
                    {
                        case "alert":
                        case "motion":
                            // The allowed list itself is handed over rather than a copy, so the
                            // rectangle's stored controls follow later changes to it; Controls
                            // then narrows it to alerted or active controls.
                            controlsForThis = allowedControls;
                            break;
                    }
                }
                // A rectangle is main when its index equals the layout's main value. Handlers are
                // attached after construction, so a ControlChanged raised by the constructor's
                // SetSize reaches no listener.
                var lr = new LayoutRectangle(r, Size, controlsForThis, r.index == Layout.main);
                lr.ControlChanged += Lr_ControlChanged;
                lr.GridChanged += Lr_GridChanged;
                Rectangles.Add(lr);
            }
            // Null when no rectangle's index equals Layout.main.
            MainRectangle = Rectangles.FirstOrDefault(p => p.Main);
        }

        private void Lr_GridChanged(LayoutRectangle sender, CompositorEvents.ControlChangedEventArgs e)
        {
            // Both handlers pass the event on unchanged, so listeners see the LayoutRectangle, not
            // the calculator, as sender.
            GridChanged?.Invoke(sender, e);
        }

        private void Lr_ControlChanged(LayoutRectangle sender, CompositorEvents.ControlChangedEventArgs e)
        {
            ControlChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Stop listening for events from LayoutRectangle objects.
        /// </summary>
        public void Stop()
        {
            // Only detaches handlers; the rectangles and their cached state stay intact.
            foreach (var r in Rectangles)
            {
                r.ControlChanged -= Lr_ControlChanged;
                r.GridChanged -= Lr_GridChanged;
            }
        }

        /// <summary>
        /// Move all rectangles to the next control in their lists.
        /// </summary>
        public void Tick()
        {
            // Each rectangle decides for itself whether its interval has elapsed; grid rectangles
            // only check whether their enabled controls changed.
            foreach (var r in Rectangles)
            {
                r.Tick();
            }
        }

        public string JsonDescription
        {
            get
            {
                var S = Size;
                var sb = new StringBuilder();
                foreach (var rect in Rectangles)
                {
                    sb.Append(rect.JsonDescription);
                }
                // Each rectangle's JSON ends with a comma, so the last one is dropped before
                // wrapping. Example: "{a},{b}," becomes "[{a},{b}]"; with no rectangles the array
                // is empty.
                if (sb.Length > 0 && sb[^1] == ',')
                    sb.Length--;
                var array = sb.ToString();
                // Width and height come from the calculator's Size field, set in the constructor;
                // calling SetSize on the rectangles does not change it.
                return $"{{\"array\":[{array}],\"isLayout\":true,\"width\":{S.Width},\"height\":{S.Height}}}";
            }
        }
    }

    /// <summary>
    /// One area of the output, given in percent of the output size, that tiles its controls or
    /// files as a grid, shows one control at a time, hosts a single full-area view, or shows the
    /// main control.
    /// </summary>
    public class LayoutRectangle
    {
        // Compares by object identity rather than IAgentControl.Equals.
        private sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceEqualityComparer<T> Instance = new ReferenceEqualityComparer<T>();
            public bool Equals(T? x, T? y) => ReferenceEquals(x, y);
            public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
        }

        // Last known rectangle per control, keyed by object identity.
        private readonly ConcurrentDictionary<IAgentControl, Rectangle> LayoutCache = new ConcurrentDictionary<IAgentControl, Rectangle>(ReferenceEqualityComparer<IAgentControl>.Instance);
        /// <summary>
        /// Percent coordinates parsed from "x,y,w,h" by ApplyCoordinates; defaults are 0,0,100,100.
        /// </summary>
        private int _x, _y, _w, _h;
        /// <summary>
        /// Index into the controls snapshot of the control shown by a rotating rectangle;
        /// UpdateCachedCurrent clamps it into range.
        /// </summary>
        private int _rotateIndex = 0;
        /// <summary>
        /// Set at construction; a main rectangle shows mainControl, set through SetMain, instead of
        /// picking from its own controls.
        /// </summary>
        public bool Main;
        private IAgentControl? mainControl = null;

        // Grid positions, stored per file or per control.
        internal class PositionLookup
        {
            /// <summary>
            /// Exactly one of File or Control is set, depending on whether SetSize tiled files or
            /// controls.
            /// </summary>
            public AgentFile? File;
            public IAgentControl? Control;
            public Rectangle Rectangle;
        }

        /// <summary>
        /// Non-null only for grid rectangles after SetSize; ClearRectangle and ModifiedSize use its
        /// presence to tell grid rectangles apart.
        /// </summary>
        private List<PositionLookup>? StaticPositions;

        // Grid layouts: control -> tile rect computed once in SetSize so
        // LocateControl is a lookup.
        private Dictionary<IAgentControl, Rectangle>? _staticPosByControl;
        public ConfigurationData.layoutsLayoutRectangle Layout;
        /// <summary>
        /// Null for rectangles built from files, whose Controls are then empty.
        /// </summary>
        private List<IAgentControl>? _controls;

        /// <summary>
        /// Non-null marks a file grid: SetSize tiles files instead of controls, and Tick skips the
        /// enabled-controls check.
        /// </summary>
        internal IEnumerable<AgentFile>? AgentFiles;

        // Cached current control & rect computed when rotating or when static positions change so hot path avoids repeated enumeration / linear searches.
        private IAgentControl? _cachedCurrentControl;
        private Rectangle _cachedCurrentRect;
        /// <summary>
        /// Controls as of the last UpdateCachedCurrent; refreshed only by SetSize, a rotation or a
        /// grid change, so alert and motion rectangles without an interval keep the set seen then.
        /// </summary>
        private List<IAgentControl>? _cachedControlsSnapshot;
        private int _cachedControlsCount;

        // Set when the displayed control changes so the area gets cleared on
        // the next paint.
        public volatile bool NeedsClearOnNextPaint;

        // Last control that was reported through ControlChanged.
        private IAgentControl? _lastControl;

        // True for rects that render a single full-area control
        // (files, timeline, floorplans, photos).
        public bool IsControl;

        /// <summary>
        /// Enabled controls seen at an earlier Tick, used by grid rectangles that skip offline
        /// controls to detect a change.
        /// </summary>
        private List<IAgentControl>? _lastControls;

        public event CompositorEvents.ControlChangedEventHandler? ControlChanged;
        /// <summary>
        /// Raised with a null control when a grid's set of enabled controls changes; tiles and grid
        /// JSON stay as they are until SetSize runs.
        /// </summary>
        public event CompositorEvents.ControlChangedEventHandler? GridChanged;

        /// <summary>
        /// Controls currently shown by this rectangle: alerted or active
        /// controls for alert/motion rects, otherwise all assigned controls
        /// (only enabled ones when offline controls are skipped).
        /// </summary>
        internal IEnumerable<IAgentControl> Controls
        {
            get
            {
                // Rectangles built from files have no control list.
                if (_controls == null) return Enumerable.Empty<IAgentControl>();
                switch (Layout.mode)
                {
                    case "alert":
                        // Alert and motion lists are rebuilt on every read from the controls'
                        // current flags, and they are not filtered by skipOffline.
                        var objectsInAlert = _controls.Where(p => p.Alerted).ToList();
                        // With showDefaultDevice, an empty result shows the first enabled control
                        // instead; when none is enabled the list stays empty.
                        if (Layout.showDefaultDevice && objectsInAlert.Count() == 0)
                        {
                            var firstControlEnabled = _controls.FirstOrDefault(p => p.IsEnabled);
                            if (firstControlEnabled != null)
                            {
                                objectsInAlert.Add(firstControlEnabled);
                            }
                        }
                        return objectsInAlert;
                    case "motion":
                        var objectsInMotion = _controls.Where(p => p.ActivityDetected).ToList();
                        if (Layout.showDefaultDevice && objectsInMotion.Count() == 0)
                        {
                            var firstControlEnabled = _controls.FirstOrDefault(p => p.IsEnabled);
                            if (firstControlEnabled != null)
                            {
                                objectsInMotion.Add(firstControlEnabled);
                            }
                        }
                        return objectsInMotion;
                    case "grid":
                        break;
                    default:
                        break;
                }
                // Grid and all other modes end here; the unfiltered path returns the stored list
                // itself rather than a copy.
                if (Layout.skipOffline)
                {
                    return _controls.Where(p => p.IsEnabled).ToList();
                }
                return _controls;
            }
        }


        /// <summary>
        /// Find the rectangle for a specific control in this rect on the current layout.
        /// </summary>
        /// <param name="ctrl"></param>
        /// <returns></returns>
        public Rectangle LocateControl(IAgentControl ctrl)
        {
            // Grid tiles are checked first; outside a grid only the control on display has an
            // area, and any other control gets Rectangle.Empty.
            if (_staticPosByControl != null && ctrl != null && _staticPosByControl.TryGetValue(ctrl, out var staticRect))
                return staticRect;
            if (ReferenceEquals(_cachedCurrentControl, ctrl)) return _cachedCurrentRect;
            return Rectangle.Empty;
        }
        public Rectangle LocateFile(AgentFile af)
        {
            if (StaticPositions != null)
            {
                // Files are matched by reference; a file not in the grid, or any file outside grid
                // mode, gives Rectangle.Empty.
                var posRecord = StaticPositions.FirstOrDefault(p => ReferenceEquals(p.File, af));
                return posRecord?.Rectangle ?? Rectangle.Empty;
            }
            return Rectangle.Empty;
        }

        public Rectangle ClearRectangle()
        {
            // Only a rectangle that is neither a grid nor a full-area view and has nothing to show
            // returns its whole area for clearing; all others return Rectangle.Empty.
            if (StaticPositions == null && !IsControl && CurrentControl == null)
            {
                return Locate();
            }
            return Rectangle.Empty;
        }

        /// <summary>
        /// The control currently displayed in this rect.
        /// </summary>
        public IAgentControl? CurrentControl => Main ? mainControl : _cachedCurrentControl;

        /// <summary>
        /// Sets the control shown in the main rect.
        /// </summary>
        /// <param name="ctrl"></param>
        public void SetMain(IAgentControl? ctrl)
        {
            // mainControl is stored even on a rectangle that is not main, where CurrentControl
            // ignores it. ControlChanged fires only when ctrl differs by reference from the last
            // reported control.
            mainControl = ctrl;
            if (!ReferenceEquals(_lastControl, ctrl))
            {
                NeedsClearOnNextPaint = true;
                ControlChanged?.Invoke(this, new CompositorEvents.ControlChangedEventArgs(ctrl, Layout.index));
            }
            _lastControl = ctrl;
            if (Main)
            {
                _cachedCurrentControl = ctrl;
                // The main control occupies the whole rectangle.
                _cachedCurrentRect = Locate();
            }
        }

        /// <summary>
        /// Detect whether a control's render rect changed since last seen.
        /// Grid rects track the last rect per control; other rects keep only
        /// the last rect.
        /// </summary>
        public bool ModifiedSize(IAgentControl ctrl, Rectangle r)
        {
            // Grid: the first rect seen for a control returns false and is stored; later calls
            // return true only when it differs. Example: (0,0,640,360) twice gives false, false;
            // then (0,0,320,180) gives true.
            if (StaticPositions != null && ctrl != null)
            {
                var modified = LayoutCache.TryGetValue(ctrl, out var existed) && existed != r;
                LayoutCache[ctrl] = r;
                return modified;
            }
            else
            {
                // Other rectangles keep one last rect for all controls, starting at
                // Rectangle.Empty, so the first non-empty rect returns true.
                var modified = r != _lastRect;
                _lastRect = r;
                return modified;
            }
        }

        private Rectangle _rect = Rectangle.Empty;
        private Rectangle _lastRect = Rectangle.Empty;
        private Size _size = Size.Empty;
        private string _gridJson = "";
        /// <summary>
        /// Starts at construction, so the first rotation comes one interval after the rectangle is
        /// built.
        /// </summary>
        private long _lastRotate = Stopwatch.GetTimestamp();

        public LayoutRectangle(ConfigurationData.layoutsLayoutRectangle layout, Size size, List<IAgentControl> controls, bool main)
        {
            Main = main;
            IsControl = false;
            // These modes render one full-area view; IsControl keeps UpdateCachedCurrent from
            // choosing a current control for them.
            if (layout.mode == "files" || layout.mode == "timeline" || layout.mode == "floorplans" || layout.mode == "photos")
            {
                IsControl = true;
            }
            _size = size;
            Layout = layout;
            // Layout, size and controls must be stored before SetSize, which reads all three.
            _controls = controls ?? new List<IAgentControl>();
            SetSize(size);
        }
        /// <summary>
        /// For file grids: _controls stays null, so Controls is empty, and AgentFiles must be set
        /// before SetSize so that files get tiled.
        /// </summary>
        public LayoutRectangle(ConfigurationData.layoutsLayoutRectangle layout, Size size, List<AgentFile> files)
        {
            Main = false;
            _size = size;
            Layout = layout;
            ApplyCoordinates(layout.coordinates);
            AgentFiles = files;
            SetSize(size);
        }
        /// <summary>
        /// Used when output size changes. Avoids need to create layout from scratch to pick up new size for each rectangle.
        /// </summary>
        /// <param name="size">New size</param>
        public void SetSize(Size size)
        {
            _size = size;
            ApplyCoordinates(Layout.coordinates);
            // Recalculating is needed here; otherwise Locate would return the rectangle cached for
            // the previous size.
            var rect = Locate(true);
            StringBuilder sb = new StringBuilder();
            if (Layout.mode == "grid")
            {
                //Save positions for rectangles to speed up Paint functions
                StaticPositions = new List<PositionLookup>();
                // Tiles are keyed by control identity, so two controls that compare equal still
                // get separate tiles.
                _staticPosByControl = new Dictionary<IAgentControl, Rectangle>(ReferenceEqualityComparer<IAgentControl>.Instance);
                int i = 0;
                int j;
                if (AgentFiles != null)
                {
                    // One cell per file, rects stored per file.
                    j = AgentFiles.Count();
                    foreach (var af in AgentFiles)
                    {
                        var r = CalculateGridBounds(rect, i, j, Layout.optimiseAR);
                        StaticPositions.Add(new PositionLookup { File = af, Rectangle = r });
                        // The filename goes through JsonSerializer so that quotes and backslashes
                        // are escaped. Each entry ends with a comma that
                        // LayoutCalculator.JsonDescription trims after the last one.
                        sb.Append($"{{\"position\":{Layout.index},\"mode\":\"grid\",\"ot\":{af.ObjectTypeId},\"oid\":{af.ObjectId},\"filename\":{JsonSerializer.Serialize(af.Filename)},\"x\":{r.X},\"y\":{r.Y},\"w\":{r.Width},\"h\":{r.Height}}},");
                        i++;
                    }
                    // An empty file list still yields one placeholder entry with ot and oid -1
                    // covering the whole rectangle.
                    if (sb.Length == 0)
                    {
                        sb.Append($"{{\"position\":{Layout.index},\"mode\":\"grid\",\"ot\":-1,\"oid\":-1,\"controls\":[],\"x\":{rect.X},\"y\":{rect.Y},\"w\":{rect.Width},\"h\":{rect.Height}}},");
                    }
                }
                else
                {
                    // Controls applies skipOffline here, so disabled controls get no tile and the
                    // grid is sized for the enabled ones.
                    var orderedList = Controls.ToList();
                    j = orderedList.Count;
                    foreach (var control in orderedList)
                    {
                        // Every call passes the same rectangle, count and Layout.optimiseAR, so
                        // all tiles share one column and row count.
                        var r = CalculateGridBounds(rect, i, j, Layout.optimiseAR);
                        StaticPositions.Add(new PositionLookup { Control = control, Rectangle = r });
                        if (control != null)
                        {
                            _staticPosByControl[control] = r;
                        }
                        sb.Append($"{{\"position\":{Layout.index},\"mode\":\"grid\",\"ot\":{control.ObjectTypeID},\"oid\":{control.ObjectID},\"x\":{r.X},\"y\":{r.Y},\"w\":{r.Width},\"h\":{r.Height}}},");
                        i++;
                    }
                    if (sb.Length == 0)
                    {
                        sb.Append($"{{\"position\":{Layout.index},\"mode\":\"grid\",\"ot\":-1,\"oid\":-1,\"controls\":[],\"x\":{rect.X},\"y\":{rect.Y},\"w\":{rect.Width},\"h\":{rect.Height}}},");
                    }
                }
                // Grid JSON is built only here, so it reflects the controls and size at the last
                // SetSize.
                _gridJson = sb.ToString();
                if (AgentFiles == null)
                {
                    // In a control grid the current control is the first tile, since Tick never
                    // advances _rotateIndex in grid mode.
                    UpdateCachedCurrent(Controls.ToList());
                }
            }
            else
            {
                _staticPosByControl = null;
                // Non-grid rectangles pick the current control by _rotateIndex and give it the
                // whole rectangle.
                UpdateCachedCurrent(Controls.ToList());
            }
        }

        private void ApplyCoordinates(string coordinates)
        {
            // The defaults stay when the string does not have exactly four parts, and any part
            // that is not an integer keeps its default. Example: "10,20,50,x" gives x 10, y 20, w
            // 50, h 100.
            _x = 0; _y = 0; _w = 100; _h = 100;
            var pts = (coordinates ?? "").Split(",");
            if (pts.Length != 4) return;
            if (int.TryParse(pts[0], out var nx)) _x = nx;
            if (int.TryParse(pts[1], out var ny)) _y = ny;
            if (int.TryParse(pts[2], out var nw)) _w = nw;
            if (int.TryParse(pts[3], out var nh)) _h = nh;
        }
        public string JsonDescription
        { 
            get
            {
                // Every entry ends with a trailing comma for LayoutCalculator.JsonDescription to
                // trim.
                var rect = Locate();
                if (Main)
                {
                    // A main rectangle reports mode "main" and the control set through SetMain, or
                    // -1 for ot and oid when none is set, whatever its configured mode.
                    return $"{{\"position\":{Layout.index},\"mode\":\"main\",\"ot\":{mainControl?.ObjectTypeID ?? -1},\"oid\":{mainControl?.ObjectID ?? -1},\"controls\":[],\"x\":{rect.X},\"y\":{rect.Y},\"w\":{rect.Width},\"h\":{rect.Height}}},";
                }
                string specificRectJson;
                if (Layout.mode == "grid")
                {
                    specificRectJson = _gridJson;
                }
                else
                {
                    // The cached snapshot is used when present, so the listed controls match the
                    // ones rotation picks from.
                    var snapshot = _cachedControlsSnapshot ?? Controls.ToList();
                    var controlsList = "[";
                    foreach (var c in snapshot) controlsList += $"{{\"oid\":{c.ObjectID},\"ot\":{c.ObjectTypeID}}},";
                    // Trim removes only the trailing comma because the string starts with "[":
                    // "[{a},{b}," becomes "[{a},{b}]", and an empty list gives "[]".
                    controlsList = controlsList.Trim(',') + "]";
                    var disp = _cachedCurrentControl;
                    specificRectJson = $"{{\"position\":{Layout.index},\"mode\":\"{Layout.mode}\",\"ot\":{disp?.ObjectTypeID ?? -1},\"oid\":{disp?.ObjectID ?? -1},\"controls\":{controlsList},\"x\":{rect.X},\"y\":{rect.Y},\"w\":{rect.Width},\"h\":{rect.Height}}},";
                }
                return specificRectJson;
            }
        }
        /// <summary>
        /// Store the controls snapshot and work out the current control and its rectangle,
        /// raising ControlChanged when the current control changes.
        /// </summary>
        private void UpdateCachedCurrent(List<IAgentControl> snapshot)
        {
            _cachedControlsSnapshot = snapshot;
            _cachedControlsCount = snapshot?.Count ?? 0;
            IAgentControl? newCurrent = null;
            if (Main)
            {
                // A main rectangle shows mainControl over its whole area, whatever the snapshot
                // holds.
                newCurrent = mainControl;
                _cachedCurrentRect = Locate();
            }
            else if (!IsControl && _cachedControlsCount > 0)
            {
                // Clamps the rotation index into the snapshot for when the list has shrunk since
                // the last rotation. Example: _rotateIndex 4 with 3 controls picks index 2.
                int idx = Math.Min(_cachedControlsCount - 1, Math.Max(0, _rotateIndex));
                newCurrent = snapshot![idx];
                // In a grid the control's own tile is used; otherwise the whole rectangle.
                if (_staticPosByControl != null && newCurrent != null && _staticPosByControl.TryGetValue(newCurrent, out var cachedR))
                {
                    _cachedCurrentRect = cachedR;
                }
                else
                {
                    _cachedCurrentRect = Locate();
                }
            }
            else
            {
                // Full-area rectangles and empty lists have no current control.
                _cachedCurrentRect = Rectangle.Empty;
            }
            // ControlChanged fires only on a change by reference and marks the area for clearing
            // on the next paint; landing on the same control again raises nothing.
            if (!ReferenceEquals(_lastControl, newCurrent))
            {
                NeedsClearOnNextPaint = true;
                ControlChanged?.Invoke(this, new CompositorEvents.ControlChangedEventArgs(newCurrent, Layout.index));
                _lastControl = newCurrent;
            }
            _cachedCurrentControl = newCurrent;
        }

        public Rectangle Locate(bool recalc = false)
        {
            // A computed rect is never Rectangle.Empty, because width and height are at least 2,
            // so after the first call the cache always applies unless recalc is set.
            if (_rect != Rectangle.Empty && recalc == false)
            {
                return _rect;
            }
            // Percent coordinates are scaled to pixels and rounded down.
            int x = (int)Math.Floor((_size.Width / 100d) * _x);
            int y = (int)Math.Floor((_size.Height / 100d) * _y);
            int w = (int)Math.Floor((_size.Width / 100d) * _w);
            int h = (int)Math.Floor((_size.Height / 100d) * _h);

            // The position stays inside the output, and the size stays between 2 and the space
            // left after the position.
            x = Math.Clamp(x, 0, Math.Max(0, _size.Width - 2));
            y = Math.Clamp(y, 0, Math.Max(0, _size.Height - 2));
            w = Math.Clamp(w, 2, Math.Max(2, _size.Width - x));
            h = Math.Clamp(h, 2, Math.Max(2, _size.Height - y));

            // Clearing bit 0 makes width and height even. Example: output 1000x750 with
            // coordinates 0,0,33,33 gives w 330 and h floor(7.5*33)=247, which becomes 246.
            w &= ~1;
            h &= ~1;
            _rect = new Rectangle(x, y, w, h);
            return _rect;
        }

        public void Tick()
        {
            // Controls list is computed at most once per tick.
            List<IAgentControl>? snapshot = null;
            bool rotated = false;
            // Only non-grid rectangles with a positive interval rotate, once interval seconds'
            // worth of Stopwatch ticks (Frequency per second) have passed since the last rotation.
            if (Layout.mode != "grid" && Layout.interval > 0 && _lastRotate <= Stopwatch.GetTimestamp() - (Stopwatch.Frequency * Layout.interval))
            {
                // Advance, then wrap: with 3 controls the index goes 1, 2, 0, and with none it
                // returns to 0. The timer restarts from now, not from the due time, so a late tick
                // delays later rotations.
                _rotateIndex = _rotateIndex + 1;
                _lastRotate = Stopwatch.GetTimestamp();
                snapshot ??= Controls.ToList();
                if (_rotateIndex >= snapshot.Count)
                {
                    _rotateIndex = 0;
                }
                rotated = true;
                UpdateCachedCurrent(snapshot);
            }

            // Grid mode skipping offline controls: raise GridChanged when the
            // set of enabled controls changes.
            if (Layout.mode == "grid" && AgentFiles == null && Layout.skipOffline && _controls != null)
            {
                // The first Tick only records a baseline; GridChanged can fire from the second
                // Tick on.
                if (_lastControls == null)
                {
                    _lastControls = snapshot ??= Controls.ToList();
                }
                else
                {
                    var current = snapshot ??= Controls.ToList();
                    // SequenceEqual compares in order using the controls' own Equals, so a
                    // reordering also counts as a change.
                    if (!_lastControls.SequenceEqual(current))
                    {
                        GridChanged?.Invoke(this, new CompositorEvents.ControlChangedEventArgs(null, Layout.index));
                        _lastControls = current;
                        // Only the cached current control is refreshed here; tiles and grid JSON
                        // keep the old set until SetSize runs.
                        UpdateCachedCurrent(current);
                    }
                }
            }

            // Builds the snapshot if no earlier step has stored one, as for file grids whose
            // SetSize never calls UpdateCachedCurrent; once one exists, rectangles that do not
            // rotate are not refreshed here.
            if (!rotated && _cachedControlsSnapshot == null)
            {
                snapshot ??= Controls.ToList();
                UpdateCachedCurrent(snapshot);
            }
        }
        /// <summary>
        /// Chooses columns (Width) and rows (Height) with at least rectCount cells whose shape is
        /// closest to targetCellAR. Example: 3 rectangles in 1600x900 with target 16/9 give 2x2,
        /// because 800x450 cells match exactly, leaving one cell empty.
        /// </summary>
        public static Size FindOptimalGridLayout(Size containerSize, int rectCount, double targetCellAR)
        {
            // No rectangles give 0x0 and one gives 1x1; a non-positive target is treated as
            // square.
            if (rectCount <= 0) return new Size(0, 0);
            if (rectCount == 1) return new Size(1, 1);
            if (targetCellAR <= 0) targetCellAR = 1.0;

            double bestScore = double.MaxValue;
            // This starting value of one column by rectCount rows is returned unchanged when the
            // container has no area, because CheckLayout then rejects every candidate.
            Size bestLayout = new Size(1, rectCount);

            // Score a candidate cols x rows layout by how close its cell aspect ratio is to the target.
            void CheckLayout(int cols, int rows)
            {
                if (containerSize.Width <= 0 || containerSize.Height <= 0) return;
                
                // The layout must have a cell for every rectangle.
                if (cols * rows < rectCount) return;

                double cellW = (double)containerSize.Width / cols;
                double cellH = (double)containerSize.Height / rows;
                double cellAR = cellW / cellH;

                // Compare aspect ratios on a log scale.
                double score = Math.Abs(Math.Log(cellAR) - Math.Log(targetCellAR));

                // Strict less-than keeps the first candidate among equal scores.
                if (score < bestScore)
                {
                    bestScore = score;
                    bestLayout = new Size(cols, rows);
                }
            }

            // For each column count up to ceil(sqrt n), that count and its mirrored form are both
            // tried. Example: n 5 gives sqrtN 3 and candidates 1x5, 5x1, 2x3, 3x2, 3x2, 2x3 as
            // columns by rows.
            int sqrtN = (int)Math.Ceiling(Math.Sqrt(rectCount));

            for (int y = 1; y <= sqrtN; y++)
            {
                int rows1 = (int)Math.Ceiling(rectCount / (double)y);
                CheckLayout(y, rows1);
                int cols2 = rows1;
                int rows2 = (int)Math.Ceiling(rectCount / (double)cols2);
                CheckLayout(cols2, rows2);
            }

            return bestLayout;
        }
        /// <summary>
        /// This function calculates bounds of rect for grid positions and sizes. With static positions this only needs to be calculated when changing size of output and avoids constant recalculation.
        /// </summary>
        private static Rectangle CalculateGridBounds(Rectangle bounds, int index, int total, double AR)
        {
            int x, y, h, w;

            Size containerSize = bounds.Size;

            // The layout is recomputed for each index from the same inputs, so all tiles agree on
            // it.
            Size optimalLayout = FindOptimalGridLayout(containerSize, total, AR);
            int cols = optimalLayout.Width;
            int rows = optimalLayout.Height;

            double exactCellWidth = ((Convert.ToDouble(bounds.Size.Width)) / (Convert.ToDouble(cols)));
            double exactCellHeight = ((Convert.ToDouble(bounds.Size.Height)) / (Convert.ToDouble(rows)));
            
            // Tiles fill row by row: the row is index divided by columns and the column is the
            // remainder.
            var ypos = (int)(Convert.ToDouble(index) / Convert.ToDouble(cols));
            var xpos = index % cols;

            // Offsets are rounded down from exact cell sizes, so neighbouring tiles do not
            // overlap.
            x = (int)Math.Floor(xpos * exactCellWidth);
            y = (int)Math.Floor(ypos * exactCellHeight); 

            w = Math.Max(2, (int)Math.Floor(exactCellWidth));
            h = Math.Max(2, (int)Math.Floor(exactCellHeight));

            // The last column and row take up the remainder left by rounding down.
            if (xpos == cols - 1) 
            {
                // Example: three columns across 1000 pixels are 333.33 wide; index 2 starts at
                // floor(666.67)=666 and takes width 1000-666=334.
                w = bounds.Width - x;
            }
            if (ypos == rows - 1)
            {
                h = bounds.Height - y;
            }

            // Offsets are relative to the rectangle and are shifted into output coordinates here.
            return new Rectangle(bounds.X + Math.Max(0, x), bounds.Y + Math.Max(0, y), w, h);
        }
    }
}
