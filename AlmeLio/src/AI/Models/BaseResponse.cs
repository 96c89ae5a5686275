/*
 * Status fields inherited by every AI server reply type: success flag, timings, module identity,
 * error text and timestamps.
 */
using System;

namespace AlmeLio.AI.Models
{
    public class BaseResponse
    {
        /// <summary>
        /// Nullable so a reply without the field stays null instead of reading as false.
        /// </summary>
        public bool? success { get; set; }
        public int processMs { get; set; }
        public int inferenceMs { get; set; }
        public string moduleId { get; set; }
        public string moduleName { get; set; }
        public int code { get; set; }
        public string command { get; set; }
        public string executionProvider { get; set; }
        public bool canUseGPU { get; set; }
        /// <summary>
        /// Defaults to UTC construction time in the "R" (RFC 1123) form unless the reply overwrites
        /// it.
        /// </summary>
        public string timestampAgent { get; set; } = DateTime.UtcNow.ToString("R");
        public string error { get; set; }
        public string title { get; set; }
        public string message { get; set; }
        public int analysisRoundTripMs { get; set; }
        public string processedBy { get; set; }
        public string timestampUTC { get; set; }
    }
}
