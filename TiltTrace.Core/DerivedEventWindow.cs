/*
 * Immutable record linking one trigger event, by id and type, to heart-rate and input-entropy
 * figures around a start time.
 */
using System;

namespace TiltTrace.Core;

/// <summary>
/// The delta fields are stored as given, not computed from their paired values.
/// </summary>
public sealed record DerivedEventWindow(
    Guid WindowId,
    Guid SessionId,
    Guid TriggerEventId,
    string TriggerEventType,
    double T0ElapsedSeconds,
    double PreHr,
    double PeakHr,
    double DeltaHrPeak,
    double TimeToPeakSeconds,
    double RecoveryHalfLifeSeconds,
    double InputEntropyBaseline,
    double InputEntropyPeak,
    double DeltaInputEntropy,
    bool IsChokeWindow,
    string SubsequentOutcome);
