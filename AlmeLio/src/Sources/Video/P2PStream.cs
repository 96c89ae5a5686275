/*
 * Receives a camera's video over UDP. Start launches WorkerThread on a task, which connects a
 * UdpClient to the configured host and port and hands it to ProcessClient. ProcessClient runs a
 * fixed exchange of prepared byte messages, checking the length of each reply, then loops until
 * the abort event is signalled, asking RetrieveImage for one JPEG per pass, decoding it with Emgu
 * CV and raising NewFrame. RetrieveImage reassembles consecutive datagrams into a shared 1 MiB
 * buffer and calls manageContinuePackets every fifth datagram; that method sends a message whose
 * tail bytes come from a counter kept in instance fields. Stop and Restart record a reason and set
 * the abort event, and WorkerThread reports that reason through PlayingFinished when it ends.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using ConfigurationData;
using Emgu.CV;
using Emgu.CV.CvEnum;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Video
{
    internal class P2PStream : VideoBase, IVideoSource
    {
        private const int BufSize = 1024 * 1024;
        /// <summary>
        /// Holds the bytes of one image being reassembled. RetrieveImage resets its write offset on
        /// each call but never clears the array, and it rejects any fragment that would write past
        /// the end.
        /// </summary>
        private readonly byte[] imgBuf = new byte[BufSize];
        private readonly objectsCamera _source;
        private UdpClient _client;
        private Task _task;
        private ManualResetEvent _abortEV;

        // message constants
        private static readonly byte[] MESSAGE_43 = new byte[] {0x00, 0x00, 0xB0, 0x02, 0x82, 0x00, 0x00, 0x27, 0x00, 0x01, 0x00, 0x00, 0x00, 0x4D, 0x61, 0x63, 0x49, 0x50, 0x3D, 0x42, 0x43, 0x2D, 0x41, 0x45, 0x2D, 0x43, 0x35, 0x2D, 0x37, 0x43, 0x2D, 0x37, 0x37, 0x2D, 0x37, 0x42, 0x2B, 0x31, 0x36, 0x34, 0x36, 0x37, 0x3B};
        /// <summary>
        /// The three 13-byte messages differ only at index 4. ProcessClient overwrites index 6 of
        /// each with one random value before the exchange. These arrays are static, so that write,
        /// like the writes manageContinuePackets makes to MESSAGE_CONTINUE_BEGIN, is seen by every
        /// instance.
        /// </summary>
        private static readonly byte[] MESSAGE_13_1 = new byte[] {0x00, 0x00, 0xD0, 0x00, 0x82, 0x00, 0x06, 0x09, 0x00, 0x01, 0x00, 0x00, 0x00};
        private static readonly byte[] MESSAGE_13_2 = new byte[] {0x00, 0x00, 0xD0, 0x00, 0xA2, 0x00, 0x06, 0x09, 0x00, 0x01, 0x00, 0x00, 0x00};
        private static readonly byte[] MESSAGE_13_3 = new byte[] {0x00, 0x00, 0xD0, 0x00, 0x62, 0x00, 0x06, 0x09, 0x00, 0x01, 0x00, 0x00, 0x00};
        private static readonly byte[] MESSAGE_212 = new byte[] {0x01, 0x00, 0x40, 0x0D, 0x32, 0x00, 0x00, 0xD0, 0x00, 0x51, 0x01, 0x00, 0x00, 0x69, 0x64, 0xD4, 0xD8, 0xD8, 0xD2, 0x8F, 0x9D, 0xA7, 0xD9, 0xD4, 0x9F, 0x80, 0x8D, 0x8C, 0x86, 0xC7, 0x9F, 0x8B, 0xBF, 0x80, 0x8D, 0x8C, 0x86, 0xC7, 0xA4, 0xB9, 0xAC, 0xAE, 0xDD, 0xD2, 0x8F, 0x9D, 0xA7, 0xD8, 0xD4, 0x87, 0x8C, 0x9D, 0xC7, 0xD9, 0xD2, 0x8F, 0x9D, 0xA7, 0xDB, 0xD4, 0xA1, 0xA2, 0xB9, 0xAA, 0xB9, 0x9B, 0x8C, 0x9A, 0x8C, 0x87, 0x9D, 0xC7, 0xA1, 0xA2, 0xB9, 0xAA, 0xB9, 0x9B, 0x8C, 0x9A, 0x8C, 0x87, 0x9D, 0xD2, 0x86, 0x99, 0xA7, 0xDB, 0xD4, 0xDC, 0x98, 0x8D, 0xDF, 0xA6, 0xA3, 0xDF, 0xDA, 0xDA, 0xDF, 0xDE, 0x8F, 0x8F, 0x8F, 0xD2, 0xAA, 0x88, 0x85, 0x85, 0x80, 0x8D, 0xD4, 0xDD, 0x85, 0x90, 0xD9, 0x81, 0x8F, 0xDC, 0x82, 0xD8, 0xDE, 0xA8, 0xD9, 0xD9, 0xAE, 0xB3, 0xD8, 0xD0, 0x8F, 0xDA, 0x85, 0xDC, 0xDE, 0xAD, 0x8A, 0xDF, 0xDA, 0xDA, 0xDF, 0xD9, 0x8F, 0x8F, 0xD9, 0xD2, 0x9A, 0x80, 0x8D, 0xA7, 0xD4, 0xDC, 0x98, 0x8D, 0xDF, 0xA6, 0xA3, 0xDF, 0xDA, 0xDA, 0xDF, 0xDE, 0x8F, 0x8F, 0x8F, 0xD2, 0xA8, 0x9A, 0xAA, 0x86, 0x8D, 0x8C, 0xD4, 0xDA, 0xDA, 0xDE, 0xD2, 0xA4, 0x88, 0x80, 0x87, 0xAA, 0x84, 0x8D, 0xD4, 0xA1, 0xA2, 0xB6, 0xBB, 0xAC, 0xBA, 0xB6, 0xBB, 0xAC, 0xB8, 0xD2, 0x9C, 0x9A, 0x8C, 0x9B, 0xD4, 0xD8, 0xD0, 0xDB, 0xC7, 0xD8, 0xDF, 0xD1, 0xC7, 0xD9, 0xC7, 0xDA, 0xDA, 0xD2};
        private static readonly byte[] MESSAGE_34 = new byte[] {0x00, 0x00, 0x20, 0x02, 0x12, 0x00, 0x00, 0x1E, 0x00, 0x01, 0x00, 0x00, 0x00, 0xA0, 0xAA, 0xA4, 0xAD, 0xD4, 0xD8, 0xD2, 0xBA, 0xAC, 0xB8, 0xD4, 0xD8, 0xD2, 0xBD, 0xA0, 0xA4, 0xAC, 0xD4, 0xD9, 0xD2, 0xE9};
        private static readonly byte[] MESSAGE_119 = new byte[] {0x02, 0x00, 0x70, 0x07, 0x32, 0x00, 0x00, 0x73, 0x00, 0x64, 0x00, 0x00, 0x00, 0x4D, 0x61, 0x80, 0x87, 0xAA, 0x84, 0x8D, 0xD4, 0xBA, 0x8C, 0x9A, 0x9A, 0x80, 0x86, 0x87, 0xBA, 0x9D, 0x88, 0x9B, 0x9D, 0xD2, 0x9A, 0x80, 0x8D, 0xA7, 0xD4, 0xDC, 0x98, 0x8D, 0xDF, 0xA6, 0xA3, 0xDF, 0xDA, 0xDA, 0xDF, 0xDE, 0x8F, 0x8F, 0x8F, 0xD2, 0x8F, 0x9D, 0xA7, 0xD9, 0xD4, 0xA1, 0xA2, 0xB9, 0xAA, 0xB9, 0x9B, 0x8C, 0x9A, 0x8C, 0x87, 0x9D, 0xC7, 0xA1, 0xA2, 0xB9, 0xAA, 0xB9, 0x9B, 0x8C, 0x9A, 0x8C, 0x87, 0x9D, 0xD2, 0xAF, 0xAD, 0xD9, 0xD4, 0xDB, 0xDC, 0xD8, 0xDD, 0xD0, 0xDB, 0xD1, 0xD1, 0xD2, 0x8F, 0x9D, 0xA7, 0xD8, 0xD4, 0x87, 0x8C, 0x9D, 0xC7, 0xD8, 0xD9, 0xDB, 0xDC, 0xD2, 0xAF, 0xAD, 0xD8, 0xD4, 0xD8, 0xD9, 0xDB, 0xDC, 0xD2};
        /// <summary>
        /// Lengths accepted for the last handshake reply before streaming starts; any other length
        /// ends the session.
        /// </summary>
        private static readonly int[] allowedPacketLengths = new int[] { 368, 334, 372 };
        /// <summary>
        /// manageContinuePackets sends this prefix with indexes 2 and 7 overwritten, then one to
        /// five counter bytes, then MESSAGE_CONTINUE_END. With one counter byte the result has the
        /// same 34-byte layout as MESSAGE_34 and can differ from it only in the counter byte.
        /// </summary>
        private static readonly byte[] MESSAGE_CONTINUE_BEGIN = new byte[] {0x00, 0x00, 0xFF, 0x02, 0x12, 0x00, 0x00, 0xFF, 0x00, 0x01, 0x00, 0x00, 0x00, 0xA0, 0xAA, 0xA4, 0xAD, 0xD4, 0xD8, 0xD2, 0xBA, 0xAC, 0xB8, 0xD4};
        private static readonly byte[] MESSAGE_CONTINUE_END = new byte[] {0xD2, 0xBD, 0xA0, 0xA4, 0xAC, 0xD4, 0xD9, 0xD2, 0xE9};
        /// <summary>
        /// CONTINUE_LIST_2 supplies the higher counter positions, one entry for each index from 0
        /// to 9. CONTINUE_LIST_1 supplies the lowest position and is read as a pair at base_index
        /// and base_index + 1.
        /// </summary>
        private static readonly byte[] CONTINUE_LIST_2 = new byte[] {0xD9, 0xD8, 0xDB, 0xDA, 0xDD, 0xDC, 0xDF, 0xDE, 0xD1, 0xD0};
        private static readonly byte[] CONTINUE_LIST_1 = new byte[] {0xD8, 0xDF, 0xDB, 0xDE, 0xDA, 0xD1, 0xDD, 0xD0, 0xDC, 0xD9, 0xDF, 0xD8, 0xDE, 0xDB, 0xD1, 0xDA, 0xD0, 0xDD, 0xD9, 0xDC};
        /// <summary>
        /// When the counter bytes of a message equal these four bytes, the counter drops back to
        /// one digit.
        /// </summary>
        private static readonly byte[] RESTART_SEQ = new byte[] {0xDF, 0xDC, 0xDD, 0xD0};
        

        /// <summary>
        /// Number of counter bytes in the next continue message, from 1 to 5.
        /// </summary>
        private int nbDigits = 1;
        /// <summary>
        /// Per-position indexes of the counter: [0] is the lowest and takes only 0 or 1, while [1]
        /// to [4] index CONTINUE_LIST_2. These fields and base_index keep their values across
        /// images and are not reset by a new handshake.
        /// </summary>
        private readonly int[] continue_index = new int[5];
        private int base_index = 0;
        /// <summary>
        /// Counts every datagram RetrieveImage reads since the handshake finished, across images;
        /// it drives the base_index advance.
        /// </summary>
        private int fragmentIndex = 0;
        /// <summary>
        /// Datagrams copied per image. The next datagram read after these triggers the marker
        /// search and is discarded.
        /// </summary>
        private int NB_FRAGMENTS_TO_ACCUMULATE = 80;

        public P2PStream(Camera source) : base(source, "P2P Stream")
        {
            _source = source?.CameraObject;
        }

        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// These declarations hide the base class events of the same names, and this class raises
        /// only these.
        /// </summary>
        public new event Statics.ErrorHandler ErrorHandler;

        public new event NewFrameEventHandler NewFrame;

        public new event SourceFinishedEventHandler PlayingFinished;

        public string Source => _source.settings.substream;

        public bool IsRunning => Helper.TaskRunning(_task);
        /// <summary>
        /// Does nothing if the worker is already running. The abort event is recreated for each run
        /// because WorkerThread closes it on exit.
        /// </summary>
        public void Start()
        {
            if (!IsRunning)
            {
                // Throws before any task starts, so a missing host leaves the source stopped.
                if (string.IsNullOrEmpty(_source.settings.substream))
                    throw new ArgumentException("Video source is not specified.");

                _res = ReasonToFinishPlaying.DeviceLost;
                _abortEV = new ManualResetEvent(false);
                // create and start new thread
                _task = Task.Run(WorkerThread);
            }
        }

        /// <summary>
        /// If no worker is running, PlayingFinished is raised here directly with the given reason,
        /// so listeners are still told. Otherwise the worker raises it after it sees the event.
        /// </summary>
        public void Stop(ReasonToFinishPlaying res)
        {
            _res = res;
            if (IsRunning)
                _abortEV?.Set();
            else
                PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        }

        /// <summary>
        /// Ignored when not running. Otherwise the worker exits as it does for Stop, but reports
        /// Restart.
        /// </summary>
        public void Restart()
        {
            if (IsRunning)
            {
                _res = ReasonToFinishPlaying.Restart;
                _abortEV?.Set();
            }
        }

        public void Tick()
        {
            // Nothing to do
        }

        /// <summary>
        /// Runs the whole session on a pool thread. The reason defaults to StoppedByUser, and any
        /// exception from connecting or from ProcessClient turns it into DeviceLost. The client is
        /// then closed and disposed and PlayingFinished fires. The abort event is closed last, so a
        /// later run depends on the new event that Start creates.
        /// </summary>
        private async Task WorkerThread()
        {

            _res = ReasonToFinishPlaying.StoppedByUser;

            try
            {
                // Connecting fixes the remote peer, so the sends in ProcessClient can pass a null
                // endpoint or none at all.
                _client = new UdpClient();
                _client.Connect(_source.settings.substream, _source.settings.p2pport);

                // A default UdpReceiveResult has a null RemoteEndPoint, so ProcessClient takes the
                // first datagram it receives as coming from the camera.
                await ProcessClient(_client, default);
            }
            catch (ApplicationException e)
            {
                _res = ReasonToFinishPlaying.DeviceLost;
                Logger.LogError(e.Message, null, false, "WorkerThread");
            }
            catch (Exception e)
            {
                _res = ReasonToFinishPlaying.DeviceLost;
                Logger.LogException(e, null, "WorkerThread", false);
            }

            try
            {
                _client?.Close();
            }
            catch (Exception e)
            {
                Logger.LogException(e, null, "WorkerThread", false);
            }
            _client.Dispose();

            // Raised from the worker thread after the socket has been released.
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
            _abortEV.Close();
        }

        /// <summary>
        /// Returns normally only when the abort event is signalled during streaming. Replies of an
        /// unexpected size throw ApplicationException. Datagrams from any address other than the
        /// first sender are skipped and do not count toward the five-try limit.
        /// </summary>
        public async Task ProcessClient(UdpClient client, UdpReceiveResult dg)
        {
            //get an random between 0 and 15 and update byte 6 of message 13
            Random rnd = new Random();
            // Next(0, 16) yields 0 to 15. That value is written into index 6 of all three 13-byte
            // messages before the first one is sent.
            var initial_num = rnd.Next(0, 16);
            MESSAGE_13_1[6] = (byte)initial_num;
            MESSAGE_13_2[6] = (byte)initial_num;
            MESSAGE_13_3[6] = (byte)initial_num;

            //send initial messages
            await client.SendAsync(MESSAGE_43, MESSAGE_43.Length, dg.RemoteEndPoint);
            await client.SendAsync(MESSAGE_13_1, MESSAGE_13_1.Length, dg.RemoteEndPoint);
            // first lets a caller-supplied datagram be examined before anything is received. With
            // the default argument, its null endpoint forces a receive on the first pass anyway.
            bool first = true;
            var i = 0;
            while (true)//check status of up to 5 messages from the camera
            {
                var received = dg;
                if (!first || received.RemoteEndPoint == null)
                    received = await client.ReceiveAsync();

                first = false;
                // The first datagram seen fixes the sender that later datagrams are compared with.
                if (dg.RemoteEndPoint == null)
                    dg = received;
                //ensure it is from the camera
                if (dg.RemoteEndPoint.ToString() != received.RemoteEndPoint.ToString())
                    continue;

                // A status reply must be 13 bytes long. Its index 4 must equal MESSAGE_13_1[4]
                // with bit 0x10 set (0x92), and its index 6 must differ from the random value with
                // bit 0x40 set. For a random value of 5, index 6 must not be 0x45.
                var buf = received.Buffer;

                //check if it is a check status message
                if (buf.Length == 13 && buf[4] == (MESSAGE_13_1[4] | 0x10) && (buf[6] != (MESSAGE_13_1[6] | 0x40)))
                {
                    //Check status passed.
                    client.Send(MESSAGE_13_2, MESSAGE_13_2.Length);
                    client.Send(MESSAGE_13_3, MESSAGE_13_3.Length);

                    //get the 13 byte message
                    dg = await client.ReceiveAsync();
                    // The order of sends and expected reply sizes is fixed: a 13-byte reply, then
                    // 155 or 156 bytes after MESSAGE_212, then one of allowedPacketLengths after
                    // MESSAGE_34 and MESSAGE_119. A single 42-byte datagram may come before either
                    // of the last two replies and is skipped.
                    if (dg.Buffer.Length != 13)
                        throw new ApplicationException("Invalid buffer length on message_13_2");

                    //send message 212
                    client.Send(MESSAGE_212, MESSAGE_212.Length);
                    //if it's 42 bytes receive it
                    dg = await client.ReceiveAsync();
                    if (dg.Buffer.Length == 42)
                        dg = await client.ReceiveAsync();
                    //Check it is the 155 or 156 bytes message.
                    if (dg.Buffer.Length != 155 && dg.Buffer.Length != 156)
                        throw new ApplicationException("Expected 155/ 156 bytes, received " + dg.Buffer.Length);

                    //send message 34
                    client.Send(MESSAGE_34, MESSAGE_34.Length);

                    //send message 119
                    client.Send(MESSAGE_119, MESSAGE_119.Length);

                    //check for valid reply.
                    dg = await client.ReceiveAsync();
                    if (dg.Buffer.Length == 42)
                        dg = await client.ReceiveAsync();
                    if (Array.IndexOf(allowedPacketLengths, dg.Buffer.Length) == -1)
                        throw new ApplicationException("Invalid packet length (" + dg.Buffer.Length + ")");
                    // Streaming starts here. The fragment count restarts, but the continue counter
                    // fields keep their values.
                    fragmentIndex = 0;
                    // WaitOne(20) pauses up to 20 ms between images and returns true once Stop or
                    // Restart sets the event, which ends the loop. A null image is simply skipped.
                    while (!_abortEV.WaitOne(20))
                    {
                        var img = await RetrieveImage();
                        if (img != null)
                        {
                            using (Mat frame = new Mat())
                            {
                                // The frame is disposed when the using block ends, so NewFrame
                                // handlers must use or copy it before returning.
                                CvInvoke.Imdecode(img, ImreadModes.AnyColor, frame);
                                NewFrameEventArgs eventArgs = new NewFrameEventArgs(frame, null, Enums.FitType.Inherit);
                                NewFrame?.Invoke(_control, eventArgs);
                            }
                        }
                    }
                    return;
                }
                i++;
                // Counts failed status checks from the camera. The fifth failure throws, and
                // WorkerThread turns that into DeviceLost.
                if (i == 5) throw new ApplicationException("Max number of status check loops reached");
            }
        }
        /// <summary>
        /// Reads datagrams until NB_FRAGMENTS_TO_ACCUMULATE have been copied or one is rejected. A
        /// datagram whose bytes 15 and 16 are FF D8, the JPEG start marker, is copied from offset
        /// 15. Any other datagram must carry in byte 0 the id after the last one (255 wraps to 0)
        /// and is copied from offset 4. A short datagram, a gap in ids or a buffer overflow returns
        /// null and drops what was gathered.
        /// </summary>
        private async Task<byte[]> RetrieveImage()
        {
            var frags = 0;
            // Starts at 0, so before any start-marker datagram arrives, a datagram with id 1 is
            // still accepted as a continuation.
            var lastFragmentId = 0;
            var imgBufOff = 0;
            while (true)
            {
                var dg = await _client.ReceiveAsync();
                var buf = dg.Buffer;
                frags++;
                // Incremented even for the datagram that triggers the marker search.
                fragmentIndex++;
                if (frags <= NB_FRAGMENTS_TO_ACCUMULATE)
                {
                    if (buf.Length < 17) return null;
                    if (buf[15] == 0xff && buf[16] == 0xd8)
                    {
                        if (buf.Length - 15 > imgBuf.Length - imgBufOff) return null;
                        lastFragmentId = buf[0];
                        Buffer.BlockCopy(buf, 15, imgBuf, imgBufOff, buf.Length - 15);
                        imgBufOff += buf.Length - 15;
                    }
                    else if (buf[0] == lastFragmentId + 1 || (buf[0] == 0x00 && lastFragmentId == 255))
                    {
                        if (buf.Length - 4 > imgBuf.Length - imgBufOff) return null;
                        Buffer.BlockCopy(buf, 4, imgBuf, imgBufOff, buf.Length - 4);
                        imgBufOff += buf.Length - 4;
                        lastFragmentId = buf[0];
                    }
                    else return null;

                    // With 80 fragments this runs at 5, 10, …, 80, which sends 16 continue
                    // messages per complete image.
                    if (frags % 5 == 0)
                    {
                        // If needed, send status check message.
                        await manageContinuePackets();
                    }
                }
                else
                {
                    // We exceed frag count: Find header and trailer and stop
                    var imageStart = -1;
                    var imageEnd = -1;
                    // Finds the first FF D8 and then the first FF D9 at or after it. The search
                    // covers only the bytes written in this call, so stale data past imgBufOff
                    // from earlier images is never read.
                    for (var i = 0; i + 1 < imgBufOff; i++)
                    {
                        if (imgBuf[i] == 0xff && imgBuf[i + 1] == 0xd8)
                        {
                            imageStart = i;
                            for (var j = i; j + 1 < imgBufOff; j++)
                            {
                                if (imgBuf[j] == 0xff && imgBuf[j + 1] == 0xd9)
                                {
                                    imageEnd = j;
                                    break;
                                }
                            }
                            break;
                        }
                    }
                    // If either marker is missing, no image is returned for this pass.
                    if (imageStart > -1 && imageEnd > -1)
                    {
                        // imageEnd points at the FF of the end marker, so the copy stops just
                        // before the two marker bytes. A start of 0 and an end of 1000 give 1000
                        // bytes.
                        var imgTrimmed = new byte[imageEnd - imageStart];
                        Buffer.BlockCopy(imgBuf, imageStart, imgTrimmed, 0, imgTrimmed.Length);
                        return imgTrimmed;
                    }
                    return null;
                }
            }
        }
        /// <summary>
        /// Builds and sends one continue message. Its counter works like a multi-digit number. The
        /// lowest position has only two values, CONTINUE_LIST_1[base_index] and [base_index + 1].
        /// The higher positions take CONTINUE_LIST_2 entries, with the most significant byte first.
        /// Each call sends the current value and then increments it.
        /// </summary>
        private async Task manageContinuePackets()
        {
            var dynamic = new System.Collections.Generic.List<byte>();
            switch (nbDigits)
            {
                // One digit: the first two calls send CONTINUE_LIST_1[base_index] and then
                // [base_index + 1]. After that the count moves to two digits, with the new
                // position starting at index 1.
                case 1:
                    MESSAGE_CONTINUE_BEGIN[2] = 0x20;
                    MESSAGE_CONTINUE_BEGIN[7] = 0x1e;
                    dynamic.Add(CONTINUE_LIST_1[base_index + continue_index[0]]);
                    continue_index[0] = continue_index[0] + 1;
                    if (continue_index[0] == 2)
                    {
                        //reset for 2 digit counter
                        nbDigits = nbDigits + 1;
                        continue_index[1] = 1;
                        continue_index[0] = 0;
                    }
                    break;
                // Two digits: with continue_index[1] at 1, calls send (LIST_2[1], low 0), then
                // (LIST_2[1], low 1), then (LIST_2[2], low 0), and so on. When the higher index
                // reaches 10, the count moves to three digits, and the new top position again
                // starts at 1.
                case 2:
                    // Across the five cases, index 2 rises by 0x10 and index 7 by one for each
                    // added digit. Index 7 always equals the finished message's length minus 4:
                    // one digit gives 24 + 1 + 9 = 34 bytes and 0x1E.
                    MESSAGE_CONTINUE_BEGIN[2] = 0x30;
                    MESSAGE_CONTINUE_BEGIN[7] = 0x1f;
                    dynamic.Add(CONTINUE_LIST_2[continue_index[1]]);
                    dynamic.Add(CONTINUE_LIST_1[base_index + continue_index[0]]);
                    continue_index[0] = continue_index[0] + 1;
                    if (continue_index[0] == 2)
                    {
                        //increment tens position counter
                        continue_index[1] = continue_index[1] + 1;
                        continue_index[0] = 0;
                    }
                    if (continue_index[1] == CONTINUE_LIST_2.Length)
                    {
                        //reset for 3 digit counter
                        nbDigits = nbDigits + 1;
                        continue_index[2] = 1;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    break;
                // Each further case adds one position with the same carry rule: when a position
                // reaches 10 it resets to 0 and the position above it increments.
                case 3:
                    MESSAGE_CONTINUE_BEGIN[2] = 0x40;
                    MESSAGE_CONTINUE_BEGIN[7] = 0x20;
                    dynamic.Add(CONTINUE_LIST_2[continue_index[2]]);
                    dynamic.Add(CONTINUE_LIST_2[continue_index[1]]);
                    dynamic.Add(CONTINUE_LIST_1[base_index + continue_index[0]]);
                    continue_index[0] = continue_index[0] + 1;
                    if (continue_index[0] == 2)
                    {
                        //increment tens position counter
                        continue_index[1] = continue_index[1] + 1;
                        continue_index[0] = 0;
                    }
                    if (continue_index[1] == CONTINUE_LIST_2.Length)
                    {
                        //increment hundreds position counter
                        continue_index[2] = continue_index[2] + 1;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    if (continue_index[2] == CONTINUE_LIST_2.Length)
                    {
                        //reset for 4 digit counter
                        nbDigits = nbDigits + 1;
                        continue_index[3] = 1;
                        continue_index[2] = 0;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    break;
                case 4:
                    MESSAGE_CONTINUE_BEGIN[2] = 0x50;
                    MESSAGE_CONTINUE_BEGIN[7] = 0x21;
                    dynamic.Add(CONTINUE_LIST_2[continue_index[3]]);
                    dynamic.Add(CONTINUE_LIST_2[continue_index[2]]);
                    dynamic.Add(CONTINUE_LIST_2[continue_index[1]]);
                    dynamic.Add(CONTINUE_LIST_1[base_index + continue_index[0]]);
                    continue_index[0] = continue_index[0] + 1;
                    if (continue_index[0] == 2)
                    {
                        //increment tens position counter
                        continue_index[1] = continue_index[1] + 1;
                        continue_index[0] = 0;
                    }
                    if (continue_index[1] == CONTINUE_LIST_2.Length)
                    {
                        //increment hundreds position counter
                        continue_index[2] = continue_index[2] + 1;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    if (continue_index[2] == CONTINUE_LIST_2.Length)
                    {
                        //increment thousands position counter
                        continue_index[3] = continue_index[3] + 1;
                        continue_index[2] = 0;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    if (continue_index[3] == CONTINUE_LIST_2.Length)
                    {
                        //reset for 5 digit counter
                        nbDigits = nbDigits + 1;
                        continue_index[4] = 1;
                        continue_index[3] = 0;
                        continue_index[2] = 0;
                        continue_index[1] = 0;
                    }
                    break;
                case 5:
                    MESSAGE_CONTINUE_BEGIN[2] = 0x60;
                    MESSAGE_CONTINUE_BEGIN[7] = 0x22;
                    dynamic.Add(CONTINUE_LIST_2[continue_index[4]]);
                    dynamic.Add(CONTINUE_LIST_2[continue_index[3]]);
                    dynamic.Add(CONTINUE_LIST_2[continue_index[2]]);
                    dynamic.Add(CONTINUE_LIST_2[continue_index[1]]);
                    dynamic.Add(CONTINUE_LIST_1[base_index + continue_index[0]]);
                    continue_index[0] = continue_index[0] + 1;
                    if (continue_index[0] == 2)
                    {
                        //increment tens position counter
                        continue_index[1] = continue_index[1] + 1;
                        continue_index[0] = 0;
                    }
                    if (continue_index[1] == CONTINUE_LIST_2.Length)
                    {
                        //increment hundreds position counter
                        continue_index[2] = continue_index[2] + 1;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    if (continue_index[2] == CONTINUE_LIST_2.Length)
                    {
                        //increment thousands position counter
                        continue_index[3] = continue_index[3] + 1;
                        continue_index[2] = 0;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    if (continue_index[3] == CONTINUE_LIST_2.Length)
                    {
                        //increment ten thousands position counter
                        continue_index[4] = continue_index[4] + 1;
                        continue_index[3] = 0;
                        continue_index[2] = 0;
                        continue_index[1] = 0;
                        continue_index[0] = 0;
                    }
                    // When the top position of the five-digit count runs out, the count returns to
                    // one digit.
                    if (continue_index[4] == CONTINUE_LIST_2.Length)
                    {
                        //reset for 1 digit counter
                        nbDigits = 1;
                    }
                    break;
            }
            //if highest byte has been sent, reset for next request
            if (dynamic.SequenceEqual(RESTART_SEQ))
            {
                // This four-byte comparison can match only in the four-digit case, because only
                // that case adds exactly four bytes.
                nbDigits = 1;
            }
            //after every 100 fragments, advance the base index in the list
            if (fragmentIndex % 100 == 0)
                base_index = (base_index + 2) % 20;
            // Sent with no endpoint, so it goes to the peer the client was connected to.
            var msg = MESSAGE_CONTINUE_BEGIN.ToList().Concat(dynamic).Concat(MESSAGE_CONTINUE_END.ToList()).ToArray();
            await _client.SendAsync(msg, msg.Length);
        }
    }
}
