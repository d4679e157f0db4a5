/*
 * Drives three device sources against real endpoints. The companion UDP heart-rate listener is fed
 * packets from a loopback socket, the XInput controller capture runs with a gesture engine
 * attached, and the Windows media-key sender is called directly. The source tests start a source,
 * collect what its events raise into concurrent queues, and check the connection state it reports
 * before and after stopping.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TiltTrace.Core;
using TiltTrace.Infrastructure;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class DeviceSourceTests
{
    [Fact]
    public async Task Companion_packets_on_loopback_become_samples_and_malformed_ones_are_dropped()
    {
        var port = FreeUdpPort();
        await using var source = new CompanionUdpHeartRateSource(Log(), port);
        // Samples are raised from the source's receiving side while the test thread reads them,
        // hence a concurrent queue.
        var samples = new ConcurrentQueue<HeartRateSample>();
        source.SampleReceived += (_, s) => samples.Enqueue(s);
        var session = Guid.NewGuid();
        await source.StartAsync(session, new SessionClock(), CancellationToken.None);
        Assert.Equal(ConnectionState.Listening, source.Status.State);

        using var phone = new UdpClient();
        var target = new IPEndPoint(IPAddress.Loopback, port);
        // Only the last packet is valid. Text that is not JSON, a bpm of 241 beyond the accepted
        // range, and RR intervals without a bpm are each dropped.
        foreach (var packet in new[] { "not json", """{"bpm":241}""", """{"rr":[800]}""", """{"bpm":84,"rr":[714.8,"x"]}""" })
            await phone.SendAsync(Encoding.UTF8.GetBytes(packet), target);

        await WaitFor(() => !samples.IsEmpty);
        // The pause gives any wrongly accepted packet time to arrive before the single-sample
        // check.
        await Task.Delay(100);
        var sample = Assert.Single(samples);
        Assert.Equal((session, 84, "LOCAL_COMPANION_UDP"), (sample.SessionId, sample.Bpm, sample.SourceType));
        // The non-numeric RR entry is skipped and the numeric one is kept.
        Assert.Equal([714.8], sample.RrIntervalsMs);
        Assert.Equal(ConnectionState.Streaming, source.Status.State);

        await source.StopAsync();
        Assert.Equal(ConnectionState.Disconnected, source.Status.State);
    }

    [Fact]
    public async Task XInput_capture_runs_on_the_stand_in_with_normalized_sticks_speeds_and_gestures()
    {
        // A debounce of 0 lets the binding named "A" on mask 0x1000 fire without waiting.
        var gestures = new ControllerGestureEngine([new GestureBinding("A", 0x1000, DebounceMs: 0)]);
        await using var source = new XInputControllerSource(Log(), gestures);
        var samples = new ConcurrentQueue<ControllerSample>();
        var fired = new ConcurrentQueue<GestureEvent>();
        source.SampleReceived += (_, s) => samples.Enqueue(s);
        source.GestureDetected += (_, g) => fired.Enqueue(g);

        await source.StartAsync(Guid.NewGuid(), new SessionClock(), CancellationToken.None);
        // Waits for at least 24 samples and one gesture before stopping.
        await WaitFor(() => samples.Count >= 24 && !fired.IsEmpty);
        await source.StopAsync();

        // Raw 32767 and -32768 sit at the ends of the range; 16000 past the 7849 deadzone reads as 0.327.
        var leftX = samples.Select(s => Math.Round(s.LeftStickX, 3)).ToHashSet();
        // Assert.Superset checks that every rounded X reading is one of these five values.
        Assert.Superset(new HashSet<double> { 1.0, -1.0, 0.327, -0.327, 0.0 }, leftX);
        Assert.Contains(samples, s => s.RightTrigger == 1f && s.ButtonsMask == 0x2000);
        Assert.All(samples.Skip(1), s => Assert.True(s.StickDeflectionVelocity > 0));
        Assert.Contains(samples, s => s.TriggerActuationVelocity > 0);
        Assert.Equal(("A", "released"), (fired.First().Name, fired.First().Phase));
        // After stopping, this source reports Disabled, while the UDP source above reports
        // Disconnected.
        Assert.Equal(ConnectionState.Disabled, source.Status.State);
    }

    [Fact]
    public void Media_keys_reach_the_window_api_and_refuse_an_unknown_command()
    {
        Assert.True(WindowsMediaController.TrySend(WindowsMediaCommand.PlayPause));
        // A value outside the enum throws rather than returning false.
        Assert.Throws<ArgumentOutOfRangeException>(() => WindowsMediaController.TrySend((WindowsMediaCommand)42));
    }
}
