/*
 * Holds one immutable controller reading, tied to its session by Guid.
 */
using System;

namespace TiltTrace.Core;

/// <summary>
/// Record value equality compares all twelve properties.
/// </summary>
public sealed record ControllerSample(
    Guid SessionId,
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
