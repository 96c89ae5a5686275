/*
 * Separates frame arrival from frame processing. The source event handler only stores the newest
 * frame and signals. A long-running task then takes the latest frame, runs Camera.ProcessNewFrame
 * on it and stores the result for readers. The auto-reset event merges repeated signals into one
 * wake-up, and the loop then takes whatever the raw cache holds. Readers copy from the processed
 * cache with GetLastFrame and can compare ProcessedFrameVersion, and Dispose stops the task before
 * freeing the caches.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Emgu.CV;
using static AlmeLio.Statics;
using AlmeLio.Sources;
namespace AlmeLio.Objects.Helpers
{
    class VideoSourceFrameProcessor : IDisposable
    {
        private readonly Task _processingTask;
        public bool GotImage;

        private readonly Camera _camera;
        private readonly RealTimeFrameCache _rawFrameCache = new RealTimeFrameCache();
        private readonly RealTimeFrameCache _processedFrameCache = new RealTimeFrameCache();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly AutoResetEvent _frameAvailable = new AutoResetEvent(false);

        public VideoSourceFrameProcessor(Camera camera)
        {
            _camera = camera;
            // LongRunning gives the loop its own thread, since it blocks on the event between
            // frames.
            _processingTask = Task.Factory.StartNew(ProcessLoop, _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void OnNewFrameReceived(object sender, NewFrameEventArgs e)
        {
            if (e.Frame is null)
                return;

            // Runs on the source's thread and only hands the frame to the cache and wakes the
            // loop.
            _rawFrameCache.UpdateFrame(e.Frame);
            _frameAvailable.Set();
        }

        private void ProcessLoop()
        {
            CancellationToken cancellationToken = _cts.Token;
            // One Mat is reused for every frame taken from the raw cache and disposed when the
            // loop ends.
            Mat frame = new Mat();

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    _frameAvailable.WaitOne();
                    // Dispose sets the event after cancelling, so this check ends the loop instead
                    // of processing one more frame.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    try
                    {
                        if (_rawFrameCache.TakeLatest(ref frame))
                        {
                            Mat processed = _camera.ProcessNewFrame(frame);
                            // A null result stores nothing, so readers keep the previous processed
                            // frame.
                            if (processed is not null)
                                _processedFrameCache.UpdateFrame(processed);
                        }
                    }
                    catch (Exception)
                    {
                        // A frame that cannot be processed is skipped; the loop waits for the next one.
                    }
                }
            }
            finally
            {
                frame.Dispose();
            }
        }

        public long ProcessedFrameVersion => _processedFrameCache.Version;

        public bool GetLastFrame(Mat destination, Enums.ResizeMode resizeMode = Enums.ResizeMode.Native)
        {
            if (destination is null)
                throw new ArgumentNullException(nameof(destination));

            return _processedFrameCache.TryGetLastFrame(destination, resizeMode);
        }

        public void Dispose()
        {
            if (!_cts.IsCancellationRequested)   
                _cts.Cancel();

            // Wakes the loop from WaitOne so it can see the cancellation.
            _frameAvailable.Set();

            try
            {
                // Waiting before disposal means the loop has stopped using the caches and the
                // event. An AggregateException, such as the one raised when the task was cancelled
                // before it started, is ignored.
                _processingTask.Wait();
            }
            catch (AggregateException)
            {
            }
            finally
            {
                _rawFrameCache.Dispose();
                _processedFrameCache.Dispose();
                _frameAvailable.Dispose();
                _cts.Dispose();
                _processingTask.Dispose();
            }
        }
    }
}
