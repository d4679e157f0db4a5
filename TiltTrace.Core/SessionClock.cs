using System.Diagnostics;

namespace TiltTrace.Core;

/// <summary>
/// Session time as every source stamps it. MonotonicTimestampNs counts nanoseconds from the clock's
/// start, so ElapsedSeconds is that stamp over 1e9.
/// </summary>
public interface ISessionClock
{
    double ElapsedSeconds { get; }
    long MonotonicTimestampNs { get; }
    DateTimeOffset OriginUtc { get; }
}

/// <summary>A live clock that starts when it is made; one is made per session.</summary>
public sealed class SessionClock : ISessionClock
{
    private readonly long _start = Stopwatch.GetTimestamp();
    public DateTimeOffset OriginUtc { get; } = DateTimeOffset.UtcNow;
    public long MonotonicTimestampNs => Stopwatch.GetElapsedTime(_start).Ticks * 100L;
    public double ElapsedSeconds => MonotonicTimestampNs / 1_000_000_000d;
}

/// <summary>A clock that only moves when told to, so recorded messages replay at their own times.</summary>
public sealed class ReplayClock : ISessionClock
{
    public DateTimeOffset OriginUtc { get; } = DateTimeOffset.UtcNow;
    public long MonotonicTimestampNs { get; private set; }
    public double ElapsedSeconds => MonotonicTimestampNs / 1_000_000_000d;
    public void AdvanceTo(double elapsedSeconds) => MonotonicTimestampNs = (long)Math.Round(elapsedSeconds * 1_000_000_000d);
}
