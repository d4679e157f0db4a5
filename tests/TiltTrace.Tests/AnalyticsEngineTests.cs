/*
 * Checks the pressure windows and summary that AnalyticsEngine builds. The tilted session from
 * TestData gives one choke window and one ordinary window, and an empty session gives neutral
 * values. Two hand-built sessions exercise the fallback to the resting median and the cap on
 * recovery. The first test also ties the summary's tilt score to ComposureEngine when that engine
 * is fed the same summary.
 */
using TiltTrace.Core;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class AnalyticsEngineTests
{
    [Fact]
    public void A_conceded_goal_with_a_spike_and_frantic_input_before_another_concession_is_a_choke_window()
    {
        var session = TiltedSession();

        var summary = new AnalyticsEngine().Calculate(session);

        Assert.Equal(2, summary.DerivedWindows.Count);
        var window = summary.DerivedWindows[0];
        // The window is anchored on the tilted session's first game event, a goal conceded at 60
        // s.
        Assert.Equal(("GoalConceded", 60.0, session.GameEvents[0].EventId), (window.TriggerEventType, window.T0ElapsedSeconds, window.TriggerEventId));
        Assert.Equal((70.0, 95.0, 25.0, 5.0), (window.PreHr, window.PeakHr, window.DeltaHrPeak, window.TimeToPeakSeconds));
        Assert.Equal(6.0, window.RecoveryHalfLifeSeconds);
        // A zero baseline makes the change in input entropy equal its peak, which the assertion
        // that follows checks.
        Assert.Equal(0.0, window.InputEntropyBaseline);
        Assert.True(window.InputEntropyPeak > 1);
        Assert.Equal(window.InputEntropyPeak, window.DeltaInputEntropy);
        Assert.Equal("conceded", window.SubsequentOutcome);
        Assert.True(window.IsChokeWindow);
        Assert.False(summary.DerivedWindows[1].IsChokeWindow);

        Assert.Equal((95, 25.0, "GoalConceded", 1), (summary.PeakHr, summary.LargestHrSpike, summary.LargestSpikeTrigger, summary.ChokeWindowsDetected));
        Assert.Equal(3.0, summary.AvgRecoveryHalfLifeSec);
        Assert.InRange(summary.TiltScore, 0, 100);
        Assert.InRange(summary.ClutchScore, 0, 100);
        Assert.InRange(summary.ConfidenceScore, 0.01, 1);
        // The tilt score is read with the recovery windows in place, which changes it here.
        var composure = new ComposureEngine();
        // Tilt is the inverse of composure read with the windows in place: a composure of 62 would
        // give a tilt score of 38.
        Assert.Equal(100 - composure.Calculate(session, summary).Score, summary.TiltScore);
        Assert.NotEqual(composure.Calculate(session).Score, composure.Calculate(session, summary).Score);
        Assert.Equal(ComposureEngine.Version, summary.AlgorithmVersion);
    }

    [Fact]
    public void An_empty_session_still_gets_a_neutral_summary()
    {
        var session = new SessionData();

        var summary = new AnalyticsEngine().Calculate(session);

        Assert.Empty(summary.DerivedWindows);
        Assert.Equal((0, 0.0, "None", 0.0, 0), (summary.PeakHr, summary.LargestHrSpike, summary.LargestSpikeTrigger, summary.AvgRecoveryHalfLifeSec, summary.ChokeWindowsDetected));
        Assert.Equal((50, 50, MatchOutcome.Aborted), (summary.TiltScore, summary.ClutchScore, summary.MatchOutcome));
        Assert.Equal(session.SessionId, summary.SessionId);
    }

    [Fact]
    public void Windows_fall_back_to_the_resting_median_and_cap_a_recovery_that_never_comes()
    {
        var early = new SessionData();
        // One sample per second from 10 to 100 s at 70 BPM, raised to 90 for seconds 12 to 14.
        for (var t = 10; t <= 100; t++) early.HeartRateSamples.Add(Hr(early.SessionId, t, t is >= 12 and <= 14 ? 90 : 70));
        // An out-of-order reading of 200 BPM with quality 0. The expected peak of 90 shows it is
        // ignored.
        early.HeartRateSamples.Add(Hr(early.SessionId, 11, 200, quality: 0));
        // The event at 5 s comes before every sample, so there is no heart rate before it. The
        // window falls back to the session's resting median of 70.
        early.GameEvents.Add(Event(early.SessionId, "DemolitionConceded", 5));

        var stuck = new SessionData();
        // Heart rate steps from 70 to 100 right after 30 s and never comes back down.
        for (var t = 0; t <= 120; t++) stuck.HeartRateSamples.Add(Hr(stuck.SessionId, t, t <= 30 ? 70 : 100));
        stuck.GameEvents.Add(Event(stuck.SessionId, "GoalConceded", 30));

        var fallback = new AnalyticsEngine().Calculate(early).DerivedWindows.Single();
        var capped = new AnalyticsEngine().Calculate(stuck).DerivedWindows.Single();

        // The peak of 90 is first reached at 12 s, giving 12 − 5 = 7 s to peak. Heart rate is back
        // at 70 at 15 s, 3 s after the peak.
        Assert.Equal((70.0, 90.0, 7.0, 3.0), (fallback.PreHr, fallback.PeakHr, fallback.TimeToPeakSeconds, fallback.RecoveryHalfLifeSeconds));
        // A 30 BPM rise with no return is held at the 60 s cap, and with no later event the
        // follow-up is "quiet".
        Assert.Equal((30.0, 60.0, "quiet"), (capped.DeltaHrPeak, capped.RecoveryHalfLifeSeconds, capped.SubsequentOutcome));
        Assert.False(capped.IsChokeWindow);
    }
}
