namespace TiltTrace.Core;

/// <summary>
/// Builds the session summary behind every result the window shows: one derived window per
/// pressure event (heart-rate spike, recovery, input disorder and what followed), the tilt score
/// from <see cref="ComposureEngine"/> and the clutch score from <see cref="ComposureEngineV2"/>.
/// </summary>
public sealed class AnalyticsEngine
{
    private const double PreSeconds = 10;
    private const double PeakSeconds = 20;
    private const double MaxHalfLifeSeconds = 60;
    private const double ChokeSpikeBpm = 10;

    private static readonly HashSet<string> Triggers = new(StringComparer.OrdinalIgnoreCase)
    {
        "GoalConceded", "DemolitionConceded", "GoalScored", "OvertimeGoal", "EpicSave", "Save",
    };

    private static readonly HashSet<string> Negative = new(StringComparer.OrdinalIgnoreCase) { "GoalConceded", "DemolitionConceded" };

    public SessionSummary Calculate(SessionData session)
    {
        // Valid BPM is what the composure engines accept: quality above 0, 35 to 240.
        var hr = session.HeartRateSamples.Where(x => x.Quality > 0 && x.Bpm is >= 35 and <= 240).OrderBy(x => x.SessionElapsedSeconds).ToArray();
        var controller = session.ControllerSamples.OrderBy(x => x.SessionElapsedSeconds).ToArray();
        // The resting level stands in for the pre-event heart rate when none was recorded before an event.
        var resting = ComposureEngine.Median(hr.Take(60).Select(x => (double)x.Bpm).ToArray());
        var windows = session.GameEvents.Where(x => Triggers.Contains(x.EventType)).OrderBy(x => x.SessionElapsedSeconds)
            .Select(x => Window(session, x, hr, controller, resting)).ToArray();
        var largest = windows.OrderByDescending(x => x.DeltaHrPeak).FirstOrDefault();

        var summary = new SessionSummary(
            session.SessionId, session.Outcome, session.FinalScoreLocal, session.FinalScoreOpponent, session.IsOvertime,
            TiltScore: 0, ClutchScore: 0,
            PeakHr: hr.Length == 0 ? 0 : hr.Max(x => x.Bpm),
            LargestHrSpike: largest?.DeltaHrPeak ?? 0,
            LargestSpikeTrigger: largest?.TriggerEventType ?? "None",
            AvgRecoveryHalfLifeSec: windows.Length == 0 ? 0 : windows.Average(x => x.RecoveryHalfLifeSeconds),
            ChokeWindowsDetected: windows.Count(x => x.IsChokeWindow),
            KeyInsightText: "", ConfidenceScore: 0, AlgorithmVersion: ComposureEngine.Version,
            DerivedWindows: windows);

        // The composure engine reads the recovery windows from the summary, so it is scored with them in place.
        var composure = new ComposureEngine().Calculate(session, summary);
        return summary with
        {
            TiltScore = 100 - composure.Score,
            ClutchScore = new ComposureEngineV2().Calculate(session).Score,
            KeyInsightText = composure.Explanation,
            ConfidenceScore = composure.Confidence,
            AlgorithmVersion = composure.AlgorithmVersion,
        };
    }

    private static DerivedEventWindow Window(SessionData session, GameEvent trigger, HeartRateSample[] hr, ControllerSample[] controller, double resting)
    {
        var t0 = trigger.SessionElapsedSeconds;
        var before = hr.Where(x => x.SessionElapsedSeconds >= t0 - PreSeconds && x.SessionElapsedSeconds < t0).ToArray();
        var preHr = before.Length > 0 ? before.Average(x => x.Bpm) : resting;
        var peak = hr.Where(x => x.SessionElapsedSeconds >= t0 && x.SessionElapsedSeconds <= t0 + PeakSeconds).MaxBy(x => x.Bpm);
        var peakHr = peak?.Bpm ?? preHr;
        var delta = Math.Max(0, peakHr - preHr);

        // Half-life: how long after the peak the BPM first came back within half the rise of the
        // pre-event level; a rise that never settles within the limit counts as the limit.
        var halfLife = 0.0;
        if (peak is not null && delta > 0)
        {
            var settled = hr.FirstOrDefault(x => x.SessionElapsedSeconds > peak.SessionElapsedSeconds
                && x.SessionElapsedSeconds <= peak.SessionElapsedSeconds + MaxHalfLifeSeconds
                && x.Bpm <= preHr + delta / 2);
            halfLife = settled is null ? MaxHalfLifeSeconds : settled.SessionElapsedSeconds - peak.SessionElapsedSeconds;
        }

        var entropyBefore = StickEntropy(controller.Where(x => x.SessionElapsedSeconds >= t0 - PreSeconds && x.SessionElapsedSeconds < t0));
        var entropyAfter = StickEntropy(controller.Where(x => x.SessionElapsedSeconds >= t0 && x.SessionElapsedSeconds <= t0 + PeakSeconds));
        var outcome = ComposureEngineV2.FollowThrough(session, t0);
        var choke = Negative.Contains(trigger.EventType) && delta >= ChokeSpikeBpm && entropyAfter > entropyBefore && outcome == "conceded";

        return new DerivedEventWindow(Guid.NewGuid(), session.SessionId, trigger.EventId, trigger.EventType, t0,
            preHr, peakHr, delta, peak is null ? 0 : peak.SessionElapsedSeconds - t0, halfLife,
            entropyBefore, entropyAfter, entropyAfter - entropyBefore, choke, outcome);
    }

    /// <summary>Shannon entropy, in bits, of stick speeds binned 2 units wide (speeds of 20 and up share the top bin).</summary>
    private static double StickEntropy(IEnumerable<ControllerSample> samples)
    {
        var bins = samples.GroupBy(x => (int)Math.Min(10, Math.Max(0, x.StickDeflectionVelocity) / 2)).Select(x => x.Count()).ToArray();
        var total = (double)bins.Sum();
        return bins.Sum(count => -(count / total) * Math.Log2(count / total));
    }
}
