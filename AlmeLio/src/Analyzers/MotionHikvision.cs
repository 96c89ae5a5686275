/*
 * Turns a camera's HTTP event notification stream into a motion level and alerts for the analyzer
 * pipeline. Initialise builds a base URL and an authenticated HttpClient. It then starts, without
 * awaiting, a motion-detection settings update and a background loop that reads the multipart
 * alertStream and passes each XML part to ProcessEventXml. That method filters notifications by
 * state and by the configured channel and maps the event type to a category. Motion stamps
 * _lastMotionEvent, which Process reads through MotionAlert; other categories may raise an
 * "objectfound" alert. Close sets _closing and cancels the shared token so the loop and its
 * reconnect path stop; the other request helpers reuse the same client, so Initialise must run
 * first.
 */
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace AlmeLio.Analyzers
{
    /// <summary>
    /// Unlike frame-based analyzers, the level comes only from camera-pushed events, so the pixel
    /// data passed to Process is never inspected.
    /// </summary>
    public class MotionHikvision : AnalyzerBase, IAnalyzer
    {
        public MotionHikvision(Objects.Camera camera) : base(camera)
        {
        }

        /// <summary>
        /// Holds the scheme, host and port with an empty path and query, with any trailing slash
        /// trimmed so endpoint paths beginning with "/" can be appended directly.
        /// </summary>
        string BaseUrl;
        /// <summary>
        /// The configured channel number; incoming events are kept only when their channelID text
        /// equals this number formatted with the invariant culture.
        /// </summary>
        int Channel;
        /// <summary>
        /// Media types accepted for the alertStream response, compared case-insensitively against
        /// the response's Content-Type.
        /// </summary>
        private static readonly HashSet<string> AllowedMultipartMediaTypes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "multipart/x-mixed-replace",
                "multipart/mixed"
            };

        // HTTP client handles authentication and HTTPS credentials for event streaming.
        private HttpClient _httpClient;
        /// <summary>
        /// Token source of the stream loop currently running; StartEventStreamAsync swaps it
        /// atomically so starting a new loop cancels the previous one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Volatile so the background loop sees the write made by Close; it is checked before
        /// starting a loop and before every reconnect.
        /// </summary>
        private volatile bool _closing;
        // Time (UTC) of the last motion event reported by the camera.
        private DateTime _lastMotionEvent = DateTime.MinValue;

        #region Detection
        /// <summary>
        /// True for two seconds after the latest motion event: an event stamped at time t reads
        /// true at t+1.5 s and false at t+2.1 s. The MinValue start keeps it false until the first
        /// event arrives.
        /// </summary>
        private bool MotionAlert => _lastMotionEvent > DateTime.UtcNow.AddSeconds(-2);

        /// <summary>
        /// Called per frame by the pipeline; the frame argument is unused and only the event
        /// timestamp decides the level.
        /// </summary>
        public void Process(Mat frame)
        {
            Level = MotionAlert? SpecialAlert : 0;
        }

        /// <summary>
        /// Initializes an HttpClient configured for event streaming using the provided camera's URI and credentials.
        /// </summary>
        /// <remarks>Call this method before attempting to stream events from the camera. The method
        /// configures authentication and certificate handling based on the camera's connection details. Subsequent
        /// event streaming operations will use the configured client. If the camera URL cannot be parsed, the method
        /// logs an error and does not initialize the client.</remarks>
        public void Initialise()
        {
            string urlString = Camera.MediaURL;
            string username = Camera.CameraObject.settings.login;
            string password = Camera.CameraObject.settings.password;
            // Channel is set before the URL is parsed, so it holds the configured value even when
            // parsing fails.
            Channel = Camera.CameraObject.detector.hikvisionChannel;

            // Only the host is taken from the media URL; the scheme and port are replaced by the
            // detector settings below.
            if (Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
            {
                // With SSL on, a configured port of 80 becomes 443, while any other port such as
                // 8443 is kept; with SSL off the port is used as configured.
                int port = Camera.CameraObject.detector.hikvisionPort;
                if (Camera.CameraObject.detector.hikvisionSSL && port == 80)
                    port = 443;

                // Path and query are cleared so the media stream's path does not end up in front
                // of the endpoint paths.
                var baseUri = new UriBuilder(uri)
                {
                    Scheme = Camera.CameraObject.detector.hikvisionSSL ? "https" : "http",
                    Port = port,
                    Path = "",
                    Query = ""
                };
                // The trimmed result is the prefix for every request URL in this class.
                BaseUrl = baseUri.ToString().Trim('/');

                // Configure HTTP client with authentication; the camera's certificate is checked
                // only when its settings ask for it, so self-signed certificates stay accepted by default
                var handler = new HttpClientHandler
                {
                    Credentials = new NetworkCredential(username, password),
                    ServerCertificateCustomValidationCallback = Camera.CameraObject.settings.validatecertificate ? null : HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                };

                // Reset closing flag and dispose previous resources
                _closing = false;
                // Re-running Initialise cancels and disposes the previous loop's token and client
                // before replacing them; _closing is reset first so an analyzer can stream again
                // after a Close.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
                _httpClient?.Dispose();
                _httpClient = new HttpClient(handler);
                // This timeout applies to every request made through the shared client, including
                // the long-lived event stream request.
                _httpClient.Timeout = TimeSpan.FromMinutes(30);

                // Fire-and-forget call that enables motion detection with the configured
                // sensitivity. It catches and logs its own errors and runs concurrently with the
                // stream start below.
                _ = ConfigureMotionDetectionAsync(true, Camera.CameraObject.detector.hikvisionSensitivity, Channel);
                // Starts the read loop, which keeps running and reconnecting until cancelled or
                // closed.
                _ = StartEventStreamAsync();
            }
            else
            {
                // Without a parsed URL, BaseUrl and _httpClient stay unset, so later requests
                // fail.
                Logger.LogError("Couldn't parse camera URL " + Camera.MediaURL);
            }
        }

        /// <summary>
        /// Returns true only for a success status from deviceInfo; any exception, including one
        /// from a client that was never created, is logged and reported as false.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync(BaseUrl + "/ISAPI/System/deviceInfo").ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.LogError("Connection test failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the camera's multipart event stream on a pool thread, part by part, and reconnects
        /// after a 5-second pause when the stream fails or ends.
        /// </summary>
        public async Task StartEventStreamAsync()
        {
            // After Close no new loop is started, which also stops the reconnect chain.
            if (_closing) return;

            var newCts = new CancellationTokenSource();
            // Exchange ensures only the newest loop's source is stored; the old loop sees its
            // token cancelled and exits.
            var oldCts = Interlocked.Exchange(ref _cts, newCts);
            if (oldCts != null)
            {
                // The old source may already have been disposed by an earlier restart, so that
                // exception is ignored.
                try
                {
                    oldCts.Cancel();
                    oldCts.Dispose();
                }
                catch (ObjectDisposedException) { }
            }
            var token = newCts.Token;

            await Task.Run(async () =>
            {
                try
                {
                    var eventUrl = BaseUrl + "/ISAPI/Event/notification/alertStream";
                    // ResponseHeadersRead returns as soon as headers arrive, so the endless body
                    // can be read incrementally instead of buffered.
                    using var response = await _httpClient.GetAsync(eventUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    // A non-success status throws into the general catch, which logs it and
                    // retries after the delay.
                    response.EnsureSuccessStatusCode();

                    var contentType = response.Content.Headers.ContentType;
                    // A wrong content type ends the loop with a log entry and no reconnect.
                    if (contentType is null || !AllowedMultipartMediaTypes.Contains(contentType.MediaType))
                    {
                        Logger.LogError($"Expected one of {string.Join(", ", AllowedMultipartMediaTypes)} content types, but received: {contentType?.MediaType}");
                        return;
                    }

                    var boundary = contentType.Parameters.FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value;
                    if (string.IsNullOrEmpty(boundary))
                    {
                        Logger.LogError("Could not find boundary in Content-Type header.");
                        return;
                    }
                    // Part delimiters are the boundary prefixed by "--": with boundary "abc",
                    // lines starting "--abc" match, including the closing "--abc--".
                    boundary = "--" + boundary;

                    using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    // leaveOpen is true, so the stream is disposed by its own using rather than by
                    // the reader.
                    using var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true);

                    // Each iteration consumes the headers and body of one part.
                    while (!token.IsCancellationRequested)
                    {
                        var headers = new StringBuilder();
                        string contentTypeHeader = null;

                        // Read headers until empty line
                        string line;
                        // Reads header lines of the current part; a boundary line restarts header
                        // collection and a blank line ends it.
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            if (token.IsCancellationRequested) return;

                            if (line.StartsWith(boundary))
                            {
                                headers.Clear();
                                contentTypeHeader = null;
                                continue;
                            }

                            if (string.IsNullOrWhiteSpace(line))
                                break;

                            headers.AppendLine(line);
                            if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                                contentTypeHeader = line.Substring("Content-Type:".Length).Trim();
                        }

                        if (token.IsCancellationRequested) return;
                        // A null line means the server closed the connection; the exception is
                        // routed to the catch so the loop reconnects.
                        if (line == null) throw new EndOfStreamException("Event stream ended"); // End of stream

                        // Only parts whose Content-Type mentions application/xml are parsed;
                        // everything else is skipped.
                        if (!string.IsNullOrEmpty(contentTypeHeader) && contentTypeHeader.Contains("application/xml", StringComparison.OrdinalIgnoreCase))
                        {
                            var xmlContentBuffer = new StringBuilder();
                            // The body ends at the first blank line, boundary line or end of
                            // stream, and that terminating line is consumed, so the next header
                            // pass starts after it.
                            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null && !line.StartsWith(boundary) && !string.IsNullOrWhiteSpace(line))
                            {
                                xmlContentBuffer.AppendLine(line);
                            }

                            if (xmlContentBuffer.Length > 0)
                            {
                                try
                                {
                                    // Parse errors are logged with the raw text and do not end the
                                    // stream loop.
                                    ProcessEventXml(xmlContentBuffer.ToString());
                                }
                                catch (Exception xmlEx)
                                {
                                    Logger.LogError($"Error processing XML event: {xmlEx.Message}. Raw XML: {xmlContentBuffer}");
                                }
                            }
                        }
                        else
                        {
                            // Skip non-XML content parts until the next boundary
                            do
                            {
                                // Consumes lines up to and including the next boundary line.
                                line = await reader.ReadLineAsync().ConfigureAwait(false);
                            } while (line != null && !line.StartsWith(boundary));
                        }

                        contentTypeHeader = null; // Reset for the next part
                    }
                }
                catch (OperationCanceledException)
                {
                    // Stream was intentionally stopped — exit gracefully
                }
                catch (Exception ex)
                {
                    // Errors raised after a cancel or Close are expected and end the loop
                    // silently.
                    if (token.IsCancellationRequested || _closing) return;
                    Logger.LogException(ex);
                    try
                    {
                        // The delay uses the same token, so Close or a restart interrupts the wait
                        // instead of letting it reconnect.
                        await Task.Delay(5000, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { return; }
                    // The reconnect calls this method again, which installs a fresh token source
                    // and starts a new loop nested inside the current task.
                    if (!token.IsCancellationRequested && !_closing)
                        await StartEventStreamAsync().ConfigureAwait(false);
                }
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Closes the media stream
        /// </summary>
        public override void Close()
        {
            // The flag is set before cancelling so the loop's catch path sees it and does not
            // reconnect.
            _closing = true;
            // The source may already have been disposed by a restart, so that exception is
            // ignored.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            // Disposing the client also aborts any pending stream read; helper methods called
            // afterwards have no client to use.
            _httpClient?.Dispose();
            _httpClient = null;
            base.Close();
        }

        /// <summary>
        /// Gets the current status of the camera
        /// </summary>
        /// <returns>The camera status information</returns>
        public async Task<string> GetCameraStatusAsync()
        {
            // Unlike the capability methods, this lets a failure status or network error propagate
            // to the caller.
            var response = await _httpClient.GetAsync(BaseUrl + "/ISAPI/System/status").ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Captures a snapshot from the camera
        /// </summary>
        /// <param name="channel">The camera channel (usually 1 for main stream)</param>
        /// <returns>The snapshot image as a byte array</returns>
        public async Task<byte[]> GetSnapshotAsync(int channel = 1)
        {
            // Uses the channel argument, defaulting to 1, not the configured Channel field.
            var response = await _httpClient.GetAsync($"{BaseUrl}/ISAPI/Streaming/channels/{channel}/picture").ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches the supported Smart AI event capabilities (e.g. Line Crossing) from the camera
        /// </summary>
        public async Task<string> GetSmartEventCapabilitiesAsync()
        {
            // Tries three capability paths in order and keeps the first success; if all three
            // fail, the last response throws below.
            try
            {
                // Hikvision cameras occasionally use different paths for smart event capabilities depending on the model/firmware
                var response = await _httpClient.GetAsync(BaseUrl + "/ISAPI/Smart/capabilities").ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // Fallback smart capabilities path
                    response = await _httpClient.GetAsync($"{BaseUrl}/ISAPI/Streaming/channels/{Channel}/smartCapabilities").ConfigureAwait(false);
                }
                
                if (!response.IsSuccessStatusCode)
                {
                    // Another alternative path
                    response = await _httpClient.GetAsync(BaseUrl + "/ISAPI/Smart/SupportedAlgorithm/capabilities").ConfigureAwait(false);
                }

                response.EnsureSuccessStatusCode();
                var xmlStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogMessage("Supported Smart events XML: " + xmlStr, Camera);
                return xmlStr;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // On failure an error message string is returned instead of XML, so callers must
                // tell the two apart themselves.
                return "Error retrieving capabilities: " + ex.Message;
            }
        }

        /// <summary>
        /// Gets the list of supported event types from the camera capabilities
        /// </summary>
        public async Task<List<string>> GetCapabilitiesAsync()
        {
            // Parses Event/capabilities and collects the text of every eventType element under an
            // EventTrigger entry.
            try
            {
                var response = await _httpClient.GetAsync(BaseUrl + "/ISAPI/Event/capabilities").ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var xmlContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlContent);

                var nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
                // The XPath matches only elements in this namespace, so a document using another
                // namespace yields an empty list.
                nsManager.AddNamespace("hik", "http://www.hikvision.com/ver20/XMLSchema");

                var supportedEvents = new List<string>();
                var eventNodes = xmlDoc.SelectNodes("//hik:EventTriggerList/hik:EventTrigger", nsManager);

                if (eventNodes != null)
                {
                    foreach (XmlNode node in eventNodes)
                    {
                        var eventTypeNode = node.SelectSingleNode("./hik:eventType", nsManager);
                        if (eventTypeNode != null)
                        {
                            supportedEvents.Add(eventTypeNode.InnerText);
                        }
                    }
                }

                Logger.LogMessage("Supported Hikvision event types: " + string.Join(", ", supportedEvents), Camera);
                return supportedEvents;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // Any failure returns an empty list, which looks the same as a camera that reports
                // no event types.
                return new List<string>();
            }
        }

        /// <summary>
        /// Configures motion detection settings on the camera
        /// </summary>
        /// <param name="enable">Enable or disable motion detection</param>
        /// <param name="sensitivity">Motion detection sensitivity (1-3)</param>
        /// <param name="channel">Camera channel to configure</param>
        public async Task ConfigureMotionDetectionAsync(bool enable, int sensitivity, int channel = 1)
        {
            // Reads the current settings, edits two nodes and writes the whole document back, so
            // all other fields are kept as the camera reported them.
            try
            {
                // First get current motion detection settings
                var response = await _httpClient.GetAsync($"{BaseUrl}/ISAPI/System/Video/inputs/channels/{channel}/motionDetection").ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var xmlContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Update the XML with new settings
                var xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(xmlContent);

                // Find and update the enabled and sensitivity nodes
                var nsManager = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
                nsManager.AddNamespace("hik", "http://www.hikvision.com/ver20/XMLSchema");

                var enabledNode = xmlDoc.SelectSingleNode("//hik:MotionDetection/hik:enabled", nsManager);
                if (enabledNode != null)
                {
                    // Lowercased because bool.ToString gives "True" or "False" while the XML
                    // expects "true" or "false".
                    enabledNode.InnerText = enable.ToString().ToLower();
                }
                else
                {
                    Logger.LogError("Could not find enabled node in the XML");
                    // A missing node aborts before any write is sent.
                    return;
                }

                var sensitivityNode = xmlDoc.SelectSingleNode("//hik:MotionDetectionLayout/hik:sensitivityLevel", nsManager);
                if (sensitivityNode != null)
                {
                    // The sensitivity is written as given, with no range check.
                    sensitivityNode.InnerText = sensitivity.ToString();
                }
                else
                {
                    Logger.LogError("Could not find sensitivityLevel node in the XML");
                    return;
                }

                var content = new System.Net.Http.StringContent(xmlDoc.OuterXml, System.Text.Encoding.UTF8, "application/xml");
                var putResponse = await _httpClient.PutAsync($"{BaseUrl}/ISAPI/System/Video/inputs/channels/{channel}/motionDetection", content).ConfigureAwait(false);


                // The body is read before the status check so a rejected write logs the camera's
                // error text.
                var responseContent = await putResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!putResponse.IsSuccessStatusCode)
                {
                    var errorMessage = $"Motion detection configuration failed with status {putResponse.StatusCode}: {responseContent}";
                    Logger.LogError(errorMessage);
                }

                // A failed write throws here into the catch below, so the failure is logged both
                // as a message and as an exception.
                putResponse.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        #endregion
        #region XML
        private void ProcessEventXml(string xml)
        {
            try
            {
                // Non-XML or truncated text throws and is logged by the catch below.
                XDocument doc = XDocument.Parse(xml);
                // Only documents whose root local name is EventNotificationAlert are handled;
                // other roots are ignored without any log entry.
                if (doc.Root?.Name.LocalName == "EventNotificationAlert")
                {
                    // Fields are found by local name anywhere in the document, and any that are
                    // absent read as null.
                    string eventType = GetElementValue(doc, "eventType");
                    string eventState = GetElementValue(doc, "eventState");
                    string dateTime = GetElementValue(doc, "dateTime");
                    string channelId = GetElementValue(doc, "channelID");
                    string description = GetElementValue(doc, "eventDescription");

                    // Ignore events with no event type or that are not active
                    if (string.IsNullOrEmpty(eventType)) return;
                    // A missing eventState counts as active. A missing channelID reads as null and
                    // never matches Channel, and a value such as "01" does not match channel 1.
                    if (!string.IsNullOrEmpty(eventState) && !eventState.Equals("active", StringComparison.OrdinalIgnoreCase)) return;

                    // Ensure the event pertains to our configured channel
                    if (channelId != Channel.ToString(CultureInfo.InvariantCulture)) return;

                    // Automatically decode specific event types from the documentation
                    string category = DetermineEventCategory(eventType, doc);

                    if (!string.IsNullOrEmpty(category))
                    {
                        Logger.LogDebug("Hikvision: " + category, Camera);
                        // Motion only refreshes the timestamp and clears JSON and Tags; every
                        // other category is reported through the alert path.
                        if (category == "Motion Detection")
                        {
                            // Stamp the event so MotionAlert is true for the next 2 seconds.
                            _lastMotionEvent = DateTime.UtcNow;
                            JSON = Tags = "";
                        }
                        else
                        {
                            // The objectfound alert is raised only when at least one action is
                            // configured for it on this camera.
                            if (AlertProcessor.ActionList("objectfound", Camera).Count > 0)
                                Camera.DoAlert("objectfound", category, xml, description);
                            // The raw XML and category stay available as JSON and Tags for the
                            // last non-motion event.
                            JSON = xml;
                            Tags = category;
                        }
                    }

                    // Raise the EventReceived event with full details
                    var args = new HikvisionEventArgs
                    {
                        EventType = eventType,
                        EventState = eventState,
                        EventCategory = category,
                        DateTime = dateTime,
                        ChannelID = channelId,
                        Description = description,
                        RawXml = xml
                    };

                    // Raised for every notification that passes the filters, motion included.
                    // Handlers run synchronously on the stream thread, so a slow handler delays
                    // reading.
                    EventReceived?.Invoke(this, args);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        #endregion
        /// <summary>
        /// Matches the local name case-insensitively and ignores namespaces, returning the first
        /// match in document order or null.
        /// </summary>
        private string GetElementValue(XDocument doc, string elementName)
        {
            return doc.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(elementName, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        /// <summary>
        /// Maps an event type to a readable category: an exact case-insensitive key match first,
        /// then a substring match, and otherwise the type unchanged.
        /// </summary>
        private string DetermineEventCategory(string eventType, XDocument doc)
        {
            // Specialized decoding per documentation
            var decodingMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "VMD", "Motion Detection" },
                { "videomotion", "Motion Detection" },
                { "MotionDetection", "Motion Detection" },
                { "linedetection", "Line Crossing Detection" },
                { "fielddetection", "Intrusion Detection" },
                { "shelteralarm", "Tampering Alarm" },
                { "videoloss", "Video Loss" },
                { "IO", "Alarm Input" },
                { "PIR", "PIR Alarm" },
                { "caraudiodetection", "Audio Detection" },
                { "humanfacedetection", "Human Face Detection" },
                { "trap", "Tripwire" },
                { "regionEntrance", "Region Entrance" },
                { "regionExit", "Region Exit" },
                { "loitering", "Loitering" },
                { "running", "Running" },
                { "parking", "Parking" },
                { "hightemperature", "High Temperature" },
                { "lowtemperature", "Low Temperature" },
                { "fire", "Fire Detection" },
                { "smog", "Smog Detection" },
                { "soundintensity", "Sound Intensity Anomaly" },
                { "scenechange", "Scene Change Detection" },
                { "unattendedbaggage", "Unattended Baggage" },
                { "removedobject", "Removed Object" },
                { "personcounting", "Person Counting" },
                { "trafficjam", "Traffic Jam" },
                { "licenseplaterecognition", "License Plate Recognition" },
                { "humanfacecapture", "Human Face Capture" },
                { "alarmoutput", "Alarm Output" },
                { "duration", "Smart Event Duration" }
            };

            // Exact lookup ignores case, so "vmd" and "VMD" both give "Motion Detection".
            if (decodingMap.TryGetValue(eventType, out string category)) return category;

            // Fallback substring matching for custom analytics
            string etLower = eventType.ToLowerInvariant();
            // Substring fallback: "VMDExtended" lowercases to "vmdextended", which contains "vmd"
            // and gives "Motion Detection". When a type contains several keys, the first key
            // enumerated wins.
            foreach (var kvp in decodingMap)
            {
                if (etLower.Contains(kvp.Key.ToLowerInvariant()))
                    return kvp.Value;
            }

            // Unknown types are returned unchanged, so the raw type becomes the category and the
            // Tags value.
            return eventType;
        }

        // Event args class for Hikvision events
        public class HikvisionEventArgs : EventArgs
        {
            /// <summary>
            /// Each property holds the element text exactly as read from the notification, or null
            /// when the element is absent; DateTime is the camera's own string and is not parsed.
            /// </summary>
            public string EventType { get; set; }
            public string EventState { get; set; }
            public string EventCategory { get; set; }
            public string DateTime { get; set; }
            public string ChannelID { get; set; }
            public string Description { get; set; }
            public string RawXml { get; set; }
        }

        /// <summary>
        /// Raised from ProcessEventXml on the stream's background thread.
        /// </summary>
        public event EventHandler<HikvisionEventArgs> EventReceived;
    }
}
