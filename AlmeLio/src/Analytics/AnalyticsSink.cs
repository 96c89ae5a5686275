using System;
using AlmeLio.Utilities;

namespace AlmeLio.Analytics;

/// <summary>
/// The one door every analytics event passes through: everything downstream is an
/// <b>observer</b> of it, never a producer that the video path depends on.
///
/// This is called on detection and frame-delivery threads, so if the sink itself faults,
/// the caller never finds out. That is the contract analytics owes the rest of the system.
/// </summary>
public static class AnalyticsSink
{
    /// <summary>
    /// Emit an already-constructed event. The caller fills in whatever it knows: the
    /// detector knows label, rect and confidence; the tracker knows identity and zone.
    ///
    /// Everything here is wrapped, so a new call site cannot forget to isolate and
    /// analytics cannot break what it observes.
    ///
    /// The <see cref="AlmeLio.Objects.Camera"/> parameter says <i>which</i> camera the
    /// event concerns without putting a <c>Camera</c> on <see cref="AnalyticsEvent"/>.
    /// Pass null when there genuinely is no camera.
    /// </summary>
    public static void Emit(AnalyticsEvent e, AlmeLio.Objects.Camera? camera)
    {
        // A null event is dropped silently rather than thrown, in keeping with the rule that
        // emitting never faults the caller.
        if (e == null)
        {
            return;
        }

        try
        {
            Logger.LogDebug($"Analytics: {e}", camera, "Emit");
            // Storage is queued before counters and alerts, so a throw from a later observer still
            // leaves the event recorded.
            AnalyticsStore.Instance.Enqueue(e);

            // Live counts move on line crossings only, so an object milling inside a
            // zone does not move the count.
            if (e.Type == AnalyticsEventType.LineCrossed)
            {
                AnalyticsCounters.OnCrossing(e);
            }

            // Every event type reaches alerts, not just line crossings.
            AnalyticsAlerts.OnEvent(e);
        }
        catch
        {
            // Fail-secure: a broken observer must not propagate into the video path.
        }
    }
}
