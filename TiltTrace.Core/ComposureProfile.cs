namespace TiltTrace.Core;

/// <summary>
/// One pressure moment: the match event that raised the pressure, how hands and heart
/// reacted in the seconds after it (stick excess, stick roughness, heart-rate rise and
/// narrowing), and when control returned.
/// </summary>
public sealed record PressureMoment(
    string TriggerType,
    double ElapsedSeconds,
    double Severity,
    int Score,
    double? HeartRateDelta,
    double HandExcess,
    double? ResetSeconds,
    string FollowThrough,
    // Optional so existing construction sites are unaffected: how much rougher the stick
    // got after the trigger (0–1), and how much the beat-to-beat heart-rate change narrowed.
    double Dysfluency = 0.0,
    double? AutonomicNarrowing = null)
{
    /// <summary>Clock position for the session timeline, e.g. "12:35"… as m:ss.</summary>
    public string Clock => $"{(int)(ElapsedSeconds / 60)}:{(int)(ElapsedSeconds % 60):00}";
}

/// <summary>
/// Composure over a span of a match: how steady the hands and heart stayed, and how
/// the play followed through, in the pressure moments of that span.
/// Score 0–100, with a derived pressure archetype (how the body goes wrong under
/// pressure) and the specific moments it was felt.
/// </summary>
public sealed record ComposureProfile(
    int Score,
    // Cracked | Dialled in | Holding | Slipping | Cooked.
    string Band,
    double Confidence,
    // ── Pressure archetype: how this athlete's body goes wrong under pressure ──
    string Archetype,
    string ArchetypeBlurb,
    // -1 to 1, how closely heart rate and stick speed moved together (0 when it could not be measured).
    double Decoupling,
    double? ResetSpeedSeconds,
    int LongestComposedStreak,
    IReadOnlyList<PressureMoment> Moments,
    PressureMoment? WorstMoment,
    PressureMoment? BestMoment,
    // Relative mid-session timestamp (seconds) surfaced as a plot event.
    double? TurningPointSeconds,
    string Explanation,
    IReadOnlyList<ComposureFactor> Factors,
    string AlgorithmVersion = "Composure-v3.0")
{
    /// <summary>Below the standard evidence floor the composure number is withheld.</summary>
    public bool IsIndeterminate => Confidence < 0.20;

    /// <summary>The flat ComposureScore form that the other consumers read.</summary>
    public ComposureScore ToScore() => new(Score, Confidence, Band, Explanation, Factors, AlgorithmVersion);
}
