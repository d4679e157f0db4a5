namespace TiltTrace.Core;

/// <summary>
/// The analysed result of one session, as the window, share cards and storage read it.
/// ConfidenceScore runs from 0 to 1 and is shown as a percentage.
/// </summary>
public sealed record SessionSummary(
    Guid SessionId,
    MatchOutcome MatchOutcome,
    int FinalScoreLocal,
    int FinalScoreOpponent,
    bool IsOvertime,
    int TiltScore,
    int ClutchScore,
    int PeakHr,
    double LargestHrSpike,
    string LargestSpikeTrigger,
    double AvgRecoveryHalfLifeSec,
    int ChokeWindowsDetected,
    string KeyInsightText,
    double ConfidenceScore,
    string AlgorithmVersion,
    IReadOnlyList<DerivedEventWindow> DerivedWindows)
{
    /// <summary>One line for the Recent sessions list, which has no item template.</summary>
    public override string ToString() =>
        $"{MatchOutcome} · {FinalScoreLocal}–{FinalScoreOpponent}{(IsOvertime ? " OT" : "")} · tilt {TiltScore} · clutch {ClutchScore}";
}
