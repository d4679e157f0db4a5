/*
 * Scores how composed a player stayed over a span of a match, using heart-rate samples, controller
 * stick-speed samples and game events. Both public entry points go through one private Calculate.
 * It filters the three streams to the span, derives quiet-level baselines, merges nearby events
 * into pressure moments and scores each moment with ScoreMoment. The headline score is the
 * severity-weighted mean of the moment scores. When no moment could be scored, it falls back to a
 * steadiness-only read of heart rate and stick speed. The same filtered data then feeds the
 * archetype, streak, turning point, band and explanation, which are packed into one
 * ComposureProfile.
 */
namespace TiltTrace.Core;

/// <summary>
/// The composure of a span of a match, scored moment by moment.
///
/// A match is hundreds of moments, and most of them prove nothing - a calm rotation with time on the clock
/// tells you about geometry, not about the player. The moments that decide games are the ones that bite back.
/// V2 finds those and scores the reaction to each one, dysfluency included.
///
/// The score is a severity-weighted mean over the moments that were actually observed.
/// </summary>
public sealed class ComposureEngineV2
{
    /// <summary>
    /// Stamped onto every returned profile, so stored results can be told apart by scoring scheme.
    /// </summary>
    public const string Version = "Composure-v3.0";

    /// <summary>Window length used by the live readout. Live VALUES need a limited window; summary claims run over whole files.</summary>
    public const double LiveWindowSeconds = 120;

    const double ResponseWindow = 20;   // seconds after the trigger
    const double PreWindow = 12;        // seconds of arousal before the trigger

    /// <summary>
    /// Only event types listed here can become pressure moments, so every later Severity[...]
    /// lookup is on a key already known to exist. The weights also decide which event wins a merge
    /// and how much each moment counts in the headline mean.
    /// </summary>
    static readonly Dictionary<string, double> Severity = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GoalConceded"] = 1.0,
        ["DemolitionConceded"] = 0.7,
        ["CrossbarHit"] = 0.5,
        ["EpicSave"] = 0.45,
        ["Save"] = 0.4,
        ["OvertimeGoal"] = 0.6,
        ["GoalScored"] = 0.35,
        ["Shot"] = 0.3,
    };

    /// <summary>
    /// Bad events make a later follow-through "conceded". Good events make it "saved" unless a goal
    /// was scored. DemolitionInflicted appears only here, so it can count as a response but never
    /// as a trigger.
    /// </summary>
    static readonly HashSet<string> Bad = new(StringComparer.OrdinalIgnoreCase) { "GoalConceded", "DemolitionConceded" };
    static readonly HashSet<string> Good = new(StringComparer.OrdinalIgnoreCase) { "GoalScored", "OvertimeGoal", "EpicSave", "Save", "DemolitionInflicted" };

    /// <summary>
    /// Scores the whole recording, from elapsed time 0 to double.MaxValue.
    /// </summary>
    public ComposureProfile Calculate(SessionData session, SessionSummary? summary = null)
        => Calculate(session, 0, double.MaxValue, live: false);

    /// <summary>Scores the last <see cref="LiveWindowSeconds"/> up to the given elapsed time.</summary>
    public ComposureProfile CalculateLive(SessionData session, double nowElapsedSeconds)
        => Calculate(session, Math.Max(0, nowElapsedSeconds - LiveWindowSeconds), nowElapsedSeconds, live: true);

    /// <summary>
    /// Both public entry points land here. Every sample and event outside [from, to] is dropped
    /// before any baseline or moment is computed.
    /// </summary>
    ComposureProfile Calculate(SessionData session, double from, double to, bool live)
    {
        // Drop implausible or zero-quality heart-rate samples. Heart and hands are read over the
        // scored span only, so a live readout's baselines and steadiness come from its window.
        var hr = session.HeartRateSamples.Where(x => x.Quality > 0 && x.Bpm >= 35 && x.Bpm <= 240 && x.SessionElapsedSeconds >= from && x.SessionElapsedSeconds <= to).OrderBy(x => x.SessionElapsedSeconds).ToArray();
        var controller = session.ControllerSamples.Where(x => x.SessionElapsedSeconds >= from && x.SessionElapsedSeconds <= to).OrderBy(x => x.SessionElapsedSeconds).ToArray();
        // Live moments: an early crash-bonk in a 30-minute match is NOT currently under pressure, so a dirty
        // blip from 27 minutes ago must not be able to tip the "under pressure right now" verdict.
        var events = session.GameEvents.Where(x => x.SessionElapsedSeconds >= from && x.SessionElapsedSeconds <= to)
            .OrderBy(x => x.SessionElapsedSeconds).ToArray();

        // At least two samples are needed for a stream to count as present. With fewer, the
        // baselines stay 0 and later branches treat that signal as missing.
        bool hasHr = hr.Length >= 2;
        bool hasHands = controller.Length >= 2;
        // The heart baseline is the mean of the lowest third of readings, not the overall mean.
        // The spread around it is floored at 2.5 BPM so that a very flat trace cannot make small
        // changes look large.
        double hrBaseline = hasHr ? QuietLevel(hr.Select(x => (double)x.Bpm).ToArray()) : 0;
        double hrSigma = hasHr ? Math.Max(2.5, Spread(hr.Select(x => (double)x.Bpm).ToArray(), hrBaseline)) : 1;
        double handBaseline = hasHands ? QuietLevel(controller.Select(x => x.StickDeflectionVelocity).ToArray()) : 0;

        // A goal and the event that follows it arrive seconds apart and belong to the same moment. The more
        // severe event owns the window; scoring both would just double-count one pressure event.
        var moments = new List<GameEvent>();
        // Each event is compared with the last kept moment, not with the previous raw event.
        // Example: GoalScored at 100 s, then Shot at 101 s (lower severity, dropped), then
        // GoalConceded at 102.5 s (replaces the kept moment). The anchor has now moved to 102.5 s,
        // so a chain of close events can extend past 3 s from the first one.
        foreach (var e in events.Where(e => Severity.ContainsKey(e.EventType)))
        {
            var prev = moments.Count > 0 ? moments[^1] : null;
            if (prev != null && e.SessionElapsedSeconds - prev.SessionElapsedSeconds <= 3.0)
            {
                if (Severity[e.EventType] > Severity[prev.EventType]) moments[^1] = e;
                continue;
            }
            moments.Add(e);
        }

        var scored = new List<PressureMoment>();
        foreach (var trigger in moments)
        {
            // ScoreMoment returns null when neither signal has two samples in the response window,
            // so the scored list can be shorter than the moment list.
            var m = ScoreMoment(trigger, session, hr, controller, hrBaseline, handBaseline, hasHr, Severity[trigger.EventType]);
            if (m != null) scored.Add(m);
        }

        var factors = new List<ComposureFactor>();
        int score;
        double confidence;
        if (scored.Count > 0)
        {
            var weight = scored.Sum(m => m.Severity);
            // Example: scores 40 at severity 1.0 and 80 at severity 0.35 give (40 + 28) / 1.35 =
            // 50.4, which rounds to 50. A conceded goal therefore pulls the score harder than a
            // shot.
            score = (int)Math.Round(scored.Sum(m => m.Score * m.Severity) / weight, MidpointRounding.AwayFromZero);
            factors.Add(new ComposureFactor("PressureMoments", score / 100.0, 1, $"{scored.Count} pressure moment{(scored.Count == 1 ? "" : "s")} scored, weighted by what was at stake."));
            confidence = Confidence(hasHr, hasHands, scored.Count);
        }
        else
        {
            score = SteadinessOnly(hr, controller, hrBaseline, hrSigma, handBaseline, hasHr, hasHands, factors);
            // With no scored moments the confidence is capped at 0.45, whatever signals were
            // present.
            confidence = Math.Min(0.45, Confidence(hasHr, hasHands, 0));
        }

        var (archetype, archetypeText, correlation) = Archetype(hr, controller, hrBaseline, hrSigma, handBaseline, hasHr, hasHands, scored);

        // DefaultIfEmpty makes Average return 0 instead of throwing when no moment reset. That 0
        // is only reported if at least one moment has a reset time.
        double meanReset = scored.Where(m => m.ResetSeconds != null).Select(m => m.ResetSeconds!.Value).DefaultIfEmpty().Average();
        int streak = LongestStreak(scored);
        // Worst is the lowest score; ties go to the more severe moment. The most composed moment
        // is chosen the same way from the top.
        var worst = scored.OrderBy(m => m.Score).ThenByDescending(m => m.Severity).FirstOrDefault();
        var composed = scored.OrderByDescending(m => m.Score).ThenByDescending(m => m.Severity).FirstOrDefault();
        var turning = TurningPoint(scored);

        var band = BandFor(score);

        string explanation = Explain(score, band, archetype, scored, worst, streak, hasHr, confidence);

        return new ComposureProfile(
            score,
            band,
            Math.Round(confidence, 2),
            archetype,
            archetypeText,
            Math.Round(correlation, 2),
            scored.Any(m => m.ResetSeconds != null) ? Math.Round(meanReset, 1) : null,
            streak,
            scored,
            worst,
            composed,
            turning,
            explanation,
            factors,
            Version);
    }

    // ---- One moment ----

    static PressureMoment? ScoreMoment(GameEvent trigger, SessionData session,
        HeartRateSample[] hr, ControllerSample[] controller, double hrBaseline, double handBaseline, bool hasHr, double severity)
    {
        // Each moment reads 12 s before the trigger as its own local baseline and 20 s after it as
        // the response. Before-windows exclude t0 and response windows include it, so no sample
        // counts on both sides.
        var t0 = trigger.SessionElapsedSeconds;
        var pre = t0 - PreWindow;
        var end = t0 + ResponseWindow;

        var pre_hr = hr.Where(x => x.SessionElapsedSeconds >= pre && x.SessionElapsedSeconds < t0).Select(x => (double)x.Bpm).ToArray();
        var post_hr = hr.Where(x => x.SessionElapsedSeconds >= t0 && x.SessionElapsedSeconds <= end).Select(x => (double)x.Bpm).ToArray();
        var pre_hands = controller.Where(x => x.SessionElapsedSeconds >= pre && x.SessionElapsedSeconds < t0).ToArray();
        var post_hands = controller.Where(x => x.SessionElapsedSeconds >= t0 && x.SessionElapsedSeconds <= end).ToArray();

        if (post_hands.Length < 2 && post_hr.Length < 2) return null;

        // --- Hands ---
        var preV = pre_hands.Select(x => x.StickDeflectionVelocity).ToArray();
        var baseV = preV.Length > 0 ? preV.Average() : handBaseline;
        var peakV = post_hands.Length > 0 ? post_hands.Max(x => x.StickDeflectionVelocity) : baseV;
        // Example: a pre-trigger mean of 0.5 and a post peak of 1.1 give (1.1 - 0.5) / 0.5 = 1.2,
        // which drives handStab below to 0. A non-positive baseline yields 0 excess and avoids a
        // division by zero.
        var handExcess = baseV <= 0 ? 0 : Math.Max(0, (peakV - baseV) / baseV);

        var jerkBefore = NormalizedJerk(pre_hands);
        var jerkAfter = NormalizedJerk(post_hands);
        // The 0.01 floor keeps the ratio finite. With fewer than four pre-trigger samples
        // jerkBefore is 0, so any jerkAfter of 0.02 or more saturates dysfluency at 1.
        var jerkBaseline = Math.Max(jerkBefore, 0.01);
        var dysfluency = Clamp((jerkAfter - jerkBaseline) / jerkBaseline);

        // --- Heart ---
        double? hrDelta = null, stability = null;
        if (hasHr && post_hr.Length > 0)
        {
            var baseHr = pre_hr.Length > 0 ? pre_hr.Average() : hrBaseline;
            // The rise is the post-trigger peak minus the pre-trigger mean, floored at 0. A
            // falling pulse therefore reads as no rise.
            hrDelta = Math.Max(0, post_hr.Max() - baseHr);

            if (pre_hr.Length >= 3 && post_hr.Length >= 3)
            {
                var beforeVar = SuccessiveVariability(pre_hr);
                var afterVar = SuccessiveVariability(post_hr);
                // This ratio compares beat-to-beat wobble after the trigger with wobble before it.
                // Wobble that stays the same or grows clamps to 0. A perfectly flat pre-window
                // gives null, and the heart part then falls back to the BPM rise.
                stability = beforeVar <= 0 ? null : Clamp(1 - afterVar / beforeVar);
            }
        }

        // --- Latency and follow-through ---
        double? tracking = null;
        if (post_hands.Length >= 2 && baseV > 0)
        {
            // Samples in the first 2 s are skipped so the initial reaction is not taken as
            // recovery. The reset time is the first later sample back within 125% of the
            // pre-trigger speed.
            foreach (var s in post_hands.Where(s => s.SessionElapsedSeconds > t0 + 2))
                if (s.StickDeflectionVelocity <= baseV * 1.25) { tracking = s.SessionElapsedSeconds - t0; break; }
        }

        var follow = FollowThrough(session, t0);

        var handStab = 1 - Clamp(handExcess / 1.2);        // 120% stick-speed excess = unsteady
        var handSmooth = 1 - dysfluency;
        var handPart = 0.4 * handStab + 0.6 * handSmooth;

        // Variability stability takes precedence over the BPM rise. As a fallback, a 22 BPM rise
        // scores 0 and an 11 BPM rise scores 0.5. A moment that never settled gets a flat 0.15 for
        // tracking, and a 5 s reset gets 1 - 5/20 = 0.75.
        double? heartPart = stability ?? (hrDelta is null ? null : 1 - Clamp(hrDelta.Value / 22));
        double trackingPart = tracking is null ? 0.15 : 1 - Clamp(tracking.Value / ResponseWindow);

        // "conceded" is the only other value FollowThrough returns, so it alone receives 0.1.
        double followReward = follow switch { "scored" => 1.0, "saved" => 0.85, "quiet" => 0.6, _ => 0.1 };

        // Without a heart signal the heart weight drops to zero and the other parts carry the score.
        var (wHand, wHeart, wTracking, wFollow) = heartPart is null ? (0.5, 0.0, 0.32, 0.18) : (0.35, 0.25, 0.25, 0.15);
        var total = wHand + wHeart + wTracking + wFollow;
        // Both weight sets sum to 1.0, so dividing by total keeps the result a weighted mean if
        // they are edited. Example with heart data: hand 0.7, heart 0.5, tracking 0.75 and a
        // "quiet" follow-through give 0.245 + 0.125 + 0.1875 + 0.09 = 0.6475, which becomes 65.
        var partScore = (handPart * wHand + heartPart.GetValueOrDefault() * wHeart + trackingPart * wTracking + followReward * wFollow) / total;

        return new PressureMoment(
            TriggerType: trigger.EventType,
            ElapsedSeconds: t0,
            Severity: severity,
            Score: (int)Math.Round(100 * Clamp(partScore), MidpointRounding.AwayFromZero),
            HeartRateDelta: hrDelta is null ? null : Math.Round(hrDelta.Value, 1),
            HandExcess: Math.Round(handExcess, 2),
            ResetSeconds: tracking is null ? null : Math.Round(tracking.Value, 1),
            FollowThrough: follow,
            Dysfluency: Math.Round(dysfluency, 2),
            AutonomicNarrowing: stability is null ? null : Math.Round(stability.Value, 2));
    }

    // ---- Components ----

    /// <summary>Mean absolute second difference of stick deflection velocity.</summary>
    static double NormalizedJerk(ControllerSample[] samples)
    {
        // Fewer than four samples leaves too few second differences, so the value reads as 0
        // (perfectly smooth).
        if (samples.Length < 4) return 0;
        var d = samples.OrderBy(s => s.SessionElapsedSeconds).Select(s => s.StickDeflectionVelocity).ToArray();
        double sum = 0; int n = 0;
        // Each term is the discrete second difference, i.e. how sharply the speed changes.
        // Example: speeds 1, 2, 4 give |4 - 4 + 1| = 1.
        for (int i = 2; i < d.Length; i++) { sum += Math.Abs(d[i] - 2 * d[i - 1] + d[i - 2]); n++; }
        return n == 0 ? 0 : sum / n;
    }

    static double SuccessiveVariability(double[] samples)
    {
        if (samples.Length < 2) return 0;
        double sum = 0;
        // Mean absolute step between consecutive readings. Example: 70, 72, 71 gives (2 + 1) / 2 =
        // 1.5.
        for (int i = 1; i < samples.Length; i++) sum += Math.Abs(samples[i] - samples[i - 1]);
        return sum / (samples.Length - 1);
    }

    internal static string FollowThrough(SessionData session, double t0)
    {
        // This reads every event in the session, not only those in the scored span. It looks from
        // just over 1 s to 60 s after the trigger.
        var later = session.GameEvents.Where(x => x.SessionElapsedSeconds > t0 + 1 && x.SessionElapsedSeconds <= t0 + 60)
            .OrderBy(x => x.SessionElapsedSeconds).ToArray();
        // The checks run in priority order. Any concession in the minute wins, even if a goal was
        // also scored.
        if (later.Any(x => Bad.Contains(x.EventType))) return "conceded";
        if (later.Any(x => x.EventType.Equals("GoalScored", StringComparison.OrdinalIgnoreCase) || x.EventType.Equals("OvertimeGoal", StringComparison.OrdinalIgnoreCase))) return "scored";
        if (later.Any(x => Good.Contains(x.EventType))) return "saved";
        return "quiet";
    }

    // ---- Direction and archetype ----

    static (string Code, string Text, double Correlation) Archetype(
        HeartRateSample[] hr, ControllerSample[] controller, double hrBaseline, double hrSigma, double handBaseline,
        bool hasHr, bool hasHands, IReadOnlyList<PressureMoment> moments)
    {
        if (!hasHands && !hasHr) return ("Unread", "Nothing was captured to read a style from.", 0);

        // Only moments that showed some hand reaction contribute. With none, the read falls back
        // to how far the span's mean stick speed sat above its quiet level.
        var dysfluencies = moments.Where(m => m.Dysfluency > 0 || m.HandExcess > 0).Select(m => m.Dysfluency).ToArray();
        var excess = dysfluencies.Length > 0 ? dysfluencies.Average() : (hasHands && handBaseline > 0 ? Math.Max(0, controller.Average(x => x.StickDeflectionVelocity - handBaseline) / handBaseline) : 0);
        var stillHands = excess < 0.35;

        if (!hasHr)
            return stillHands
                ? ("Steady Hands", "Your inputs held their shape all match. Connect a heart-rate sensor to find out whether your body agreed.", 0)
                : ("Wired", "Your inputs got noticeably rougher under pressure. Connect a heart-rate sensor to see whether that was stress or just pace.", 0);

        // The heart rate counts as raised when the span's mean is at least 12 BPM above the quiet
        // level.
        var hrRose = hr.Average(x => x.Bpm) - hrBaseline >= 12;
        var corr = Correlation(hr, controller, hrBaseline, handBaseline);

        if (!hrRose && stillHands) return ("Ice", "Calm body, smooth hands. Nothing in this match moved you.", corr);
        if (hrRose && stillHands) return ("Furnace", "Your heart rate climbed and your hands stayed smooth under it. That is the rare one - fully switched on, still surgical.", corr);
        if (!hrRose && !stillHands) return ("Wired", "Your body stayed calm while your hands turned rough. That is mechanical panic rather than stress - and it is the easier one to fix.", corr);
        return ("Cooked", "Body and hands gave way together. When the pulse went up, the inputs got rougher with it.", corr);
    }

    static double Correlation(HeartRateSample[] hr, ControllerSample[] controller, double hrBaseline, double handBaseline)
    {
        // Needs at least four samples per stream and at least 20 s where both streams overlap.
        // Otherwise no correlation is claimed.
        if (hr.Length < 4 || controller.Length < 4) return 0;
        double start = Math.Max(hr[0].SessionElapsedSeconds, controller[0].SessionElapsedSeconds);
        double end = Math.Min(hr[^1].SessionElapsedSeconds, controller[^1].SessionElapsedSeconds);
        if (end - start < ResponseWindow) return 0;

        var h = new List<double>(); var v = new List<double>();
        // The overlap is cut into 5 s bins. Only bins holding both heart and stick samples yield a
        // pair, and fewer than four pairs gives 0.
        for (double t = start; t <= end; t += 5)
        {
            var window = t + 5;
            var hWin = hr.Where(s => s.SessionElapsedSeconds >= t && s.SessionElapsedSeconds < window).Select(s => (double)s.Bpm).ToArray();
            var vWin = controller.Where(s => s.SessionElapsedSeconds >= t && s.SessionElapsedSeconds < window).Select(s => s.StickDeflectionVelocity).ToArray();
            if (hWin.Length > 0 && vWin.Length > 0) { h.Add(hWin.Average() - hrBaseline); v.Add(vWin.Average() - handBaseline); }
        }
        if (h.Count < 4) return 0;
        var mx = h.Average(); var my = v.Average();
        double num = h.Zip(v, (a, b) => (a - mx) * (b - my)).Sum();
        double dx = Math.Sqrt(h.Sum(a => (a - mx) * (a - mx)));
        double dy = Math.Sqrt(v.Sum(b => (b - my) * (b - my)));
        // Pearson correlation of the binned series, returned as 0 when either series is constant.
        return dx <= 0 || dy <= 0 ? 0 : Math.Clamp(num / (dx * dy), -1, 1);
    }

    // ---- Headline score without events (steadiness only) ----

    static int SteadinessOnly(HeartRateSample[] hr, ControllerSample[] controller, double hrBaseline, double hrSigma, double handBaseline,
        bool hasHr, bool hasHands, List<ComposureFactor> factors)
    {
        double parts = 0, weight = 0;
        if (hasHr)
        {
            var avgDelta = hr.Average(x => Math.Abs(x.Bpm - hrBaseline));
            // The divisor is at least 18 BPM. Example: with a spread of 5 the divisor is 18, so an
            // average deviation of 9 BPM scores 0.5.
            var quiet = 1 - Clamp(avgDelta / Math.Max(3 * hrSigma, 18));
            factors.Add(new ComposureFactor("HeartRateSteadiness", quiet, 0.6, $"Heart rate averaged {hr.Average(x => x.Bpm):0} BPM against a settled {hrBaseline:0} BPM."));
            parts += quiet * 0.6; weight += 0.6;
        }
        // A zero quiet level, such as a stick mostly at rest, gives no usable ratio, so the hands
        // factor is skipped.
        if (hasHands && handBaseline > 0)
        {
            var excess = Math.Max(0, (controller.Average(x => x.StickDeflectionVelocity) - handBaseline) / handBaseline);
            var steady = 1 - Clamp(excess);
            factors.Add(new ComposureFactor("InputSmoothness", steady, 0.4, "Stick speed measured against its settled level for this session."));
            parts += steady * 0.4; weight += 0.4;
        }
        // Dividing by the accumulated weight makes a single present signal carry the whole score.
        // With neither signal the score is a neutral 50.
        return weight <= 0 ? 50 : (int)Math.Round(100 * Clamp(parts / weight), MidpointRounding.AwayFromZero);
    }

    // ---- Summaries ----

    static int LongestStreak(IReadOnlyList<PressureMoment> moments)
    {
        int best = 0, run = 0;
        foreach (var m in moments)
        {
            // Moments are in time order, so this counts the longest run of consecutive moments
            // scoring 60 or more.
            if (m.Score >= 60) { run++; best = Math.Max(best, run); }
            else run = 0;
        }
        return best;
    }

    static double? TurningPoint(IReadOnlyList<PressureMoment> moments)
    {
        if (moments.Count < 2) return null;
        double? at = null; int biggest = 0;
        for (int i = 1; i < moments.Count; i++)
        {
            int drop = moments[i - 1].Score - moments[i].Score;
            // The drop is measured between neighbouring moments and dated at the later one. The
            // strict comparison means that, among equal drops, the earliest is kept.
            if (drop > biggest) { biggest = drop; at = moments[i].ElapsedSeconds; }
        }
        return biggest >= 20 ? at : null;
    }

    /// <summary>Capped by what was measured. Three hands-only moments in a two-minute clip is not a profile.</summary>
    static double Confidence(bool hasHr, bool hasHands, int moments)
    {
        // Six or more moments give full coverage. Example with both signals and three moments: 0.4
        // + 0.25 + 0.175 = 0.825. Without heart rate the cap is 0.75.
        double coverage = Clamp(moments / 6.0);
        if (!hasHr) return Math.Min(0.75, 0.55 * (hasHands ? 1 : 0) + 0.45 * coverage);
        return Math.Min(0.95, 0.4 + 0.25 * (hasHands ? 1 : 0) + 0.35 * coverage);
    }

    static string BandFor(int score)
    {
        // These are DESIGN THRESHOLDS, not clinically or empirically grounded cut-offs.
        if (score >= 80) return "Cracked";
        // Example: 61 falls through 80 and 62 and lands in "Holding".
        if (score >= 62) return "Dialled in";
        if (score >= 45) return "Holding";
        if (score >= 28) return "Slipping";
        return "Cooked";
    }

    static string Explain(int score, string band, string archetype, IReadOnlyList<PressureMoment> moments,
        PressureMoment? worst, int streak, bool hasHr, double confidence)
    {
        if (moments.Count == 0)
            return $"{band} - {score}/100. Nothing in this span put you under pressure, so this is a steadiness read rather than a verdict." +
                   (hasHr ? "" : " Scored from your inputs alone; a heart-rate sensor adds the physiology.");

        // "Held" uses the same 60-point cut as the streak, so the two figures agree.
        int composed = moments.Count(m => m.Score >= 60);
        var sentence = $"{band} - {score}/100. You are {archetype}.";
        var detail = $" You held {composed} of {moments.Count} pressure moments";
        detail += streak >= 2 ? $", with a best run of {streak} in a row." : ".";
        if (worst != null)
        {
            detail += $" Your worst was {worst.TriggerType} at {worst.Clock}" +
                      $"{(worst.HeartRateDelta is > 0 ? $", +{worst.HeartRateDelta:0} BPM" : "")}" +
                      $"{(worst.ResetSeconds is not null ? $", back to normal in {worst.ResetSeconds:0}s." : ", and you never fully settled after it.")}";
        }
        // With heart data, the short-capture note appears only when confidence is under 0.5.
        var note = hasHr ? (confidence < 0.5 ? " Short capture, so treat it as an early read." : "") : " Scored from your inputs and match events; a heart-rate sensor adds the physiology half.";
        return sentence + detail + note;
    }

    // ---- Small statistics ----

    static double QuietLevel(double[] values)
    {
        if (values.Length == 0) return 0;
        // The sort runs on a copy, so the caller's array keeps its order.
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        // Takes the mean of the lowest third, with at least one value. Example: nine readings
        // average the three lowest.
        int take = Math.Max(1, sorted.Length / 3);
        return sorted.Take(take).Average();
    }

    static double Spread(double[] values, double centre)
    {
        if (values.Length == 0) return 1;
        var deviations = values.Select(v => Math.Abs(v - centre)).OrderBy(v => v).ToArray();
        // This is the median absolute deviation around the given centre, scaled by 1.4826 to match
        // a standard deviation on normal data. For an even count it takes the upper of the two
        // middle values.
        return 1.4826 * deviations[deviations.Length / 2];
    }

    static double Clamp(double value) => Math.Clamp(value, 0, 1);
}
