/*
 * Immutable aggregate keyed by elapsed seconds, holding averages, a press count and an index.
 */
namespace TiltTrace.Core;

public sealed record ControllerSecondBucket(
    double SessionElapsedSeconds,
    double AvgLeftStickSpeed,
    double AvgTriggerActuation,
    int ButtonPressesCount,
    double FranticnessIndex);
