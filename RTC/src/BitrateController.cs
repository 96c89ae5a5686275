using System;
using System.Collections.Generic;
using SIPSorceryMedia.Abstractions;
using SIPSorcery.Net;

namespace RTC;
#pragma warning disable CS1591

/// <summary>
/// Bitrate controller configuration parameters
/// </summary>
public class BitrateControllerConfig
{
    // Jitter thresholds (microseconds)
    // Network condition reference:
    // <20ms: Excellent real-time performance (typical LAN environment)
    // 20-50ms: Good network (typical good WAN connection)
    // 50-100ms: Fair network (may need to reduce quality)
    // 100-200ms: Poor network (needs obvious quality reduction)
    // >200ms: Critical network condition (needs emergency processing)
    private double m_lowJitterThreshold = 20_000;    // 20ms - network quality is fine
    private double m_moderateJitterThreshold = 50_000; // 50ms - moderate network fluctuation
    private double m_highJitterThreshold = 100_000;   // 100ms - network congestion
    private double m_criticalJitterThreshold = 200_000; // 200ms - severe network congestion
    /// <summary>
    /// Rolling jitter is compared with &gt;=, so a value equal to a threshold lands in the worse
    /// band. Units are the same as the TWCC arrival deltas.
    /// </summary>
    public double LowJitterThreshold { get => m_lowJitterThreshold; }
    public double ModerateJitterThreshold { get => m_moderateJitterThreshold; }
    public double HighJitterThreshold { get => m_highJitterThreshold; }
    public double CriticalJitterThreshold { get => m_criticalJitterThreshold; }
    
    // Loss rate thresholds
    // Loss rate reference:
    // <1%: Network very stable (industry standard quality experience)
    // 1-3%: Slight loss (barely perceptible to users)
    // 3-8%: Moderate loss (may cause occasional freezing)
    // 8-15%: Serious loss (clear quality degradation)
    // >15%: Severe loss (poor real-time communication)
    private double m_lowLossThreshold = 0.01;        // 1% - network is stable
    private double m_moderateLossThreshold = 0.03;   // 3% - moderate network loss
    private double m_highLossThreshold = 0.08;       // 8% - severe network loss
    private double m_criticalLossThreshold = 0.15;   // 15% - critical
    /// <summary>
    /// Loss thresholds are fractions of packets in one update interval (0.01 = 1%), not
    /// percentages.
    /// </summary>
    public double LowLossThreshold { get => m_lowLossThreshold; }
    public double ModerateLossThreshold { get => m_moderateLossThreshold; }
    public double HighLossThreshold { get => m_highLossThreshold; }
    public double CriticalLossThreshold { get => m_criticalLossThreshold; }

    // Smoothing factor (alternatively, Alpha = 2 / (N + 1), where N is the window size)
    // Smoothing factor trade-off considerations:
    // 0.1-0.3: Smoothing, slow response, suitable for highly stable networks
    // 0.3-0.6: Balanced mode, suitable for most scenarios
    // 0.6-0.8: Quick response, suitable for congested networks
    // 0.8-1.0: Very responsive, may be too sensitive to network fluctuations
    private double m_alpha = 0.6;
    /// <summary>
    /// Alpha weights the newest interval. At 0.6 the previous rolling value keeps 40%, so a single
    /// bad interval shows up strongly at once.
    /// </summary>
    public double Alpha { get => m_alpha; }

    // Feedback processing interval
    private int m_updateIntervalMs = 1000;           // TWCC feedback every 1 second, balancing responsiveness and overhead
    /// <summary>
    /// This is the minimum gap between control updates. It is only checked when feedback arrives,
    /// so the real gap can be longer.
    /// </summary>
    public int UpdateIntervalMs { get => m_updateIntervalMs; }

    // Historical data window - used for trend analysis
    private int m_trendAnalysisWindow = 5;          // 5 feedback cycles for trend analysis
    public int TrendAnalysisWindow { get => m_trendAnalysisWindow; }

    // Stability detection parameters
    private int m_stabilityRequiredIntervals = 3;    // 3 consecutive stable intervals before increasing bandwidth
    public int StabilityRequiredIntervals { get => m_stabilityRequiredIntervals; }

    // Bandwidth adjustment parameters
    private double m_gentleIncreaseRate = 100_000;   // Gentle bandwidth increase rate: 100 kbps
    private double m_moderateIncreaseRate = 250_000; // Moderate bandwidth increase rate: 250 kbps
    private double m_aggressiveIncreaseRate = 500_000; // Aggressive bandwidth increase rate: 500 kbps
    public double GentleIncreaseRate { get => m_gentleIncreaseRate; }
    public double ModerateIncreaseRate { get => m_moderateIncreaseRate; }
    public double AggressiveIncreaseRate { get => m_aggressiveIncreaseRate; }

    // Probe testing parameters
    private double m_probeMinIntervalSeconds = 999999;  // Minimum interval between forward probe tests, probing disabled by default, forward probe bandwidth adjustment is very risky
    private double m_probeTimeoutSeconds = 5.0;      // Timeout for probe testing, exit probe mode if network condition doesn't deteriorate within 5 seconds
    private double m_probeSuccessMinDurationSeconds = 2.0; // Minimum duration for probe success, exit probe mode if network condition doesn't deteriorate within 2 seconds
    private int m_maxProbeFailures = 0;                 // Maximum number of probe failures, 0 means no probing will be performed
    public double ProbeMinIntervalSeconds { get => m_probeMinIntervalSeconds; }
    public double ProbeTimeoutSeconds { get => m_probeTimeoutSeconds; }
    public double ProbeSuccessMinDurationSeconds { get => m_probeSuccessMinDurationSeconds; }
    public int MaxProbeFailures { get => m_maxProbeFailures; }

    // Flow control parameters
    private int m_maxConsecutiveCounter = 1000; // Maximum count for good or stable periods for quick reaction
    private bool m_conservativeMode = false;    // Conservative mode, reduces bandwidth adjustment frequency
    public int MaxConsecutiveCounter { get => m_maxConsecutiveCounter; }
    public bool ConservativeMode { get => m_conservativeMode; }   
}

/// <summary>
/// Bitrate update event arguments.
/// </summary>
public class BitrateUpdateEventArgs : EventArgs
{
    private readonly string m_networkState = null;
    private readonly string m_reason;
    /// <summary>
    /// New bitrate after adjustment (in bits per second).
    /// </summary>
    public int Bitrate { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="BitrateUpdateEventArgs"/> class.
    /// </summary>
    /// <param name="bitrate">The new bitrate (in bits per second).</param>
    public BitrateUpdateEventArgs(double bitrate, string networkState, string reason = "")
    {
        // Math.Round rounds halves to even before the cast. The bitrate stays far below int range
        // because it is clamped to the maximum.
        Bitrate = (int)Math.Round(bitrate);
        m_networkState = networkState;
        m_reason = reason;
    }
}

/// <summary>
/// Represents an advanced TWCC (Transport-wide Congestion Control) bitrate controller.
/// Adjusts the video bitrate based on network conditions using multi-factor analysis including jitter, loss rate, 
/// and network trends to provide intelligent adaptive control.
/// </summary>
public class AdvancedTWCCBitrateController
{
    #region Nested Types
    /// <summary>
    /// Later members count as worse: HandleProbeMode compares states with &lt; and &gt;=, so the
    /// order Excellent, Good, Fair, Poor, Critical must be kept.
    /// </summary>
    private enum NetworkState
    {
        Unknown,
        Excellent,    // Excellent network condition
        Good,         // Good network condition
        Fair,         // Fair network condition (warrants caution)
        Poor,         // Poor network condition
        Critical      // Critical condition, must react immediately
    }

    private enum NetworkTrend
    {
        Improving,    // Improving
        Stable,       // Stable
        Degrading     // Degrading
    }

    private enum BitrateAction
    {
        HoldSteady,         // Keep bitrate steady
        GentleIncrease,     // Gentle increase
        ModerateIncrease,   // Moderate increase
        AggressiveIncrease, // Aggressive increase
        ProbeIncrease,      // Probe for bandwidth
        GentleDecrease,     // Gentle decrease
        ModerateDecrease,   // Moderate decrease
        AggressiveDecrease, // Aggressive decrease
        EmergencyDecrease   // Emergency decrease
    }
    #endregion

    #region Private Fields
    /// <summary>
    /// Thread synchronization lock.
    /// </summary>
    private readonly System.Threading.Lock m_lock = new System.Threading.Lock();
    /// <summary>
    /// Minimum bitrate value (in bits per second).
    /// </summary>
    private readonly double m_minBitrate = 60_000;
    private double m_maxBitrate;               // Maximum bitrate, unit: bps
    private double m_currentBitrate;
    private bool m_inited = false;
    /// <summary>
    /// Controller configuration.
    /// </summary>
    private readonly BitrateControllerConfig m_config;
    
    // Feedback statistics
    // Jitter and loss rate calculation related
    private bool m_isFirstFeedback = true;         // First feedback flag
    private double m_rollingAvgJitter = 0;         // Rolling average jitter value
    private double m_rollingLossRate = 0;          // Rolling loss rate
    private long m_lastDelta = -1;                 // Last received packet delta, -1 when unknown

    private DateTime m_lastUpdateTime;
    private int m_accumReceivedCount = 0;
    private int m_accumLostCount = 0;
    private double m_accumJitterSum = 0;

    // Historical trend data
    private readonly Queue<double> m_jitterHistory = new();
    private readonly Queue<double> m_lossHistory = new();

    // Network state management
    private NetworkState m_currentNetworkState = NetworkState.Unknown;
    private NetworkTrend m_jitterTrend = NetworkTrend.Stable;
    private NetworkTrend m_lossTrend = NetworkTrend.Stable;

    // Increase strategy control
    private int m_consecutiveStableIntervals = 0;  // Consecutive stable intervals
    private int m_consecutiveGoodIntervals = 0;    // Consecutive good intervals
    private int m_consecutiveBadIntervals = 0;     // Consecutive bad intervals

    // Probe testing state
    private bool m_inProbeMode = false;
    private DateTime m_lastProbeTime = DateTime.MinValue;
    private DateTime m_probeStartTime = DateTime.MinValue;
    private double m_preProbeRate = 0;
    private int m_probeFailureCount = 0;
    #endregion


    #region Initialization and Configuration Methods

    /// <summary>
    /// Initializes a new instance of the <see cref="AdvancedTWCCBitrateController"/> class.
    /// </summary>
    public AdvancedTWCCBitrateController(BitrateControllerConfig config = null)
    {
        // A null config falls back to the defaults. The config has no setters, so the defaults are
        // the only values.
        m_config = config ?? new BitrateControllerConfig();
        // The first interval counts from construction, so the first feedback can trigger an update
        // at once if the controller was created over a second earlier.
        m_lastUpdateTime = DateTime.UtcNow;
    }
    /// <summary>
    /// Calculates the maximum bitrate based on the provided width, height, and frame rate.
    /// </summary>
    /// <param name="width">The width of the video frame.</param>
    /// <param name="height">The height of the video frame.</param>
    /// <param name="framerate">The frame rate of the video.</param>
    /// <param name="codec">The video codec.</param>
    public void CalculateMaxBitrate(int width, int height, int framerate, VideoCodecsEnum codec)
    {
        // This shares the lock with ProcessFeedback, so it can be called again mid-call, e.g. on a
        // resolution change, without tearing an update.
        using (m_lock.EnterScope())
        {
        // Calculate bitrate based on resolution
            int bitrateRatio = 0;       // kbps/frame/frame rate, unit: kbps
            
            // Select the appropriate coefficient according to video codec
            if ((int)codec == 9)//H.264
            {
                // Coefficients for H264, unit: kbps/frame/frame rate
                if (width*height <= 352*288)
                    bitrateRatio = 13;
                else if (width*height <= 640*480)
                    bitrateRatio = 35;
                else if (width*height <= 1280*720)
                    bitrateRatio = 87;
                else if (width*height <= 1920*1080)
                    bitrateRatio = 173;
                else // 3840*2160
                    bitrateRatio = 347;
            }

            // Example: 1280x720 at 30 fps gives 87 * 30 * 1000 = 2,610,000 bps. For any codec
            // other than the one checked above the ratio stays 0. The maximum then becomes 0, and
            // the clamp in ApplyBitrateAction holds the rate at the minimum.
            m_maxBitrate = bitrateRatio * framerate * 1000;
            // Only the first call sets the starting rate. Later calls change only the ceiling, and
            // the current rate is pulled under it at the next applied action.
            if (!m_inited)
            {
                // Starting at a quarter of the ceiling leaves room to climb. Example: 352x288 at
                // 15 fps gives 195,000 max, and a quarter of that (48,750) is raised to the 60,000
                // floor.
                m_currentBitrate = Math.Max(m_minBitrate, m_maxBitrate/4);
                m_inited = true;
            }
        }
        
    }
    #endregion

    #region TWCC Feedback Processing
    /// <summary>
    /// Processes a TWCC feedback packet, parses network conditions and performs multi-dimensional adaptive bitrate adjustment.
    /// </summary>
    /// <param name="feedback">The TWCC feedback observer containing packet feedback information.</param>
    public void ProcessFeedback(RTCPTWCCFeedback feedback)
    {
        if (feedback == null)
            return;
        using (m_lock.EnterScope())
        {
        // Feedback before CalculateMaxBitrate is dropped, not accumulated, so the first interval
        // starts clean once limits exist.
        if (!m_inited)
            return;

        // Analyze received and lost packets
        foreach (var packetStatus in feedback.PacketStatuses)
        {
            switch (packetStatus.Status)
            {
                case TWCCPacketStatusType.NotReceived: // Packet loss
                    m_accumLostCount++;
                    // Reset reference values on loss to avoid calculating jitter across gaps
                    m_lastDelta = -1;
                    break;

                case TWCCPacketStatusType.ReceivedSmallDelta:
                case TWCCPacketStatusType.ReceivedLargeDelta:
                    // Calculate jitter - using normal packet arrival time difference
                    if (packetStatus.Delta.HasValue)
                    {
                        long delta = packetStatus.Delta.Value;
                        // -1 marks "no reference". The first delta after start or after a loss
                        // only sets the reference and adds no jitter.
                        if (m_lastDelta != -1)
                        {
                            // Jitter is the change between consecutive arrival deltas. The cap
                            // keeps each sample at most 50,000, so the interval average never
                            // exceeds 50,000. Jitter alone can therefore reach Fair but never Poor
                            // or Critical; loss must drive those.
                            double interArrivalTime = Math.Abs(delta - m_lastDelta);
                            const double MAX_JITTER = 50_000;  // 50ms maximum jitter limit
                            interArrivalTime = Math.Min(interArrivalTime, MAX_JITTER);
                            m_accumJitterSum += interArrivalTime;
                        }
                        m_lastDelta = delta;
                        // Only received packets that carry a delta are counted, so received
                        // packets without one are left out of both jitter and the loss
                        // denominator.
                        m_accumReceivedCount++;
                    }
                    break;
            }
        }

        // Check if processing interval has been reached
        var now = DateTime.UtcNow;
        var elapsedMs = (now - m_lastUpdateTime).TotalMilliseconds;

        // Feedback between updates only accumulates. Everything since the last update is evaluated
        // together once the interval has passed.
        if (elapsedMs >= m_config.UpdateIntervalMs)
        {
            UpdateBitrateControl(now);
        }
        }
        
    }

    /// <summary>
    /// Updates bitrate control based on accumulated statistical data.
    /// </summary>
    /// <param name="now">Current time</param>
    private void UpdateBitrateControl(DateTime now)
    {
        // Calculate current interval's average jitter
        int n = m_accumReceivedCount;
        int l = m_accumLostCount;
        double sam = m_accumJitterSum;
        // Accumulators are cleared before use so the next interval starts from zero even if a
        // later step throws.
        m_accumReceivedCount = 0;
        m_accumLostCount = 0;
        m_accumJitterSum = 0;
        // The sum has one fewer term than n, because the first packet only sets the reference.
        // Example: deltas 1000, 3000, 2000 give diffs 2000 + 1000 = 3000, divided by n = 3, so
        // 1000. An empty interval yields 0 jitter and 0 loss, which pulls the rolling values
        // toward Excellent.
        double currentJitter = n > 0 ? sam / n : 0.0;

        // Calculate current interval's packet loss rate
        double currentLossRate = (n + l) > 0 ? (double)l / (n + l) : 0.0;

        // The first interval seeds the averages directly. Blending it with the initial zeros would
        // understate early loss and jitter.
        if (m_isFirstFeedback)
        {
            m_rollingAvgJitter = currentJitter;
            m_rollingLossRate = currentLossRate;
            m_isFirstFeedback = false;
        }
        else
        {
            // Update rolling statistics
            m_rollingAvgJitter = (1 - m_config.Alpha) * m_rollingAvgJitter + m_config.Alpha * currentJitter;
            // Example with alpha 0.6: rolling loss 0.10 and an interval with no loss give 0.4 *
            // 0.10 + 0.6 * 0 = 0.04, which is Fair.
            m_rollingLossRate = (1 - m_config.Alpha) * m_rollingLossRate + m_config.Alpha * currentLossRate;
        }

        // Update historical data
        UpdateHistoricalData(currentJitter, currentLossRate);

        // Analyze network condition and trend
        AnalyzeNetworkConditions();

        // Determine bitrate adjustment action
        BitrateAction action = DetermineBitrateAction();

        // Apply bitrate adjustment
        ApplyBitrateAction(action);

        // Update control state
        UpdateControlState();

        // The timestamp is taken before processing, so the next interval is measured from when
        // this one was evaluated.
        m_lastUpdateTime = now;
    }

    /// <summary>
    /// Analyzes current network condition and trend
    /// </summary>
    private void AnalyzeNetworkConditions()
    {
        // Evaluate network condition
        if (m_rollingLossRate >= m_config.CriticalLossThreshold || 
            m_rollingAvgJitter >= m_config.CriticalJitterThreshold)
        {
            // Checks run from worst to best and the first match wins. Either loss or jitter alone
            // can lower the state, but Excellent needs both below their low thresholds.
            m_currentNetworkState = NetworkState.Critical;
        }
        else if (m_rollingLossRate >= m_config.HighLossThreshold || 
                 m_rollingAvgJitter >= m_config.HighJitterThreshold)
        {
            m_currentNetworkState = NetworkState.Poor;
        }
        else if (m_rollingLossRate >= m_config.ModerateLossThreshold || 
                 m_rollingAvgJitter >= m_config.ModerateJitterThreshold)
        {
            m_currentNetworkState = NetworkState.Fair;
        }
        else if (m_rollingLossRate < m_config.LowLossThreshold && 
                 m_rollingAvgJitter < m_config.LowJitterThreshold)
        {
            m_currentNetworkState = NetworkState.Excellent;
        }
        else
        {
            // Good covers loss in [1%, 3%) or jitter in [20ms, 50ms), with neither reaching its
            // moderate threshold.
            m_currentNetworkState = NetworkState.Good;
        }

        // Analyze trends
        m_jitterTrend = AnalyzeTrend(m_jitterHistory);
        m_lossTrend = AnalyzeTrend(m_lossHistory);

        // Handle probe mode
        if (m_inProbeMode)
        {
            // Probe handling runs here, before DetermineBitrateAction. A probe that ends this
            // interval frees the same interval to pick a new action on top of the restored rate.
            HandleProbeMode();
        }
    }

    /// <summary>
    /// Analyzes the trend of historical data
    /// </summary>
    private NetworkTrend AnalyzeTrend(Queue<double> history)
    {
        // With fewer samples than the window the trend is Stable, so the first four updates never
        // block increases on trend grounds.
        if (history.Count < m_config.TrendAnalysisWindow)
            return NetworkTrend.Stable;

        double[] data = history.ToArray();
        int increasingCount = 0;
        int decreasingCount = 0;

        // Equal neighbours count neither way. With a window of 5 there are 4 comparisons, and 434
        // needs more than 2, i.e. at least 3 rises or 3 falls.
        for (int i = 1; i < data.Length; i++)
        {
            if (data[i] > data[i - 1])
                increasingCount++;
            else if (data[i] < data[i - 1])
                decreasingCount++;
        }

        // Determine the trend
        if (increasingCount > (data.Length - 1) / 2)
            return NetworkTrend.Degrading;  // Trend value increasing means network condition deteriorating

        if (decreasingCount > (data.Length - 1) / 2)
            return NetworkTrend.Improving;  // Trend value decreasing means network condition improving

        return NetworkTrend.Stable;
    }

    /// <summary>
    /// Determines the optimal action for bitrate adjustment
    /// </summary>
    private BitrateAction DetermineBitrateAction()
    {
        // Don't take new action when in probe mode
        if (m_inProbeMode)
            return BitrateAction.HoldSteady;

        // Determine bitrate adjustment based on network state
        switch (m_currentNetworkState)
        {
            case NetworkState.Critical:
                return BitrateAction.EmergencyDecrease;

            case NetworkState.Poor:
                return BitrateAction.AggressiveDecrease;

            case NetworkState.Fair:
                return BitrateAction.GentleDecrease;

            case NetworkState.Good:
                return DetermineIncreaseAction();

            case NetworkState.Excellent:
              return DetermineIncreaseAction();
            default:
                return BitrateAction.HoldSteady;
        }
    }

    /// <summary>
    /// Determines the increase action when network is in good or excellent state
    /// </summary>
    private BitrateAction DetermineIncreaseAction()
    {
        // If current bitrate is near max bitrate, maintain steady
        if (m_currentBitrate >= m_maxBitrate * 0.95)
            return BitrateAction.HoldSteady;

        // Conservative mode: only increase when reaching stability threshold
        if (m_config.ConservativeMode)
        {
            // The counter is updated after the action, in UpdateControlState, so it counts earlier
            // intervals only. With a threshold of 3 the first increase comes on the fourth
            // consecutive good interval.
            if (m_consecutiveGoodIntervals < m_config.StabilityRequiredIntervals)
                return BitrateAction.HoldSteady;

            return BitrateAction.GentleIncrease;
        }

        // Not in conservative mode: more aggressive exploration
        // Avoid increase when trend is degrading
        if (m_jitterTrend == NetworkTrend.Degrading || m_lossTrend == NetworkTrend.Degrading)
            return BitrateAction.HoldSteady;

        // Consider probe testing: only try when network is stable for some time
        if (ShouldEnterProbeMode())
            return BitrateAction.ProbeIncrease;

        // Determine whether to use aggressive or moderate increase based on network state
        if (m_currentNetworkState == NetworkState.Excellent)
            return BitrateAction.AggressiveIncrease;

        // Good without conservative mode adds 250 kbps per interval. Excellent adds 500 kbps.
        return BitrateAction.ModerateIncrease;
    }

    /// <summary>
    /// Applies bitrate adjustment action
    /// </summary>
    private void ApplyBitrateAction(BitrateAction action)
    {
        double previousRate = m_currentBitrate;

        switch (action)
        {
            case BitrateAction.GentleIncrease:
                m_currentBitrate += m_config.GentleIncreaseRate;
                break;

            case BitrateAction.ModerateIncrease:
                m_currentBitrate += m_config.ModerateIncreaseRate;
                break;

            case BitrateAction.AggressiveIncrease:
                m_currentBitrate += m_config.AggressiveIncreaseRate;
                break;

            case BitrateAction.ProbeIncrease:
                // Entering first stores the rate from before the increase as the fallback.
                EnterProbeMode();
                m_currentBitrate += m_config.AggressiveIncreaseRate;
                break;

            case BitrateAction.GentleDecrease:
                m_currentBitrate *= 0.95;  // Reduce by 5%
                break;

            case BitrateAction.ModerateDecrease:
                m_currentBitrate *= 0.85;  // Reduce by 15%
                break;

            case BitrateAction.AggressiveDecrease:
                m_currentBitrate *= 0.7;   // Reduce by 30%
                break;

            case BitrateAction.EmergencyDecrease:
                m_currentBitrate *= 0.5;   // Reduce by 50%
                break;
        }

        // Ensure bitrate is within allowed range
        m_currentBitrate = Math.Max(m_minBitrate, Math.Min(m_currentBitrate, m_maxBitrate));

        // If significant change, record and notify
        if (HasSignificantChange(previousRate, m_currentBitrate))
        {
            // Only changes over 2% after clamping notify. Holds and clamped no-op steps stay
            // silent.
            SafeInvokeEvent(
                    m_currentBitrate,
                    m_currentNetworkState.ToString(),
                    action.ToString());
        }
    }

    /// <summary>
    /// Checks if the change is significant
    /// </summary>
    private bool HasSignificantChange(double previous, double current)
    {
        // A zero previous rate counts as significant, which also avoids dividing by zero.
        if (Math.Abs(previous) < double.Epsilon)
            return true;

        // Example: +100 kbps at 6,000,000 is 1.67% and is not reported, while at 1,000,000 it is
        // 10% and is.
        double percentChange = Math.Abs(current - previous) / previous;
        return percentChange > 0.02;  // 2% change is considered significant
    }
    #endregion

    #region Probe handing
    /// <summary>
    /// Updates historical data for trend analysis
    /// </summary>
    private void UpdateHistoricalData(
        double intervalAvgJitter,
        double intervalLossRate
        )
    {
        // Add current data to history record
        m_jitterHistory.Enqueue(intervalAvgJitter);
        m_lossHistory.Enqueue(intervalLossRate);

        // Maintain history record size
        while (m_jitterHistory.Count > m_config.TrendAnalysisWindow)
        {
            // Both queues are always enqueued together, so trimming both by count keeps them the
            // same length and aligned by interval.
            m_jitterHistory.Dequeue();
            m_lossHistory.Dequeue();
        }
    }

    /// <summary>
    /// Handles probe mode state
    /// </summary>
    private void HandleProbeMode()
    {
        var timeInProbe = (DateTime.UtcNow - m_probeStartTime).TotalSeconds;

        // Probe timeout or network degradation
        if (m_currentNetworkState >= NetworkState.Fair || timeInProbe > m_config.ProbeTimeoutSeconds)
        {
            ExitProbeMode(false, "Network degradation or timeout during probe");
            return;
        }

        // Probe success - network condition remains good
        if (timeInProbe >= m_config.ProbeSuccessMinDurationSeconds && m_currentNetworkState < NetworkState.Fair)
        {
            ExitProbeMode(true, "Probe successful");
        }
    }

    /// <summary>
    /// Determines whether to enter probe mode
    /// </summary>
    private bool ShouldEnterProbeMode()
    {
        // Only consider probe when in conservative mode off and have qualified network conditions
        if (m_config.ConservativeMode || m_config.MaxProbeFailures == 0)
            return false;

        // Check if time since last probe is sufficient
        if ((DateTime.UtcNow - m_lastProbeTime).TotalSeconds < m_config.ProbeMinIntervalSeconds)
            return false;

        // Check if failure count exceeds limit
        if (m_probeFailureCount >= m_config.MaxProbeFailures)
            return false;

        // Enter probe mode only after enough good intervals and with headroom below the maximum bitrate
        return m_consecutiveGoodIntervals >= 5 && m_currentBitrate < m_maxBitrate * 0.8;
    }

    /// <summary>
    /// Enters probe mode
    /// </summary>
    private void EnterProbeMode()
    {
        m_inProbeMode = true;
        m_preProbeRate = m_currentBitrate;
        m_probeStartTime = DateTime.UtcNow;
        m_lastProbeTime = m_probeStartTime;
    }

    /// <summary>
    /// Exits probe mode
    /// </summary>
    private void ExitProbeMode(bool successful, string reason = "")
    {
        m_inProbeMode = false;

        if (!successful)
        {
            // Probe failure, increase failure counter
            m_probeFailureCount++;
            // The count stays within MaxProbeFailures. Once it reaches that value
            // ShouldEnterProbeMode refuses, and only a successful probe lowers it.
            m_probeFailureCount = Math.Min(m_probeFailureCount, m_config.MaxProbeFailures);

            // Fallback to pre-probe rate
            m_currentBitrate = m_preProbeRate;

            // A failed probe always notifies, even if the fallback differs by less than 2%. The
            // fallback is clamped by the action applied in the same update.
            SafeInvokeEvent(
                    m_currentBitrate,
                    m_currentNetworkState.ToString(),
                    "Probe failed: " + reason);
            return;
        }
        else
        { 
            // Probe success, reduce failure counter
            m_probeFailureCount--;
            // Success never drives the count below zero.
            m_probeFailureCount = Math.Max(0, m_probeFailureCount);
        }
    }
    #endregion

    #region Control States
    /// <summary>
    /// Updates controller internal state
    /// </summary>
    private void UpdateControlState()
    {
        // Update consecutive good/bad interval counters
        if (m_currentNetworkState == NetworkState.Excellent || m_currentNetworkState == NetworkState.Good)
        {
            // The cap keeps long good runs from growing without bound.
            m_consecutiveGoodIntervals = Math.Min(m_consecutiveGoodIntervals + 1, m_config.MaxConsecutiveCounter);
            m_consecutiveBadIntervals = 0;
        }
        else
        {
            m_consecutiveGoodIntervals = 0;
            m_consecutiveBadIntervals = Math.Min(m_consecutiveBadIntervals + 1, m_config.MaxConsecutiveCounter);
        }

        // Check state stability (consecutive stable trend)
        if (m_jitterTrend == NetworkTrend.Stable && m_lossTrend == NetworkTrend.Stable)
        {
            m_consecutiveStableIntervals = Math.Min(m_consecutiveStableIntervals + 1, m_config.MaxConsecutiveCounter);
        }
        else
        {
            m_consecutiveStableIntervals = 0;
        }
    }

#pragma warning restore CS1591
    #endregion

    #region  Events
    /// <summary>
    /// Occurs when the bitrate is updated due to network adaptation.
    /// Provides the new bitrate, the network state and the reason for adjustment.
    /// </summary>
    public event EventHandler<BitrateUpdateEventArgs> OnBitrateChange;
    /// <summary>
    /// Safely invokes the event handler to prevent exceptions from propagating.
    /// </summary>
    private void SafeInvokeEvent(
            double bitrate,
            string networkState,
            string reason)
    {
        try
        {
            // Handlers run inside the controller lock, so a slow handler delays feedback
            // processing. Any exception is swallowed so an update is never left half done.
            OnBitrateChange?.Invoke(this, new BitrateUpdateEventArgs(bitrate, networkState, reason));
        }
        catch (Exception)
        {
            // suppress any exception that may be thrown by the event handler
        }
    }
    #endregion
}
