namespace TiltTrace.Core;

/// <summary>
/// How a recorded match ended. Aborted is first, so an unset outcome reads as aborted; a session
/// ended by hand before MatchEnded is Aborted too.
/// </summary>
public enum MatchOutcome { Aborted, Win, Defeat, Draw }
