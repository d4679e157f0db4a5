/*
 * Turns successive button-bitmask snapshots into named gesture events. Observe must be called with
 * each new snapshot in time order. It compares each binding's mask against the current and
 * previous snapshot, records press times, and fires "released" on release and, for hold bindings,
 * repeated "held" events while the buttons stay down. Fire applies one per-binding debounce that
 * is shared by both phases.
 */
namespace TiltTrace.Infrastructure;
public sealed record GestureBinding(string Name, ushort ButtonMask, int HoldMs = 0, int DebounceMs = 250);
public sealed record GestureEvent(string Name, string Phase, ushort ButtonsMask, double HeldMs, long MonotonicTimestampNs);
public sealed class ControllerGestureEngine
{
    private readonly IReadOnlyList<GestureBinding> _bindings;
    private ushort _previous;
    private readonly Dictionary<string, long> _pressedAt = new(); private readonly Dictionary<string, long> _lastFired = new();
    public ControllerGestureEngine(IEnumerable<GestureBinding> bindings) { _bindings = [.. bindings]; }
    public IReadOnlyList<GestureBinding> Bindings => _bindings;
    public event EventHandler<GestureEvent>? GestureDetected;
    public void Observe(ushort buttons, long monotonicTimestampNs)
    {
        foreach (var binding in _bindings)
        {
            // A binding counts as down only when all of its mask bits are set; any extra pressed
            // buttons are ignored.
            bool down = (buttons & binding.ButtonMask) == binding.ButtonMask;
            bool wasDown = (_previous & binding.ButtonMask) == binding.ButtonMask;
            if (down && !wasDown) _pressedAt[binding.Name] = monotonicTimestampNs;
            if (!down && wasDown && _pressedAt.Remove(binding.Name, out var started))
            {
                // Nanoseconds become milliseconds, so 1,500,000,000 ns gives 1500 ms, and a
                // negative span is clamped to 0.
                var heldMs = Math.Max(0, (monotonicTimestampNs - started) / 1_000_000d);
                // With HoldMs 0 every release fires; with HoldMs 500 a 300 ms tap fires nothing.
                if (binding.HoldMs == 0 || heldMs >= binding.HoldMs) Fire(binding, "released", buttons, heldMs, monotonicTimestampNs);
            }
            if (down && binding.HoldMs > 0 && _pressedAt.TryGetValue(binding.Name, out started))
            {
                var heldMs = Math.Max(0, (monotonicTimestampNs - started) / 1_000_000d);
                // While the buttons stay held, this repeats at most once per DebounceMs. With
                // HoldMs 1000 and DebounceMs 250 and frequent observations, it fires near 1000,
                // 1250 and 1500 ms.
                if (heldMs >= binding.HoldMs && (!_lastFired.TryGetValue(binding.Name, out var last) || (monotonicTimestampNs - last) / 1_000_000d >= binding.DebounceMs))
                    Fire(binding, "held", buttons, heldMs, monotonicTimestampNs);
            }
        }
        _previous = buttons;
    }
    private void Fire(GestureBinding binding, string phase, ushort buttons, double heldMs, long timestamp)
    {
        // Because both phases share this timestamp, a release within DebounceMs of the last "held"
        // event is suppressed.
        if (_lastFired.TryGetValue(binding.Name, out var last) && (timestamp - last) / 1_000_000d < binding.DebounceMs) return;
        _lastFired[binding.Name] = timestamp;
        GestureDetected?.Invoke(this, new GestureEvent(binding.Name, phase, buttons, heldMs, timestamp));
    }
}
