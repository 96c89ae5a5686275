using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AlmeLio.AI
{
    /// <summary>
    /// Keeps detections steady across frames by carrying recent tracks forward, re-labelling
    /// unknown items and coasting missed objects for up to _maxCoastSeconds.
    /// </summary>
    public class PermanenceTracker<T> where T : ITrackable
    {
        private readonly float _iouThreshold;
        private readonly double _maxCoastSeconds;

        private class TrackRecord
        {
            public T LastKnownGoodItem { get; set; }
            public DateTime LastTrueDetection { get; set; }
            public int HitCount { get; set; }
            public float BaseConfidence { get; set; }
        }

        private List<TrackRecord> _activeTracks = new List<TrackRecord>();

        public PermanenceTracker(float iouThreshold = 0.5f, double maxCoastSeconds = 2.0)
        {
            _iouThreshold = iouThreshold;
            _maxCoastSeconds = maxCoastSeconds;
        }

        /// <summary>
        /// Smooths the current frame by tracking missing items and correcting their identity.
        /// </summary>
        public void SmoothFrame(IList<T> currentItems)
        {
            var now = DateTime.UtcNow;
            var nextTracks = new List<TrackRecord>();
            var matchedTracks = new HashSet<TrackRecord>();
            var seenIdentities = new HashSet<string>();

            // 1. Match current items to tracks
            foreach (var item in currentItems)
            {
                TrackRecord bestMatch = null;
                float bestScore = 0f;

                foreach (var track in _activeTracks)
                {
                    // Skip heavily stale tracks
                    if ((now - track.LastTrueDetection).TotalSeconds > _maxCoastSeconds) continue;
                    if (matchedTracks.Contains(track)) continue;

                    float iou = CalculateIoU(item.BoundingBox, track.LastKnownGoodItem.BoundingBox);

                    // Boost score if identity matches
                    if (!item.IsUnknown && !track.LastKnownGoodItem.IsUnknown && item.Identity == track.LastKnownGoodItem.Identity)
                    {
                        // An identity match scores at least 1, so it always beats a pure IoU match
                        // (IoU never exceeds 1). On a tie, the first track wins because the
                        // comparison is strict.
                        iou = Math.Max(iou, 1.0f);
                    }

                    if (iou > bestScore)
                    {
                        bestScore = iou;
                        bestMatch = track;
                    }
                }

                DateTime lastSeen = now;
                int hits = item.IsUnknown ? 0 : 1;
                float baseConf = item.TrackedConfidence;

                // The threshold is halved, so the default 0.5 accepts any score above 0.25.
                if (bestMatch != null && bestScore > _iouThreshold * 0.5f) // lowered IoU requirement slightly since we might match on identity
                {
                    matchedTracks.Add(bestMatch);
                    hits = bestMatch.HitCount + 1;

                    // If new detection is unknown but tracked is known, and we are sure it's the same object (high IoU)...
                    if (item.IsUnknown && !bestMatch.LastKnownGoodItem.IsUnknown)
                    {
                        // Must have enough consecutive hits to break a known identity lock
                        if (bestMatch.HitCount >= 3)
                        {
                            // Heal it
                            item.Identity = bestMatch.LastKnownGoodItem.Identity;
                            item.IsUnknown = false;
                            
                            // Decay the confidence over the gap
                            double gapSeconds = (now - bestMatch.LastTrueDetection).TotalSeconds;
                            // Confidence scales with the gap and never drops below 10%. For
                            // example, a 1 s gap with a 2 s coast time gives 0.5; a 1.9 s gap
                            // gives 0.1.
                            float decay = (float)Math.Max(0.1, 1.0 - (gapSeconds / _maxCoastSeconds));
                            item.TrackedConfidence = bestMatch.BaseConfidence * decay;

                            // The old detection time is kept, so a healed track keeps ageing and
                            // cannot be refreshed forever by unknown detections alone.
                            lastSeen = bestMatch.LastTrueDetection;
                            baseConf = bestMatch.BaseConfidence;
                        }
                    }
                    // Update track
                    else if (!item.IsUnknown)
                    {
                        baseConf = item.TrackedConfidence; // Use the original AI confidence as base for future decays
                    }
                }

                // Unknown items that were not healed never start or extend a track.
                if (!item.IsUnknown)
                {
                    seenIdentities.Add(item.Identity);
                    nextTracks.Add(new TrackRecord
                    {
                        LastKnownGoodItem = item,
                        LastTrueDetection = lastSeen,
                        HitCount = hits,
                        BaseConfidence = baseConf
                    });
                }
            }

            // 2. Emit ghosts for tracks that didn't match any current item
            foreach (var track in _activeTracks)
            {
                // Skip tracks whose identity was already emitted this frame, so the same identity
                // never appears twice.
                if (!matchedTracks.Contains(track) && !seenIdentities.Contains(track.LastKnownGoodItem.Identity))
                {
                    // Only persist tracks that have been present often enough (e.g. not a single flash-bang frame)
                    if (track.HitCount >= 3)
                    {
                        double secondsSinceSeen = (now - track.LastTrueDetection).TotalSeconds;
                        if (secondsSinceSeen <= _maxCoastSeconds)
                        {
                            // Estimate Ghost Confidence
                            float decay = (float)Math.Max(0, 1.0 - (secondsSinceSeen / _maxCoastSeconds));
                            // This changes the stored item itself, which is the same object that
                            // is emitted as the ghost.
                            track.LastKnownGoodItem.TrackedConfidence = track.BaseConfidence * decay;

                            if (track.LastKnownGoodItem.TrackedConfidence > 0.1f)
                            {
                                nextTracks.Add(track);
                                
                                // Add ghost to output list
                                currentItems.Add(track.LastKnownGoodItem);
                            }
                        }
                    }
                }
            }

            // Tracks that were not matched and are not ghosting are dropped here, including those
            // with fewer than 3 hits.
            _activeTracks = nextTracks;
        }

        private float CalculateIoU(Rectangle boxA, Rectangle boxB)
        {
            int xA = Math.Max(boxA.Left, boxB.Left);
            int yA = Math.Max(boxA.Top, boxB.Top);
            int xB = Math.Min(boxA.Right, boxB.Right);
            int yB = Math.Min(boxA.Bottom, boxB.Bottom);

            int interW = Math.Max(0, xB - xA);
            int interH = Math.Max(0, yB - yA);
            int interArea = interW * interH;

            if (interArea == 0) return 0f;

            int boxAArea = boxA.Width * boxA.Height;
            int boxBArea = boxB.Width * boxB.Height;
            int unionArea = boxAArea + boxBArea - interArea;

            // Guards against empty or negative-size boxes, which would otherwise divide by zero or
            // give a meaningless ratio.
            if (unionArea <= 0) return 0f;

            return (float)interArea / unionArea;
        }
    }
}
