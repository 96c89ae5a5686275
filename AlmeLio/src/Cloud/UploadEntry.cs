/*
 * Holds one queued upload and its retry state; after creation only Attempt, NextDue, LastError and
 * CheckConfiguration can change.
 */
using System;

namespace AlmeLio.Cloud
{
    public sealed class UploadEntry
    {
        public string Provider { get; init; } = "";
        public string SourceFilename { get; init; } = "";
        public string DestinationPath { get; init; } = "";
        public string DestinationFilename { get; init; } = "";
        public DateTimeOffset EnqueuedAt { get; init; } = DateTimeOffset.UtcNow;
        public int Attempt { get; set; } = 0;
        public DateTimeOffset NextDue { get; set; } = DateTimeOffset.MinValue;
        public string? LastError { get; set; }
        /// <summary>
        /// Example: Provider "s3" and source "C:\clip.mp4" give "s3|C:\clip.mp4".
        /// </summary>
        public string Key => Provider + "|" + SourceFilename;

        public bool CheckConfiguration { get; set; } = true;
    }
}
