namespace TiltTrace.Core;

/// <summary>
/// Sealed record; equality compares the RR interval list by reference, so two samples with equal
/// intervals in separate lists are unequal.
/// </summary>
public sealed record HeartRateSample(
    Guid SessionId,
    double SessionElapsedSeconds,
    long MonotonicTimestampNs,
    DateTimeOffset WallClockUtc,
    int Bpm,
    IReadOnlyList<double> RrIntervalsMs,
    string SourceType,
    bool? SensorContact,
    double Quality,
    // Source-clock timing (null when the source did not report it). Distinct from our
    // monotonic clock.
    long? SourceMonotonicTimestampNs = null,
    DateTimeOffset? SourceWallClockUtc = null,
    string? SourceIdentifier = null,
    long? SequenceNumber = null,
    double FreshnessSeconds = 0.0
);
