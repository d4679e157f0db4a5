namespace TiltTrace.Core;

/// <summary>
/// One counter-trigger pressure moment: the instant pressure rose, what the body showed
/// in the seconds after (action coupling / reactive hand control / dysfluency loop /
/// autonomic narrowing), and when control returned.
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
    // Optional so existing construction sites are unaffected: how much the speech loop
    // stuttered in response to counter-pressure, and how much the system was narrowing.
    double Dysfluency = 0.0,
    double? AutonomicNarrowing = null)
{
    /// <summary>Clock position for the session timeline, e.g. "12:35"… as m:ss.</summary>
    public string Clock => $"{(int)(ElapsedSeconds / 60)}:{(int)(ElapsedSeconds % 60):00}";
}

/// <summary>
/// Composure derived from the Functional Status Domain: how detectable loss of
/// action coupling, fluent speech regulation, autonomic steadiness, and regulatory
/// follow-through remained under counter-trigger pressure during the review window.
/// Score 0–100, with a derived pressure archetype (how the body goes wrong under
/// pressure) and the specific moments it was felt.
/// </summary>
public sealed record ComposureProfile(
    int Score,
    // Steady | Mostly composed | Mixed | Pressure-prone.
    string Band,
    double Confidence,
    // ── Pressure archetype: how this athlete's body goes wrong under pressure ──
    string Archetype,
    string ArchetypeBlurb,
    // 0–1, how strongly hand-signal control exceeds voice stability.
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

    /// <summary>The flat ScoreResult form consumers (and the domain model) understand.</summary>
    public ComposureScore ToScore() => new(Score, Confidence, Band, Explanation, Factors, AlgorithmVersion);
}
