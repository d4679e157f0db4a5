/*
 * Builds a SessionData from three JSON files in a fixture folder, read in order: match telemetry
 * events, then heart rate samples, then controller samples. Each telemetry entry moves a
 * ReplayClock forward and goes through a mapper, and only the events it returns are kept. The same
 * clock's OriginUtc then stamps wall-clock times on heart rate samples, so the telemetry must be
 * read first. Outcome, scores, overtime flag and end time are fixed values, not read from the
 * files.
 */
using System.Text.Json;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

/// <summary>
/// Loads the bundled canned-session fixtures (match telemetry, heart rate stream and controller
/// stream) from a fixture folder into a fully populated SessionData, entirely in-process and
/// offline, so the app can be exercised end-to-end without live hardware or a running game.
/// </summary>
public sealed class FixtureSessionLoader
{
    public async Task<SessionData> LoadAsync(string fixtureRoot, CancellationToken cancellationToken = default)
    {
        // Result fields are hardcoded as a 3–2 overtime win, whatever the fixture events say.
        var session = new SessionData
        {
            Outcome = MatchOutcome.Win,
            FinalScoreLocal = 3,
            FinalScoreOpponent = 2,
            IsOvertime = true,
        };

        // --- Game events ---
        var clock = new ReplayClock();
        var mapper = new RocketLeagueEventMapper(playerName: "FixturePlayer", playerId: 0);

        await using (var telemetryStream = File.OpenRead(Path.Combine(fixtureRoot, "rl_match_telemetry.json")))
        {
            using var doc = await JsonDocument.ParseAsync(telemetryStream, cancellationToken: cancellationToken);
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                // Every entry needs SimulatedElapsedSec, Event and Data; GetProperty throws if any
                // is missing, and GetDouble throws if the value is not a number.
                var elapsed = entry.GetProperty("SimulatedElapsedSec").GetDouble();
                clock.AdvanceTo(elapsed);
                var name = entry.GetProperty("Event").GetString() ?? "Unknown";
                // Clone copies the element out of doc, which is disposed when this using block
                // ends, so the data passed to the mapper stays readable afterwards.
                var data = entry.GetProperty("Data").Clone();
                var evt = mapper.Map(new RawGameMessage(name, data, elapsed), session.SessionId, clock);
                // A null result means the mapper produced no event for this message, so it is
                // dropped.
                if (evt is not null)
                {
                    // Overwritten for each kept event, so the session ends up with the last mapped
                    // event's MatchGuid.
                    session.MatchGuid = evt.MatchGuid;
                    session.GameEvents.Add(evt);
                }
            }
        }

        // --- Heart rate stream ---
        await using (var hrStream = File.OpenRead(Path.Combine(fixtureRoot, "heartrate_stream.json")))
        {
            // A file holding the JSON literal null deserializes to null, and the fallback turns
            // that into an empty list.
            var hrFixtures = await JsonSerializer.DeserializeAsync<List<HrFixture>>(hrStream, JsonOptions, cancellationToken)
                             ?? [];
            // Wall-clock time is the clock origin plus elapsed seconds: a sample at 12.5 s lands
            // 12.5 s after OriginUtc. A null RrIntervalsMs becomes an empty array.
            session.HeartRateSamples.AddRange(hrFixtures.Select(x => new HeartRateSample(
                SessionId: session.SessionId,
                SessionElapsedSeconds: x.SessionElapsedSeconds,
                MonotonicTimestampNs: x.MonotonicTimestampNs,
                WallClockUtc: clock.OriginUtc.AddSeconds(x.SessionElapsedSeconds),
                Bpm: x.Bpm,
                RrIntervalsMs: x.RrIntervalsMs ?? [],
                SourceType: "SIMULATOR",
                SensorContact: x.SensorContact,
                Quality: x.Quality)));
        }

        // --- Controller input ---
        await using (var ctrlStream = File.OpenRead(Path.Combine(fixtureRoot, "controller_stream.json")))
        {
            var ctrlFixtures = await JsonSerializer.DeserializeAsync<List<ControllerFixture>>(ctrlStream, JsonOptions, cancellationToken)
                               ?? [];
            session.ControllerSamples.AddRange(ctrlFixtures.Select(x => new ControllerSample(
                SessionId: session.SessionId,
                SessionElapsedSeconds: x.SessionElapsedSeconds,
                MonotonicTimestampNs: x.MonotonicTimestampNs,
                LeftStickX: x.LeftStickX,
                LeftStickY: x.LeftStickY,
                RightStickX: x.RightStickX,
                RightStickY: x.RightStickY,
                LeftTrigger: x.LeftTrigger,
                RightTrigger: x.RightTrigger,
                ButtonsMask: x.ButtonsMask,
                StickDeflectionVelocity: x.StickDeflectionVelocity,
                TriggerActuationVelocity: x.TriggerActuationVelocity)));
        }

        // End time is always 360 s after StartedAtUtc, whatever timestamps the fixtures contain.
        session.EndedAtUtc = session.StartedAtUtc.AddSeconds(360);

        return session;
    }

    /// <summary>
    /// Case-insensitive matching lets lower- or camel-case JSON keys bind to the fixture record
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// JSON keys bind to these parameter names; a key absent from an entry leaves that parameter at
    /// its default, such as Bpm 0.
    /// </summary>
    private sealed record HrFixture(
        double SessionElapsedSeconds,
        long MonotonicTimestampNs,
        int Bpm,
        double[]? RrIntervalsMs,
        bool? SensorContact,
        double Quality);

    private sealed record ControllerFixture(
        double SessionElapsedSeconds,
        long MonotonicTimestampNs,
        float LeftStickX,
        float LeftStickY,
        float RightStickX,
        float RightStickY,
        float LeftTrigger,
        float RightTrigger,
        ushort ButtonsMask,
        double StickDeflectionVelocity,
        double TriggerActuationVelocity);
}
