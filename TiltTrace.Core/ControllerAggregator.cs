/*
 * Groups controller samples by whole session second, in ascending order, and reduces each second
 * to average stick and trigger velocities, a count of new button presses and a weighted intensity
 * score.
 */
using System.Numerics;

namespace TiltTrace.Core;

public static class ControllerAggregator
{
    public static IReadOnlyList<ControllerSecondBucket> Aggregate(IEnumerable<ControllerSample> samples)
    {
        return samples
            .GroupBy(x => (int)Math.Floor(x.SessionElapsedSeconds))
            .OrderBy(x => x.Key)
            .Select(group =>
            {
                var ordered = group.OrderBy(x => x.SessionElapsedSeconds).ToArray();
                var buttonCount = 0;
                ushort previous = 0;

                foreach (var sample in ordered)
                {
                    // Counts only bits set now but not in the previous sample; previous restarts
                    // at zero each second, so buttons held across a boundary count again.
                    buttonCount += BitOperations.PopCount(sample.ButtonsMask & ~(uint)previous);
                    previous = sample.ButtonsMask;
                }

                var stick = ordered.Average(x => x.StickDeflectionVelocity);
                var trigger = ordered.Average(x => x.TriggerActuationVelocity);
                // The button term caps at eight presses; for example, stick 0.4, trigger 0.2 and
                // four presses give 0.22 + 0.05 + 0.10 = 0.37.
                var intensity = 0.55 * stick + 0.25 * trigger + 0.20 * Math.Min(1.0, buttonCount / 8.0);
                return new ControllerSecondBucket(group.Key, stick, trigger, buttonCount, intensity);
            })
            .ToArray();
    }
}
