/*
 * Holds an FFmpeg filter graph and its device and frames buffer references, and releases them
 * through the dispose pattern, either when Dispose is called or from the finalizer.
 */
using System;
using FFmpeg.AutoGen;

namespace RTC
{
    public unsafe class FFmpegFilterGraphManager : IDisposable
    {
        private AVFilterGraph* filterGraph = null;
        private AVBufferRef* deviceBuf = null;
        private AVBufferRef* framesBuf = null;

        /// <summary>
        /// These filter contexts live inside the graph, so freeing the graph also frees them, but
        /// these fields are not cleared.
        /// </summary>
        public AVFilterContext* InFilterCtx = null;
        public AVFilterContext* OutFilterCtx = null;
        public AVFilterContext* HWUploadCtx = null;

        public FFmpegFilterGraphManager() { }

        protected virtual unsafe void Dispose(bool disposing)
        {
            // If filters were ever added, free the graph automatically
            if (filterGraph != null)
            {
                if (framesBuf != null)
                {
                    // av_buffer_unref takes a pointer to a pointer, so a local copy is passed and
                    // the field is then nulled, which makes a repeated Dispose do nothing.
                    AVBufferRef* frames = framesBuf;
                    ffmpeg.av_buffer_unref(&frames);
                    framesBuf = null;
                }
                if (deviceBuf != null)
                {
                    AVBufferRef* device = deviceBuf;
                    ffmpeg.av_buffer_unref(&device);
                    deviceBuf = null;
                }
                AVFilterGraph* graph = filterGraph;
                ffmpeg.avfilter_graph_free(&graph);
                filterGraph = null;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Everything is already released, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        }

        ~FFmpegFilterGraphManager()
        {
            Dispose(disposing: false);
        }
    }
}
