/*
 * Holds one recorded match session: its identifiers, timing, final result, optional summary, and
 * the event and sample lists gathered during play.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TiltTrace.Core
{
    public sealed class SessionData
    {
        public Guid SessionId { get; init; } = Guid.NewGuid();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        public string MatchGuid { get; set; } = Guid.NewGuid().ToString("N");
        public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? EndedAtUtc { get; set; }

        /// <summary>
        /// Remains Aborted unless a caller records another outcome.
        /// </summary>
        public MatchOutcome Outcome { get; set; } = MatchOutcome.Aborted;
        public int FinalScoreLocal { get; set; }
        public int FinalScoreOpponent { get; set; }
        public bool IsOvertime { get; set; }

        public SessionSummary? Summary { get; set; }

        /// <summary>
        /// These lists are get-only, so callers append to them but cannot replace them.
        /// </summary>
        public List<GameEvent> GameEvents { get; } = new();
        public List<HeartRateSample> HeartRateSamples { get; } = new();
        public List<ControllerSample> ControllerSamples { get; } = new();
    }
}
