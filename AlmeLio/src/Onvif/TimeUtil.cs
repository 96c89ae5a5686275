/*
 * Checks whether more than interval milliseconds have passed since an earlier
 * Environment.TickCount snapshot.
 */
using System;

namespace AlmeLio.Onvif
{
    public static class TimeUtil
    {
        public static bool IsTimeOver(int previousTicks, int interval)
        {
            // wrap‑proof for ~49‑day wrap
            return (uint)(Environment.TickCount - previousTicks) > (uint)interval;
        }
    }
}
