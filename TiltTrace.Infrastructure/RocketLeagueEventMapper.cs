using System.Text.Json;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

/// <summary>One Stats API message: its Event name, its Data object and when it arrived.</summary>
public sealed record RawGameMessage(string Name, JsonElement Data, double ElapsedSeconds);

/// <summary>
/// Turns Rocket League Stats API messages into the match events the rest of TiltTrace reads, and
/// everything else (ticks, ball hits, clock updates) into null. The local side is the local player's
/// team in UpdateState's Players, and team 0 until that is known. The local player is the one named
/// playerName, else the one whose Shortcut is playerId, and given neither, the player that
/// UpdateState's Game.Target names. One mapper serves one match feed: it remembers the game clock,
/// the overtime flag, the target and the local team between messages.
/// </summary>
public sealed class RocketLeagueEventMapper
{
    private const int LocalTeam = 0;
    private readonly string? _playerName;
    private readonly int? _playerId;
    private string? _targetName;
    private int _localTeam = LocalTeam;
    private string _matchGuid = "";
    private int? _gameTime;
    private bool _overtime;
    private bool _overtimeBegun;

    public RocketLeagueEventMapper(string? playerName = null, int? playerId = null)
    {
        _playerName = playerName;
        _playerId = playerId;
    }

    public GameEvent? Map(RawGameMessage message, Guid sessionId, ISessionClock clock)
    {
        var data = message.Data;
        if (data.ValueKind != JsonValueKind.Object) return null;
        if (data.TryGetProperty("MatchGuid", out var guid) && guid.GetString() is { Length: > 0 } matchGuid) _matchGuid = matchGuid;
        switch (message.Name)
        {
            case "UpdateState" when data.TryGetProperty("Game", out var game) && game.ValueKind == JsonValueKind.Object:
                if (game.TryGetProperty("bHasTarget", out var hasTarget) && hasTarget.ValueKind == JsonValueKind.True)
                    _targetName = Player(game, "Target")?.Name;
                if (data.TryGetProperty("Players", out var players) && players.ValueKind == JsonValueKind.Array)
                    foreach (var entry in players.EnumerateArray())
                        if (Player(entry) is { Team: { } team } player && IsLocal(player)) _localTeam = team;
                return UpdateClock(game, data, sessionId, clock);
            case "ClockUpdatedSeconds":
                return UpdateClock(data, data, sessionId, clock);
            case "GoalScored":
                var scorer = Player(data, "Scorer");
                var type = scorer?.Team != _localTeam ? "GoalConceded" : _overtimeBegun ? "OvertimeGoal" : "GoalScored";
                return Create(type, scorer, null, data, sessionId, clock);
            case "StatfeedEvent":
                var actor = Player(data, "MainTarget");
                var target = Player(data, "SecondaryTarget");
                var eventName = data.TryGetProperty("EventName", out var name) ? name.GetString() : null;
                var statType = eventName switch
                {
                    "Demolish" when IsLocal(actor) => "DemolitionInflicted",
                    "Demolish" when IsLocal(target) => "DemolitionConceded",
                    "Save" or "EpicSave" or "Shot" or "Assist" when IsLocal(actor) => eventName,
                    _ => null,
                };
                return statType is null ? null : Create(statType, actor, target, data, sessionId, clock);
            case "CrossbarHit":
            case "MatchEnded":
                return Create(message.Name, null, null, data, sessionId, clock);
            default:
                return null;
        }
    }

    /// <summary>Records the game time and overtime flag; only the first report of overtime is an event.</summary>
    private GameEvent? UpdateClock(JsonElement clockData, JsonElement data, Guid sessionId, ISessionClock clock)
    {
        if (clockData.TryGetProperty("TimeSeconds", out var time) && time.TryGetDouble(out var seconds)) _gameTime = (int)seconds;
        if (clockData.TryGetProperty("bOvertime", out var overtime) && overtime.ValueKind is JsonValueKind.True or JsonValueKind.False) _overtime = overtime.GetBoolean();
        if (!_overtime || _overtimeBegun) return null;
        _overtimeBegun = true;
        return Create("OvertimeBegin", null, null, data, sessionId, clock);
    }

    private bool IsLocal(PlayerRef? player) => player is not null &&
        (_playerName is not null ? player.Name == _playerName
        : _playerId is not null ? player.Shortcut == _playerId
        : _targetName is not null && player.Name == _targetName);

    private GameEvent Create(string type, PlayerRef? actor, PlayerRef? target, JsonElement data, Guid sessionId, ISessionClock clock) =>
        new(Guid.NewGuid(), sessionId, type, clock.ElapsedSeconds, clock.MonotonicTimestampNs, clock.OriginUtc.AddSeconds(clock.ElapsedSeconds),
            _matchGuid, _gameTime, _overtime, actor?.Name, actor?.Team, target?.Name, target?.Team,
            // Serializing the element writes it compact, e.g. {"WinnerTeamNum":0}.
            JsonSerializer.Serialize(data));

    private static PlayerRef? Player(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out var node) ? Player(node) : null;

    private static PlayerRef? Player(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) return null;
        return new PlayerRef(
            node.TryGetProperty("Name", out var name) ? name.GetString() : null,
            node.TryGetProperty("Shortcut", out var shortcut) && shortcut.TryGetInt32(out var s) ? s : null,
            node.TryGetProperty("TeamNum", out var team) && team.TryGetInt32(out var t) ? t : null);
    }

    private sealed record PlayerRef(string? Name, int? Shortcut, int? Team);
}
