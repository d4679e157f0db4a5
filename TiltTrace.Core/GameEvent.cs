/*
 * Holds one immutable game event for a session, stamped with elapsed session seconds, a monotonic
 * nanosecond timestamp and UTC wall-clock time.
 */
namespace TiltTrace.Core;

/// <summary>
/// Game-time, actor and target fields default to null when omitted, and PayloadJson defaults to an
/// empty JSON object.
/// </summary>
public sealed record GameEvent(
    Guid EventId,
    Guid SessionId,
    string EventType,
    double SessionElapsedSeconds,
    long MonotonicTimestampNs,
    DateTimeOffset WallClockUtc,
    string MatchGuid,
    int? GameTimeSeconds = null,
    bool IsOvertime = false,
    string? ActorName = null,
    int? ActorTeam = null,
    string? TargetName = null,
    int? TargetTeam = null,
    string PayloadJson = "{}"
);
