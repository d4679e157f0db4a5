/*
 * Round-trips sessions through SqliteSessionStore, each test on a new database file. A session is
 * begun, its events, heart rate samples and controller buckets are appended, and it is finalized
 * with a summary, then listed and loaded back. Other tests cover recovery of a session never
 * finalized, an empty store, and the fixture demo. A store must be initialized before use, which
 * OpenAsync does.
 */
using TiltTrace.Core;
using TiltTrace.Infrastructure;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class SessionStoreTests
{
    /// <summary>
    /// Passing a path lets a test open a second store on the same file, standing in for a restart.
    /// </summary>
    private static async Task<SqliteSessionStore> OpenAsync(string? path = null)
    {
        var store = new SqliteSessionStore(Log(), path ?? Path.Combine(TempFolder(), "sessions.db"));
        await store.InitializeAsync();
        return store;
    }

    [Fact]
    public async Task A_recorded_session_is_listed_and_loads_back_whole()
    {
        var store = await OpenAsync();
        var session = TiltedSession();
        session.Outcome = MatchOutcome.Defeat;
        session.FinalScoreOpponent = 2;
        session.EndedAtUtc = session.StartedAtUtc.AddSeconds(120);
        await store.BeginSessionAsync(session);
        // Appended out of order, as sources on different threads may deliver them.
        foreach (var item in session.GameEvents.AsEnumerable().Reverse()) await store.AppendGameEventAsync(item);
        foreach (var item in session.HeartRateSamples) await store.AppendHeartRateAsync(item);
        // Controller input is stored only as aggregated buckets keyed by session id, never as raw
        // samples.
        foreach (var bucket in ControllerAggregator.Aggregate(session.ControllerSamples)) await store.AppendControllerBucketAsync(session.SessionId, bucket);
        var summary = new AnalyticsEngine().Calculate(session);
        await store.FinalizeAsync(session, summary);

        var listed = Assert.Single(await store.GetRecentAsync(8));
        var loaded = (await store.LoadAsync(session.SessionId))!;

        // The listed summary must match the computed one field for field. Its derived windows are
        // compared separately as sequences.
        Assert.Equal(summary.ToString(), listed.ToString());
        Assert.Equal(summary.DerivedWindows, listed.DerivedWindows);
        // DerivedWindows is emptied on both sides because record equality would compare the
        // collection by reference.
        Assert.Equal(summary with { DerivedWindows = [] }, loaded.Summary! with { DerivedWindows = [] });
        Assert.Equal((MatchOutcome.Defeat, 0, 2, session.StartedAtUtc, session.EndedAtUtc), (loaded.Outcome, loaded.FinalScoreLocal, loaded.FinalScoreOpponent, loaded.StartedAtUtc, loaded.EndedAtUtc));
        // The events were appended in reverse order, so matching here means the store returns them
        // in time order.
        Assert.Equal(session.GameEvents, loaded.GameEvents);
        Assert.Equal(session.HeartRateSamples.Select(x => (x.SessionElapsedSeconds, x.Bpm, x.WallClockUtc)), loaded.HeartRateSamples.Select(x => (x.SessionElapsedSeconds, x.Bpm, x.WallClockUtc)));
    }

    [Fact]
    public async Task A_session_left_open_is_recovered_as_aborted_at_its_last_record()
    {
        var path = Path.Combine(TempFolder(), "sessions.db");
        var store = await OpenAsync(path);
        var session = TiltedSession();
        await store.BeginSessionAsync(session);
        // Only sample 30, at 30 s, and the conceded goal at 60 s are written, and the session is
        // never finalized.
        await store.AppendHeartRateAsync(session.HeartRateSamples[30]);
        await store.AppendGameEventAsync(session.GameEvents[0]);

        var reopened = await OpenAsync(path);
        // A second call finds nothing, so recovery closes each open session once.
        Assert.Equal(1, await reopened.RecoverIncompleteAsync());
        Assert.Equal(0, await reopened.RecoverIncompleteAsync());

        var loaded = (await reopened.LoadAsync(session.SessionId))!;
        // The end time comes from the latest record, the event at 60 s, not the heart rate sample
        // at 30 s.
        Assert.Equal((MatchOutcome.Aborted, session.StartedAtUtc.AddSeconds(60)), (loaded.Outcome, loaded.EndedAtUtc));
        // Recovery builds a summary from what was stored, which yields one window triggered by the
        // conceded goal.
        Assert.Equal("GoalConceded", loaded.Summary!.DerivedWindows.Single().TriggerEventType);
        Assert.Equal(session.SessionId, Assert.Single(await reopened.GetRecentAsync(8)).SessionId);
    }

    [Fact]
    public async Task An_empty_store_lists_nothing_and_knows_no_session()
    {
        var store = await OpenAsync();

        Assert.Empty(await store.GetRecentAsync(8));
        Assert.Null(await store.LoadAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task The_demo_runs_from_the_fixtures_through_storage_and_analytics_and_reopens()
    {
        var store = await OpenAsync();

        // As DemoButton_Click runs it.
        var demo = await new FixtureSessionLoader().LoadAsync(FixtureRoot);
        await store.BeginSessionAsync(demo);
        foreach (var item in demo.GameEvents) await store.AppendGameEventAsync(item);
        foreach (var item in demo.HeartRateSamples) await store.AppendHeartRateAsync(item);
        foreach (var item in ControllerAggregator.Aggregate(demo.ControllerSamples)) await store.AppendControllerBucketAsync(demo.SessionId, item);
        var summary = new AnalyticsEngine().Calculate(demo);
        // The summary is set on the session as well as passed to FinalizeAsync.
        demo.Summary = summary;
        await store.FinalizeAsync(demo, summary);

        Assert.Equal(
            ["Shot", "Save", "GoalConceded", "Shot", "GoalScored", "DemolitionConceded", "EpicSave", "DemolitionInflicted", "GoalConceded",
             "GoalScored", "Assist", "Save", "CrossbarHit", "OvertimeBegin", "Shot", "OvertimeGoal", "MatchEnded"],
            demo.GameEvents.Select(e => e.EventType));
        Assert.Contains("\"WinnerTeamNum\":0", demo.GameEvents[^1].PayloadJson);
        // The fixture match is a 3-2 win decided in overtime.
        Assert.Equal((MatchOutcome.Win, 3, 2, true), (summary.MatchOutcome, summary.FinalScoreLocal, summary.FinalScoreOpponent, summary.IsOvertime));
        Assert.Equal(9, summary.DerivedWindows.Count);
        Assert.Equal(1, summary.ChokeWindowsDetected);
        Assert.InRange(summary.LargestHrSpike, 15, 30);
        // The fixtures hold 361 heart rate samples but 360 controller samples.
        Assert.Equal(361, demo.HeartRateSamples.Count);
        Assert.Equal(360, demo.ControllerSamples.Count);

        Assert.Equal(demo.SessionId, Assert.Single(await store.GetRecentAsync(8)).SessionId);
        var reopened = (await store.LoadAsync(demo.SessionId))!;
        Assert.Equal(demo.GameEvents, reopened.GameEvents);
        // After reopening, the stored summary must match the computed one when compared as text.
        Assert.Equal(summary.ToString(), reopened.Summary!.ToString());
    }
}
