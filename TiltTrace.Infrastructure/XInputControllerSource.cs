/*
 * Polls XInput controller slot 0 on a long-running background loop about sixty times a second.
 * Each connected read becomes a ControllerSample with deadzone-normalised sticks, triggers scaled
 * to 0..1, and stick and trigger speeds measured against the previous connected read.
 * StatusChanged fires on connect and disconnect transitions and when capture stops. Button masks
 * feed an optional gesture engine, whose detections are re-raised from this source. A poll error
 * is logged and the loop carries on; StopAsync cancels, awaits the loop and clears state so
 * StartAsync can run again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

public sealed class XInputControllerSource : IControllerSource, IAsyncDisposable
{
    private readonly LocalDiagnostics _log;
    private readonly ControllerGestureEngine? _gestures;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    public AdapterStatus Status { get; private set; } = new(ConnectionState.Disabled, "Controller not detected", DateTimeOffset.UtcNow);
    public event EventHandler<AdapterStatus>? StatusChanged;
    public event EventHandler<ControllerSample>? SampleReceived;
    public event EventHandler<GestureEvent>? GestureDetected;
    public IReadOnlyList<GestureBinding> GestureBindings => _gestures?.Bindings ?? Array.Empty<GestureBinding>();

    public XInputControllerSource(LocalDiagnostics log, ControllerGestureEngine? gestures = null)
    {
        _log = log;
        _gestures = gestures;
        // Subscribers see this source as the sender, so they never need the engine itself.
        if (_gestures is not null) _gestures.GestureDetected += (_, gesture) => GestureDetected?.Invoke(this, gesture);
    }

    public Task StartAsync(Guid sessionId, ISessionClock clock, CancellationToken cancellationToken)
    {
        // While a loop exists, a second start does nothing, and its session, clock and token are
        // ignored.
        if (_loop is not null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Unwrap yields the task of the async loop itself, so StopAsync waits for the whole loop
        // and not just its first await.
        _loop = Task.Factory.StartNew(() => PollAsync(sessionId, clock, _cts.Token), _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        return Task.CompletedTask;
    }

    private async Task PollAsync(Guid sessionId, ISessionClock clock, CancellationToken token)
    {
        // All-zero default, so the first sample's speeds are measured from a resting pad.
        var previous = new XInputGamepad();
        var previousTime = clock.ElapsedSeconds;
        var wasConnected = false;
        while (!token.IsCancellationRequested)
        {
            var loopStart = Stopwatch.GetTimestamp();
            try
            {
                // A zero return (ERROR_SUCCESS) means a pad is present at index 0; any other code
                // counts as disconnected.
                var connected = XInputGetState(0, out var state) == 0;
                if (connected)
                {
                    if (!wasConnected) SetStatus(ConnectionState.Connected, "XInput controller connected");
                    var now = clock.ElapsedSeconds;
                    // A 1 ms floor keeps the speed divisions finite when the clock has not
                    // advanced.
                    var delta = Math.Max(0.001, now - previousTime);
                    var gp = state.Gamepad;
                    // 7849 and 8689 match XInput's default left and right thumb deadzones.
                    var currentLx = NormalizeStick(gp.ThumbLX, 7849);
                    var currentLy = NormalizeStick(gp.ThumbLY, 7849);
                    var currentRx = NormalizeStick(gp.ThumbRX, 8689);
                    var currentRy = NormalizeStick(gp.ThumbRY, 8689);
                    var previousLx = NormalizeStick(previous.ThumbLX, 7849);
                    var previousLy = NormalizeStick(previous.ThumbLY, 7849);
                    var previousRx = NormalizeStick(previous.ThumbRX, 8689);
                    var previousRy = NormalizeStick(previous.ThumbRY, 8689);
                    // Sum of both sticks' straight-line travel per second: a left stick moving 0
                    // to 0.5 over 0.016 s gives 31.25.
                    var stickSpeed = (Math.Sqrt(Math.Pow(currentLx - previousLx, 2) + Math.Pow(currentLy - previousLy, 2)) + Math.Sqrt(Math.Pow(currentRx - previousRx, 2) + Math.Pow(currentRy - previousRy, 2))) / delta;
                    var lt = gp.LeftTrigger / 255f;
                    var rt = gp.RightTrigger / 255f;
                    // Raw trigger changes scaled to 0..1 per second: right trigger 0 to 255 over
                    // 0.02 s gives 50.
                    var trigSpeed = (Math.Abs(gp.LeftTrigger - previous.LeftTrigger) + Math.Abs(gp.RightTrigger - previous.RightTrigger)) / 255.0 / delta;
                    _gestures?.Observe(gp.Buttons, clock.MonotonicTimestampNs);
                    SampleReceived?.Invoke(this, new ControllerSample(sessionId, now, clock.MonotonicTimestampNs, currentLx, currentLy, currentRx, currentRy, lt, rt, gp.Buttons, stickSpeed, trigSpeed));
                    // Updated only while connected, so after a reconnect the first speeds span the
                    // whole gap.
                    previous = gp;
                    previousTime = now;
                }
                else if (wasConnected)
                {
                    SetStatus(ConnectionState.Disabled, "Controller disconnected · session continues");
                }
                wasConnected = connected;
            }
            catch (Exception ex)
            {
                // wasConnected is left as it was, so a transition is rechecked on the next pass.
                await _log.WriteAsync("Controller", "XInput polling error.", ex);
            }
            // The delay aims for a 16.667 ms period: a 4 ms poll waits 12.667 ms, and the 1 ms
            // minimum still yields after slow passes.
            var elapsed = (Stopwatch.GetTimestamp() - loopStart) * 1000.0 / Stopwatch.Frequency;
            try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1.0, 16.667 - elapsed)), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    [DllImport("xinput1_4.dll")] private static extern uint XInputGetState(uint dwUserIndex, out XInputState state);
    private static float NormalizeStick(short value, int deadzone)
    {
        // Widened to int because the absolute value of short.MinValue does not fit in a short.
        var magnitude = Math.Abs((int)value);
        if (magnitude <= deadzone) return 0;
        // Example: 20000 with deadzone 7849 gives 12151 / 24918, about 0.488; -32768 slightly
        // exceeds -1 and is clamped.
        var normalized = (magnitude - deadzone) / (short.MaxValue - (float)deadzone);
        return Math.Clamp(Math.Sign(value) * normalized, -1, 1);
    }
    private void SetStatus(ConnectionState state, string message)
    {
        Status = new AdapterStatus(state, message, DateTimeOffset.UtcNow);
        StatusChanged?.Invoke(this, Status);
    }
    public async Task StopAsync()
    {
        // Never started or already stopped.
        if (_cts is null) return;
        _cts.Cancel();
        // Anything the loop throws on shutdown, including cancellation, is discarded.
        if (_loop is not null) { try { await _loop; } catch { } }
        _cts.Dispose(); _cts = null; _loop = null;
        SetStatus(ConnectionState.Disabled, "Controller capture stopped");
    }
    public async ValueTask DisposeAsync() => await StopAsync();
    /// <summary>
    /// Field order follows the native XINPUT_GAMEPAD layout that P/Invoke fills sequentially.
    /// </summary>
    private struct XInputGamepad { public ushort Buttons; public byte LeftTrigger, RightTrigger; public short ThumbLX, ThumbLY, ThumbRX, ThumbRY; }
    private struct XInputState { public uint PacketNumber; public XInputGamepad Gamepad; }
}
