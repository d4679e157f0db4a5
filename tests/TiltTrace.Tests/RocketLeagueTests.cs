/*
 * Tests the Rocket League path: mapping raw game messages to GameEvents relative to the local
 * player, the TCP adapter that reads JSON objects from a socket, and the writer for the stats ini
 * file. The mapper test steps a ReplayClock by hand, so elapsed times, nanosecond stamps and wall
 * times can be checked exactly. The adapter tests play the game's side on a loopback listener and
 * poll with WaitFor, because events arrive on another thread.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TiltTrace.Core;
using TiltTrace.Infrastructure;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class RocketLeagueTests
{
    /// <summary>
    /// Me is on team 0 and Rival on team 1. These fragments are spliced into message JSON through
    /// the interpolated raw strings.
    /// </summary>
    private const string Me = """{"Name":"Me","Shortcut":1,"TeamNum":0}""";
    private const string Rival = """{"Name":"Rival","Shortcut":3,"TeamNum":1}""";

    private static RawGameMessage Message(string name, string data) => new(name, JsonDocument.Parse(data).RootElement, 0);

    [Fact]
    public void The_live_mapper_learns_the_player_from_the_target_and_maps_each_message_kind()
    {
        var mapper = new RocketLeagueEventMapper();
        var clock = new ReplayClock();
        var session = Guid.NewGuid();
        // Advances the clock before mapping, then returns only the event type, or null when the
        // message maps to nothing.
        string? Map(double at, string name, string data)
        {
            clock.AdvanceTo(at);
            return mapper.Map(Message(name, data), session, clock)?.EventType;
        }

        // UpdateState produces no event. It teaches the mapper who the local player is through
        // Target and records match m1 at game time 250, not in overtime.
        Assert.Null(Map(1, "UpdateState", $$$"""{"MatchGuid":"m1","Players":[{{{Me}}},{{{Rival}}}],"Game":{"TimeSeconds":250,"bOvertime":false,"bHasTarget":true,"Target":{{{Me}}}}}"""));
        clock.AdvanceTo(12.5);
        var conceded = mapper.Map(Message("GoalScored", $$"""{"MatchGuid":"m1","Scorer":{{Rival}}}"""), session, clock)!;
        Assert.Equal(("GoalConceded", "Rival", 1, "m1", 250, false), (conceded.EventType, conceded.ActorName, conceded.ActorTeam, conceded.MatchGuid, conceded.GameTimeSeconds, conceded.IsOvertime));
        // At 12.5 s the event carries 12,500,000,000 ns and a wall time 12.5 s after the clock
        // origin.
        Assert.Equal((session, 12.5, 12_500_000_000L, clock.OriginUtc.AddSeconds(12.5)), (conceded.SessionId, conceded.SessionElapsedSeconds, conceded.MonotonicTimestampNs, conceded.WallClockUtc));

        // The rival as MainTarget and Me as SecondaryTarget must give DemolitionConceded; swapped,
        // they give DemolitionInflicted.
        Assert.Equal("DemolitionConceded", Map(20, "StatfeedEvent", $$"""{"MatchGuid":"m1","EventName":"Demolish","MainTarget":{{Rival}},"SecondaryTarget":{{Me}}}"""));
        Assert.Equal("DemolitionInflicted", Map(21, "StatfeedEvent", $$"""{"MatchGuid":"m1","EventName":"Demolish","MainTarget":{{Me}},"SecondaryTarget":{{Rival}}}"""));
        // A Save by the rival is dropped, while an EpicSave by Me is kept.
        Assert.Null(Map(22, "StatfeedEvent", $$"""{"MatchGuid":"m1","EventName":"Save","MainTarget":{{Rival}}}"""));
        Assert.Equal("EpicSave", Map(23, "StatfeedEvent", $$"""{"MatchGuid":"m1","EventName":"EpicSave","MainTarget":{{Me}}}"""));
        Assert.Equal("GoalScored", Map(24, "GoalScored", $$"""{"MatchGuid":"m1","Scorer":{{Me}}}"""));
        Assert.Null(Map(25, "BallHit", """{"MatchGuid":"m1"}"""));
        // Only the switch into overtime is reported. The second overtime update gives null but
        // stores game time 5, which the overtime goal later reports.
        Assert.Equal("OvertimeBegin", Map(30, "ClockUpdatedSeconds", """{"MatchGuid":"m1","TimeSeconds":0,"bOvertime":true}"""));
        Assert.Null(Map(31, "ClockUpdatedSeconds", """{"MatchGuid":"m1","TimeSeconds":5,"bOvertime":true}"""));
        Assert.Equal("CrossbarHit", Map(32, "CrossbarHit", """{"MatchGuid":"m1"}"""));

        clock.AdvanceTo(40);
        var overtimeGoal = mapper.Map(Message("GoalScored", $$"""{"MatchGuid":"m1","Scorer":{{Me}}}"""), session, clock)!;
        // A goal after overtime began is renamed OvertimeGoal and keeps the last clock value, 5.
        Assert.Equal(("OvertimeGoal", true, 5), (overtimeGoal.EventType, overtimeGoal.IsOvertime, overtimeGoal.GameTimeSeconds));
        var ended = mapper.Map(Message("MatchEnded", """{ "MatchGuid": "m1", "WinnerTeamNum": 0 }"""), session, clock)!;
        // The spaced input JSON is stored compact.
        Assert.Equal("""{"MatchGuid":"m1","WinnerTeamNum":0}""", ended.PayloadJson);

        // On the second team, the roster makes team 1 the local side.
        var orange = new RocketLeagueEventMapper();
        const string MeOrange = """{"Name":"Me","Shortcut":1,"TeamNum":1}""";
        orange.Map(Message("UpdateState", $$$"""{"Players":[{{{MeOrange}}}],"Game":{"bHasTarget":true,"Target":{{{MeOrange}}}}}"""), session, clock);
        Assert.Equal("GoalScored", orange.Map(Message("GoalScored", $$"""{"Scorer":{{MeOrange}}}"""), session, clock)!.EventType);
        // The scorer has no Shortcut and is on team 0, which the roster made the opposing side, so
        // the goal counts as conceded.
        Assert.Equal("GoalConceded", orange.Map(Message("GoalScored", """{"Scorer":{"Name":"Rival","TeamNum":0}}"""), session, clock)!.EventType);
    }

    [Fact]
    public async Task The_adapter_frames_split_and_joined_messages_from_the_socket_and_skips_a_malformed_one()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        await using var adapter = new RocketLeagueTcpAdapter(Log(), port);
        var events = new ConcurrentQueue<GameEvent>();
        adapter.EventReceived += (_, e) => events.Enqueue(e);
        await adapter.StartAsync(Guid.NewGuid(), new SessionClock(), CancellationToken.None);

        using var game = await listener.AcceptTcpClientAsync();
        var stream = game.GetStream();
        // Three objects are joined with no separators. The first has a "}" inside a string, so
        // framing must track strings. The second has a text TeamNum and is the malformed one. The
        // third gives Data as an encoded JSON string.
        var bytes = Encoding.UTF8.GetBytes(
            $$$"""{"Event":"GoalScored","Data":{"MatchGuid":"m2","Scorer":{{{Rival}}},"Note":"a } in text"}}""" +
            """{"Event":"GoalScored","Data":{"MatchGuid":"m2","Scorer":{"TeamNum":"zero"}}}""" +
            """{"Event":"MatchEnded","Data":"{\"MatchGuid\":\"m2\",\"WinnerTeamNum\":1}"}""");
        // Cutting at byte 40 splits the first object, and the pause makes the reader see a partial
        // object before the rest arrives.
        await stream.WriteAsync(bytes.AsMemory(0, 40));
        await Task.Delay(100);
        await stream.WriteAsync(bytes.AsMemory(40));

        await WaitFor(() => events.Count >= 2);
        Assert.Equal(["GoalConceded", "MatchEnded"], events.Select(e => e.EventType));
        // Skipping the malformed object must not drop the connection.
        Assert.Equal(ConnectionState.Connected, adapter.Status.State);
        listener.Stop();
    }

    [Fact]
    public async Task The_adapter_waits_while_the_game_is_not_running()
    {
        // FreeTcpPort stops its probe listener, so nothing accepts on this port and every connect
        // attempt fails.
        await using var adapter = new RocketLeagueTcpAdapter(Log(), FreeTcpPort());

        await adapter.StartAsync(Guid.NewGuid(), new SessionClock(), CancellationToken.None);

        await WaitFor(() => adapter.Status.State == ConnectionState.Searching);
        Assert.StartsWith("Waiting for Rocket League", adapter.Status.Message);
        await adapter.StopAsync();
        // After StopAsync the state returns to NotRunning, not Searching.
        Assert.Equal(ConnectionState.NotRunning, adapter.Status.State);
    }

    [Fact]
    public void Enabling_telemetry_sets_port_and_rate_and_keeps_other_lines()
    {
        var install = TempFolder();
        var ini = Path.Combine(install, "TAGame", "Config", "DefaultStatsAPI.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllLines(ini, ["[TAGame.MatchStatsExporter_TA]", "Port=1", "Other=keep"]);
        var fresh = TempFolder();

        RocketLeagueConfig.Enable(49123, 30, install);
        RocketLeagueConfig.Enable(49124, 60, fresh);

        // Port is replaced in place, PacketSendRate is inserted before it, and the unrelated Other
        // line stays where it was.
        Assert.Equal(["[TAGame.MatchStatsExporter_TA]", "PacketSendRate=30", "Port=49123", "Other=keep"], File.ReadAllLines(ini));
        // With no existing file, Enable creates TAGame/Config and writes only the section and the
        // two keys.
        Assert.Equal(["[TAGame.MatchStatsExporter_TA]", "PacketSendRate=60", "Port=49124"], File.ReadAllLines(Path.Combine(fresh, "TAGame", "Config", "DefaultStatsAPI.ini")));
        // Subfolders are created, but the install root itself must exist.
        Assert.Throws<DirectoryNotFoundException>(() => RocketLeagueConfig.Enable(49123, 30, Path.Combine(install, "missing")));
    }
}
