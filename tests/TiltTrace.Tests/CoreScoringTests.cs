/*
 * Covers the two composure engines and the controller aggregator. CalmWin builds a five-minute
 * steady winning session that is compared with the tilted session from TestData. Copies of it have
 * their events, heart rate or outcome changed to reach each branch of ComposureEngine, and one is
 * read live over a trailing window. The ComposureEngineV2 tests check that close triggers merge
 * into one moment and how a session without pressure is rated. The last test traces new button
 * presses and averages through one-second buckets.
 */
using TiltTrace.Core;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class CoreScoringTests
{
    private static SessionData CalmWin()
    {
        var session = new SessionData { Outcome = MatchOutcome.Win, EndedAtUtc = DateTimeOffset.UtcNow };
        var id = session.SessionId;
        // 301 one-second steps from 0 to 300 s. Heart rate cycles 70, 71, 72, and button mask
        // 0x1000 is held on every third second.
        for (var t = 0; t <= 300; t++)
        {
            session.HeartRateSamples.Add(Hr(id, t, 70 + t % 3));
            session.ControllerSamples.Add(Pad(id, t, 1.0, buttons: (ushort)(t % 3 == 0 ? 0x1000 : 0)));
        }
        // Only these three events, none of them a concession.
        foreach (var (type, t) in new[] { ("Shot", 30.0), ("Save", 90.0), ("GoalScored", 150.0) })
            session.GameEvents.Add(Event(id, type, t));
        return session;
    }

    [Fact]
    public void ComposureEngine_scores_a_calm_win_above_a_tilted_defeat_from_every_factor()
    {
        var engine = new ComposureEngine();
        var calm = engine.Calculate(CalmWin());
        var tiltedSession = TiltedSession();
        tiltedSession.Outcome = MatchOutcome.Defeat;
        tiltedSession.EndedAtUtc = DateTimeOffset.UtcNow;
        var tilted = engine.Calculate(tiltedSession);

        // The asserted order is the order in which the engine emits its factors.
        Assert.Equal(["HeartRateSteadiness", "SpikeControl", "InputSmoothness", "ButtonControl", "Execution", "Outcome"], calm.Factors.Select(f => f.Name));
        Assert.Equal(1.0, calm.Factors.Single(f => f.Name == "Outcome").Value);
        Assert.Equal(0.0, tilted.Factors.Single(f => f.Name == "Outcome").Value);
        Assert.Equal(0.0, tilted.Factors.Single(f => f.Name == "Execution").Value);
        Assert.Contains("1 heart-rate spike", tilted.Factors.Single(f => f.Name == "SpikeControl").Detail);
        Assert.True(calm.Score > tilted.Score + 20, $"calm {calm.Score} vs tilted {tilted.Score}");
        Assert.Equal(ComposureEngine.Version, calm.AlgorithmVersion);
    }

    [Fact]
    public void ComposureEngine_live_reads_only_the_trailing_window_and_no_outcome()
    {
        var session = CalmWin();
        // A concession at 10 s, long before the window that ends at 200 s.
        session.GameEvents.Add(Event(session.SessionId, "GoalConceded", 10));

        var live = new ComposureEngine().CalculateLive(session, 200);

        var execution = live.Factors.Single(f => f.Name == "Execution");
        // The early concession falls outside the trailing window, so Execution keeps its best
        // value.
        Assert.Equal(1.0, execution.Value);
        Assert.Equal(0.20, execution.Weight);
        // The live read carries no Outcome factor.
        Assert.DoesNotContain(live.Factors, f => f.Name == "Outcome");
    }

    [Fact]
    public void ComposureEngine_branches_without_data_without_heart_rate_and_when_aborted()
    {
        var engine = new ComposureEngine();
        var empty = engine.Calculate(new SessionData());
        // With nothing recorded, the score is 50, the band says "Not enough data" and confidence
        // is zero.
        Assert.Equal((50, "Not enough data", 0.0), (empty.Score, empty.Band, empty.Confidence));

        var handsOnly = CalmWin();
        handsOnly.HeartRateSamples.Clear();
        var blind = engine.Calculate(handsOnly);
        // Without heart rate, confidence is held at 0.75 or below, and the explanation names
        // controller input as its source.
        Assert.True(blind.Confidence <= 0.75);
        Assert.Contains("controller input", blind.Explanation);

        var aborted = CalmWin();
        aborted.Outcome = MatchOutcome.Aborted;
        // An aborted match gets no Outcome factor.
        Assert.DoesNotContain(engine.Calculate(aborted).Factors, f => f.Name == "Outcome");
    }

    [Fact]
    public void ComposureEngineV2_merges_close_triggers_into_one_moment_and_names_the_worst()
    {
        var session = TiltedSession();
        // A shot 1.5 s after the 60 s concession. It joins that moment instead of starting a new
        // one, leaving two moments.
        session.GameEvents.Add(Event(session.SessionId, "Shot", 61.5));

        var profile = new ComposureEngineV2().Calculate(session);

        var first = profile.Moments[0];
        Assert.Equal(2, profile.Moments.Count);
        Assert.Equal(("GoalConceded", 60.0), (first.TriggerType, first.ElapsedSeconds));
        Assert.Equal(25, first.HeartRateDelta);
        // A null reset time goes with the explanation's "never fully settled" wording checked
        // below.
        Assert.Null(first.ResetSeconds);
        Assert.Equal("conceded", first.FollowThrough);
        Assert.Same(first, profile.WorstMoment);
        // 60 s elapsed is written as 1:00.
        Assert.Contains("Your worst was GoalConceded at 1:00, +25 BPM, and you never fully settled after it.", profile.Explanation);
        Assert.InRange(profile.Score, 0, 100);
        Assert.Equal(ComposureEngineV2.Version, profile.ToScore().AlgorithmVersion);
    }

    [Fact]
    public void ComposureEngineV2_without_pressure_moments_gives_a_capped_steadiness_read()
    {
        var session = CalmWin();
        session.GameEvents.Clear();

        var profile = new ComposureEngineV2().Calculate(session);

        Assert.Empty(profile.Moments);
        // With no pressure moments, confidence stays at 0.45 or below.
        Assert.True(profile.Confidence <= 0.45);
        Assert.Contains("Nothing in this span put you under pressure", profile.Explanation);
        Assert.Equal("Ice", profile.Archetype);

        // Late in a long match the live read sees only its window: a racing first half does not
        // pull down a calm last two minutes.
        var longMatch = new SessionData();
        // 150 BPM for the first 900 s, then 70 BPM up to 1800 s.
        for (var t = 0; t <= 1800; t++) longMatch.HeartRateSamples.Add(Hr(longMatch.SessionId, t, t < 900 ? 150 : 70));
        var live = new ComposureEngineV2().CalculateLive(longMatch, 1800);
        // The trailing window ending at 1800 s holds only 70 BPM samples, so the live score
        // reaches the maximum.
        Assert.Equal(100, live.Score);
        Assert.Contains("averaged 70 BPM", live.Factors.Single().Detail);
    }

    [Fact]
    public void ControllerAggregator_counts_new_presses_per_second_and_averages_speeds()
    {
        var id = Guid.NewGuid();
        // The samples are given out of time order. The one at −0.5 s lands in bucket −1, those at
        // 0.0, 0.5 and 0.9 s in bucket 0, and the one at 1.2 s in bucket 1, so buckets are keyed
        // by the floored second.
        var buckets = ControllerAggregator.Aggregate([
            Pad(id, 0.0, 1, 0.2, 0x1000), Pad(id, 0.5, 3, 0.4, 0x1000), Pad(id, 0.9, 2, 0.6, 0x3000),
            Pad(id, 1.2, 4, 0.0, 0x3000), Pad(id, -0.5, 0, 0, 0)]);

        Assert.Equal([-1.0, 0.0, 1.0], buckets.Select(b => b.SessionElapsedSeconds));
        // Bucket −1 holds only an empty mask. In bucket 0, 0x1000 appears first and 0x2000 is
        // added at 0.9 s, which makes two new presses.
        Assert.Equal([0, 2, 2], buckets.Select(b => b.ButtonPressesCount));
        // The mean of the three stick speeds in bucket 0: (1 + 3 + 2) / 3 = 2.
        Assert.Equal(2.0, buckets[1].AvgLeftStickSpeed, 6);
        // Weighs the average speed 2 by 0.55, the 0.4 mean of the samples' next argument by 0.25,
        // and the 2 presses over 8 by 0.20: 1.1 + 0.1 + 0.05 = 1.25.
        Assert.Equal(0.55 * 2 + 0.25 * 0.4 + 0.20 * 2 / 8.0, buckets[1].FranticnessIndex, 6);
    }
}
