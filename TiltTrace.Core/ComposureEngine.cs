using System;
using System.Collections.Generic;
using System.Linq;

namespace TiltTrace.Core;

/// <summary>
/// Turns raw TiltTrace captures into the composure reading the app shows.
///
/// Offline <see cref="Calculate"/> scores a whole saved session; <see cref="CalculateLive"/> scores the
/// trailing <see cref="LiveWindowSeconds"/> of a match in progress. Both combine the same factors,
/// weighted by which of them had data in the scored span.
///
/// Heart rate, controller input and match events each contribute their own factors, so a span without
/// heart rate is still scored from input and events, and only a span with no usable data at all is
/// reported as "Not enough data".
/// </summary>
public sealed class ComposureEngine
{
    public const string Version = "Composure-v1.2";

    /// <summary>How far back <see cref="CalculateLive"/> looks for the trailing score.</summary>
    public const double LiveWindowSeconds = 90;

    private static readonly HashSet<string> PositiveEvents = new(StringComparer.OrdinalIgnoreCase)
    {
        "GoalScored",
        "OvertimeGoal",
        "EpicSave",
        "Save",
        "Assist",
        "Shot",
        "DemolitionInflicted",
    };

    private static readonly HashSet<string> NegativeEvents = new(StringComparer.OrdinalIgnoreCase)
    {
        "GoalConceded",
        "DemolitionConceded",
    };

    /// <summary>Score the whole session; <paramref name="summary"/>, when given, supplies the recovery windows after negative events.</summary>
    public ComposureScore Calculate(SessionData session, SessionSummary? summary = null)
        => Calculate(session, summary, from: 0, to: double.MaxValue, live: false);

    /// <summary>Score the trailing <see cref="LiveWindowSeconds"/> of an in-progress session.</summary>
    public ComposureScore CalculateLive(SessionData session, double nowElapsedSeconds)
        => Calculate(session, null, from: Math.Max(0, nowElapsedSeconds - LiveWindowSeconds), to: nowElapsedSeconds, live: true);

    private ComposureScore Calculate(
        SessionData session,
        SessionSummary? summary,
        double from,
        double to,
        bool live)
    {
        // The samples are ordered so that first and last give the covered time span, and so that
        // spike hysteresis runs in time order.
        var hr = session.HeartRateSamples.Where(x => x.Quality > 0 && x.Bpm is >= 35 and <= 240 && x.SessionElapsedSeconds >= from && x.SessionElapsedSeconds <= to)
            .OrderBy(x => x.SessionElapsedSeconds).ToArray();
        var controller = session.ControllerSamples.Where(x => x.SessionElapsedSeconds >= from && x.SessionElapsedSeconds <= to)
            .OrderBy(x => x.SessionElapsedSeconds).ToArray();
        var events = session.GameEvents.Where(x => x.SessionElapsedSeconds >= from && x.SessionElapsedSeconds <= to)
            .OrderBy(x => x.SessionElapsedSeconds).ToArray();
        var factors = new List<ComposureFactor>();

        // Resting baseline: median BPM over up to the first 60 valid samples. Robust to spikes from the start.
        var restHr = session.HeartRateSamples.Where(x => x.Quality > 0 && x.Bpm is >= 35 and <= 240)
            .OrderBy(x => x.SessionElapsedSeconds).Take(60).Select(x => (double)x.Bpm).ToArray();
        var baseline = Median(restHr);
        // Resting heart-rate variability, measured as the median absolute deviation from that baseline,
        // scaled by 1.4826 into a standard-deviation estimate. Falls back to 3% of baseline (at least 1 BPM)
        // when the deviation is below 1 BPM.
        var mad = 1.4826 * Median(restHr.Select(x => Math.Abs(x - baseline)).ToArray());
        // A perfectly flat resting trace, or an empty one (baseline 0), would make mad zero and
        // the spike threshold collapse onto the baseline, so a floor of at least 1 BPM is
        // enforced. At a baseline of 70, the floor becomes 2.1 BPM.
        if (mad < 1) mad = Math.Max(1, baseline * 0.03);

        var totalWeight = 0.0;
        var hrFactor = 0.0;
        var spikeFactor = 0.0;
        var recoveryFactor = 0.0;
        if (hr.Length >= 2 && restHr.Length > 0)
        {
            // Steadiness hits zero once the mean deviation reaches the larger of 3 sigma or 18
            // BPM. An average 9 BPM off baseline with a small sigma scores 1 - 9/18 = 0.5.
            var ceiling = Math.Max(3 * mad, 18);
            var mean = hr.Average(x => Math.Abs(x.Bpm - baseline));
            var steadiness = 1 - Clamp(mean / ceiling);
            hrFactor = 0.22;
            totalWeight += hrFactor;
            factors.Add(new ComposureFactor("HeartRateSteadiness", steadiness, hrFactor, $"Heart rate averaged {hr.Average(x => x.Bpm):0} BPM against a {baseline:0} BPM baseline."));

            var spikes = CountSpikes(hr, baseline, mad);
            // The span is floored at one second, expressed in minutes, so that two samples with
            // the same timestamp do not divide by zero. Over a 3-minute span, 3 spikes gives 1 per
            // minute and a factor of 0.5.
            var minutes = Math.Max(1.0 / 60, (hr[^1].SessionElapsedSeconds - hr[0].SessionElapsedSeconds) / 60);
            var spikeRate = spikes / minutes;
            // 2 spikes per minute reads as fully red. A spike is >= 2 sigma above baseline.
            var f = 1 - Clamp(spikeRate / 2);
            spikeFactor = 0.16;
            totalWeight += spikeFactor;
            factors.Add(new ComposureFactor("SpikeControl", f, spikeFactor, spikes == 0 ? "No heart-rate spikes above the tilt threshold." : $"{spikes} heart-rate spike{(spikes == 1 ? "" : "s")} above {2 * mad:0} BPM over baseline."));

            // Recovery is scored only over the windows that follow negative events.
            var negative = summary?.DerivedWindows.Where(x => NegativeEvents.Contains(x.TriggerEventType)).ToArray() ?? Array.Empty<DerivedEventWindow>();
            if (negative.Length > 0)
            {
                // Halving in 60 s or more scores 0. Averaging 15 s scores 0.75.
                var recovery = 1 - Clamp(negative.Average(x => x.RecoveryHalfLifeSeconds) / 60);
                recoveryFactor = 0.14;
                totalWeight += recoveryFactor;
                factors.Add(new ComposureFactor("Recovery", recovery, recoveryFactor, $"Heart rate fell back halfway in {negative.Average(x => x.RecoveryHalfLifeSeconds):0}s on average after conceding."));
            }
        }

        // How the stick and trigger moved in the opening minute of the session, compared to the scored span.
        // Faster, more frantic input than that opening baseline lowers the score.
        var inputFactor = 0.0;
        var buttonFactor = 0.0;
        if (controller.Length >= 2)
        {
            // The opening baseline always comes from the whole session's first 60 seconds, not the
            // scored span. A live window that lies inside that minute is therefore compared
            // largely against itself.
            var openingTrace = session.ControllerSamples.Where(x => x.SessionElapsedSeconds <= 60).ToArray();
            var openingStickSpeed = openingTrace.Length == 0 ? 0.0 : openingTrace.Average(x => x.StickDeflectionVelocity);
            var openingTriggerSpeed = openingTrace.Length == 0 ? 0.0 : openingTrace.Average(x => x.TriggerActuationVelocity);
            var stickSpeed = controller.Average(x => x.StickDeflectionVelocity);
            var triggerSpeed = controller.Average(x => x.TriggerActuationVelocity);

            // Each channel is compared within its own baseline, then combined stick-weighted. A channel
            // without a usable opening baseline (fewer than 10 opening samples or no movement) is left out
            // rather than compared against zero.
            var hasStick = openingTrace.Length >= 10 && openingStickSpeed > 0;
            var hasTrigger = openingTrace.Length >= 10 && openingTriggerSpeed > 0;
            if (hasStick || hasTrigger)
            {
                var stickIncrease = hasStick ? Clamp((stickSpeed - openingStickSpeed) / openingStickSpeed) : 0.0;
                var triggerIncrease = hasTrigger ? Clamp((triggerSpeed - openingTriggerSpeed) / openingTriggerSpeed) : 0.0;
                var stickWeight = hasStick ? 0.6 : 0.0;
                var triggerWeight = hasTrigger ? 0.4 : 0.0;
                // Weighted mean of the channels that have a baseline: with both, stick 0.6 and
                // trigger 0.4; with one, that channel alone (e.g. stick +50%, trigger +100% gives
                // 0.5*0.6 + 1.0*0.4 = 0.7). Each channel is already clamped, so a slowdown counts
                // as 0, not a bonus.
                var increase = (stickIncrease * stickWeight + triggerIncrease * triggerWeight) / (stickWeight + triggerWeight);
                var value = 1 - Clamp(increase);
                // One channel alone carries less weight than both together, so a single-channel
                // reading moves the blended score less.
                inputFactor = hasStick && hasTrigger ? 0.18 : 0.11;
                var inputDetail = increase > 0.35
                    ? "Stick and trigger inputs got noticeably more frantic than your opening minute."
                    : "Stick and trigger inputs stayed close to your settled baseline.";
                totalWeight += inputFactor;
                factors.Add(new ComposureFactor("InputSmoothness", value, inputFactor, inputDetail));
            }

            // Button presses per second in the span, compared to the opening minute. Scored only when
            // the opening minute had button presses to compare against.
            var buttonBuckets = ControllerAggregator.Aggregate(controller);
            var meanButtons = buttonBuckets.Count == 0 ? 0.0 : buttonBuckets.Average(b => b.ButtonPressesCount);
            var openingButtons = openingTrace.Length == 0
                ? Array.Empty<ControllerSecondBucket>()
                : ControllerAggregator.Aggregate(openingTrace);
            var openingMeanButtons = openingButtons.Count == 0 ? 0.0 : openingButtons.Average(b => b.ButtonPressesCount);
            if (openingMeanButtons > 0)
            {
                // The denominator is floored at 1 press per second, so a low opening rate does not
                // turn small increases into full penalties. Going from 0.5 to 1.5 presses per
                // second gives 1 - 1.0/1 = 0.
                var value = 1 - Clamp((meanButtons - openingMeanButtons) / Math.Max(1, openingMeanButtons));
                buttonFactor = 0.10;
                totalWeight += buttonFactor;
                factors.Add(new ComposureFactor("ButtonControl", value, buttonFactor, $"Around {meanButtons:0.0} button presses per second (baseline {openingMeanButtons:0.0})."));
            }
        }

        // Match events in the span: the share of positive events among positive and negative ones.
        var executionFactor = 0.0;
        var goodEvents = events.Count(x => PositiveEvents.Contains(x.EventType));
        var badEvents = events.Count(x => NegativeEvents.Contains(x.EventType));
        if (goodEvents + badEvents > 0)
        {
            var value = (double)goodEvents / (goodEvents + badEvents);
            // In live mode the Outcome factor is absent, so events carry more weight.
            executionFactor = live ? 0.20 : 0.14;
            totalWeight += executionFactor;
            factors.Add(new ComposureFactor("Execution", value, executionFactor, $"{goodEvents} positive and {badEvents} negative match event{(goodEvents + badEvents == 1 ? "" : "s")} in this span."));
        }

        var outcomeFactor = 0.0;
        // Only ended, non-aborted sessions score a result. Any outcome other than Win or Draw
        // counts as 0.
        if (!live && session.EndedAtUtc is not null && session.Outcome != MatchOutcome.Aborted)
        {
            var result = session.Outcome switch
            {
                MatchOutcome.Win => 1.0,
                MatchOutcome.Draw => 0.5,
                _ => 0.0,
            };
            outcomeFactor = 0.06;
            totalWeight += outcomeFactor;
            factors.Add(new ComposureFactor("Outcome", result, outcomeFactor, "Match result: " + session.Outcome.ToString().ToLowerInvariant() + "."));
        }

        // Only a span with no usable data in any modality gets the dedicated "nothing captured" reading.
        if (totalWeight <= 0)
            return new ComposureScore(50, 0, "Not enough data", "No heart-rate, controller or match data was captured for this span, so no Cooked/Cracked score can be given.", factors, Version);
        // Dividing by the summed weights renormalises over the factors present. Input 0.8 at 0.18
        // with execution 0.5 at 0.14 gives (0.144 + 0.07) / 0.32 = 0.669, which scores 67.
        var raw = factors.Sum(f => f.Value * f.Weight) / totalWeight;

        var score = (int)Math.Round(100 * Clamp(raw), MidpointRounding.AwayFromZero);
        var elapsed = SessionSpan(session);
        // A full-session call passes to = double.MaxValue, so the session's own span is used. A
        // live call uses the window length, trimmed to the data actually recorded and never below
        // 1 second, so coverage ratios never divide by zero.
        var effectiveElapsed = to == double.MaxValue ? elapsed : Math.Max(1, Math.Min(to, elapsed) - from);
        var confidence = Confidence(hr, controller, events.Length, effectiveElapsed, totalWeight);
        var band = BandFor(score);
        return new ComposureScore(score, Math.Round(confidence, 2), band, Explain(score, band, confidence, factors, hr.Length >= 2), factors, Version);
    }

    /// <summary>
    /// Uncalibrated stress-spike count: baseline + 2*sigma threshold, rearmed with hysteresis so one
    /// continuous spike is counted once rather than once per sample above the line.
    /// </summary>
    private static int CountSpikes(HeartRateSample[] hr, double baseline, double sigma)
    {
        var threshold = baseline + 2 * sigma;
        // With baseline 70 and sigma 4, a spike starts at 78 BPM and rearms below 76 BPM.
        var rearmMargin = sigma / 2;
        var count = 0;
        var armed = false;
        foreach (var sample in hr)
        {
            if (sample.Bpm >= threshold)
            {
                // Arming makes a continuous run above the threshold count once. The count rearms
                // only after the BPM drops below threshold minus half a sigma, so jitter around
                // the line does not add spikes.
                if (!armed) { count++; armed = true; }
            }
            else if (sample.Bpm < threshold - rearmMargin)
            {
                armed = false;
            }
        }
        return count;
    }

    /// <summary>
    /// LastOrDefault takes the last stored item, which is taken as the latest timestamp. The result
    /// is never below 1 second.
    /// </summary>
    private static double SessionSpan(SessionData session) =>
        Math.Max(1, new[]
        {
            session.GameEvents.LastOrDefault()?.SessionElapsedSeconds ?? 0,
            session.HeartRateSamples.LastOrDefault()?.SessionElapsedSeconds ?? 0,
            session.ControllerSamples.LastOrDefault()?.SessionElapsedSeconds ?? 0,
        }.Max());

    private static double Confidence(
        HeartRateSample[] hr,
        ControllerSample[] controller,
        int eventCount,
        double span,
        double totalWeight)
    {
        var hrCoverage = hr.Length < 2 ? 0 : Clamp((hr[^1].SessionElapsedSeconds - hr[0].SessionElapsedSeconds) / span);
        var controllerCoverage = controller.Length < 2 ? 0 : Clamp((controller[^1].SessionElapsedSeconds - controller[0].SessionElapsedSeconds) / span);
        // Five or more events count as full event coverage.
        var eventCoverage = Clamp(eventCount / 5.0);
        // The denominators come from the factor weights that can appear together. With heart rate:
        // 0.22 + 0.16 + 0.14 + 0.18 + 0.10 + 0.14 + 0.06 = 1.00 at most, and 0.9 counts as full.
        // Without it: 0.18 + 0.10 + 0.14 + 0.06 = 0.48.
        var effectiveTotal = hr.Length >= 2 ? 0.9 : 0.48;
        var weightCoverage = Clamp(totalWeight / effectiveTotal);
        if (hr.Length < 2)
        {
            // Without heart rate, controller coverage carries most of the confidence, capped at 0.75.
            var blindConfidence = 0.55 * controllerCoverage + 0.25 * eventCoverage + 0.20 * weightCoverage;
            // A reading without heart rate is capped at 0.75, below the 0.95 cap used when heart
            // rate is present.
            return Math.Min(0.75, blindConfidence);
        }

        var confidence = 0.45 * hrCoverage + 0.25 * controllerCoverage + 0.15 * eventCoverage + 0.15 * weightCoverage;
        return Math.Min(0.95, confidence);
    }

    /// <summary>
    /// Bands are checked from the top down, so 80 is Cracked and 79 is Dialled in.
    /// </summary>
    private static string BandFor(int score) => score switch
    {
        >= 80 => "Cracked",
        >= 62 => "Dialled in",
        >= 45 => "Holding",
        >= 28 => "Slipping",
        _ => "Cooked",
    };

    private static string Explain(int score, string band, double confidence, IReadOnlyList<ComposureFactor> factors, bool hasPhysiology)
    {
        // The strongest and weakest factors are picked by value, and only their details are
        // quoted. Ties keep insertion order.
        var driven = factors.Where(f => f.Weight > 0).OrderByDescending(f => f.Value).ToArray();
        if (driven.Length == 0) return "No usable signal was captured for this span.";
        var strongest = driven[0];
        var weakest = driven[^1];
        var prefix = confidence < 0.4 ? $"Early read: {band} ({score}/100)." : $"{band} - {score}/100.";
        var body = driven.Length == 1 ? " " + strongest.Detail : " " + strongest.Detail + " " + weakest.Detail;
        if (!hasPhysiology)
        {
            // Without a heart-rate stream the score rests on controller input and match events only,
            // so the wording says so.
            var tail = confidence < 0.4
                ? " Scored from your controller input and match events only, over a short capture - treat it as provisional."
                : " Scored from your controller input and match events. Add a heart-rate sensor and it also reads how your body responded.";
            return prefix + body + tail;
        }
        var qualifier = confidence < 0.4
            ? " Confidence is low because only part of the session was captured, so treat this as provisional."
            : confidence < 0.7
                ? " Confidence is moderate - some streams were missing or short."
                : factors.Any(f => f.Name == "Execution")
                    ? " Confidence is good: heart rate, controller input and match events were all captured."
                    : " Confidence is good: heart rate and controller input were captured, but no match events were scored.";
        return prefix + body + qualifier;
    }

    internal static double Median(double[] values)
    {
        if (values.Length == 0) return 0;
        var copy = (double[])values.Clone();
        Array.Sort(copy);
        var middle = copy.Length / 2;
        // An even count averages the two middle values: [60, 62, 70, 90] gives 66.
        return copy.Length % 2 == 0 ? (copy[middle - 1] + copy[middle]) / 2 : copy[middle];
    }

    private static double Clamp(double value) => Math.Clamp(value, 0, 1);
}
