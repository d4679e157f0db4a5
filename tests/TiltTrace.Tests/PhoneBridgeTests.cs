/*
 * Tests the phone bridge over loopback UDP. Phone signs packets the way the companion app does.
 * PairedAsync starts a bridge on a free port and completes the discover and handshake exchange.
 * Each test then either sends heart-rate packets or has the bridge send session, relay and
 * controller messages, and checks the signatures on what arrives. The pairing code shared by both
 * sides signs and verifies every packet.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TiltTrace.Core;
using TiltTrace.Infrastructure;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class PhoneBridgeTests
{
    private const string Code = "246810";
    /// <summary>
    /// Outgoing packets use camelCase names. Replies are read case-insensitively, so either casing
    /// matches.
    /// </summary>
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private static readonly JsonSerializerOptions AnyCase = new() { PropertyNameCaseInsensitive = true };

    /// <summary>A phone on loopback that signs as the companion app does.</summary>
    private sealed class Phone : IDisposable
    {
        /// <summary>
        /// Bound to port 0 on loopback so the system picks a free port. The bridge sees that port
        /// as the sender and replies to it.
        /// </summary>
        private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly IPEndPoint _bridge;
        public Phone(int port) => _bridge = new IPEndPoint(IPAddress.Loopback, port);

        public Task SendAsync(string type, long sequence, int bpm, string code = Code)
        {
            var wall = DateTimeOffset.UtcNow.ToString("O");
            // The signature covers every field of the packet and is made with the given pairing
            // code. A different code gives a signature the bridge rejects.
            var packet = new BridgePacket(type, sequence, 5_000_000_000, wall, bpm, "Test phone", "phone-1",
                BridgeProtocol.Sign(code, type, sequence, 5_000_000_000, wall, bpm, "Test phone", "phone-1"));
            return _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(packet, Camel), _bridge).AsTask();
        }

        public async Task<byte[]> ReceiveAsync()
        {
            // Five seconds, so a missing reply fails the test instead of hanging it.
            using var timeout = new CancellationTokenSource(5000);
            return (await _socket.ReceiveAsync(timeout.Token)).Buffer;
        }

        public void Dispose() => _socket.Dispose();
    }

    private static async Task<(TiltTraceBridgeHeartRateSource Bridge, Phone Phone, ConcurrentQueue<HeartRateSample> Samples)> PairedAsync()
    {
        var port = FreeUdpPort();
        var bridge = new TiltTraceBridgeHeartRateSource(Log(), Code, port);
        var samples = new ConcurrentQueue<HeartRateSample>();
        bridge.SampleReceived += (_, s) => samples.Enqueue(s);
        await bridge.StartAsync(Guid.NewGuid(), new SessionClock(), CancellationToken.None);
        var phone = new Phone(port);
        // A discover packet with sequence 100 and no heart rate asks the bridge to pair.
        await phone.SendAsync("discover", 100, 0);
        var handshake = JsonSerializer.Deserialize<BridgePacket>(await phone.ReceiveAsync(), AnyCase)!;
        // The handshake echoes the discover packet's sequence.
        Assert.Equal(("handshake", 100L), (handshake.Type, handshake.Sequence));
        Assert.True(BridgeProtocol.Verify(Code, handshake));
        // The handshake verifies only under the shared code.
        Assert.False(BridgeProtocol.Verify("135790", handshake));
        return (bridge, phone, samples);
    }

    [Fact]
    public async Task A_paired_phone_heart_rate_becomes_a_sample()
    {
        var (bridge, phone, samples) = await PairedAsync();
        // PairedAsync hands over the bridge and the phone, and these declarations dispose both
        // when the test ends.
        await using var _ = bridge;
        using var __ = phone;
        Assert.Equal(ConnectionState.Streaming, bridge.Status.State);
        Assert.Contains("Test phone paired", bridge.Status.Message);

        await phone.SendAsync("hr", 101, 88);

        await WaitFor(() => !samples.IsEmpty);
        var sample = Assert.Single(samples);
        // Besides the BPM, the sample carries the phone's id and the packet's sequence number.
        Assert.Equal((88, "TILTTRACE_PHONE_BRIDGE", "phone-1", 101L), (sample.Bpm, sample.SourceType, sample.SourceIdentifier, sample.SequenceNumber));
        Assert.Equal("Test phone", bridge.ConnectedDevice);
    }

    [Fact]
    public async Task Packets_signed_with_another_code_out_of_range_or_repeated_are_dropped()
    {
        var (bridge, phone, samples) = await PairedAsync();
        await using var _ = bridge;
        using var __ = phone;

        // Signed with another code, so it fails verification.
        await phone.SendAsync("hr", 101, 90, code: "135790");
        // A bpm of 250 is outside the accepted range.
        await phone.SendAsync("hr", 102, 250);
        await phone.SendAsync("hr", 103, 91);
        // Repeats sequence 103, so it is dropped as a duplicate even though the bpm is new.
        await phone.SendAsync("hr", 103, 92);
        await phone.SendAsync("hr", 104, 93);

        await WaitFor(() => samples.Count >= 2);
        // A short wait so any wrongly accepted packet would arrive before the check.
        await Task.Delay(100);
        // Only the packets with sequences 103 and 104 survive.
        Assert.Equal([91, 93], samples.Select(s => s.Bpm));
    }

    [Fact]
    public async Task After_pairing_session_relay_and_controller_messages_reach_the_phone_signed()
    {
        var (bridge, phone, _) = await PairedAsync();
        await using var _b = bridge;
        using var _p = phone;

        await bridge.SendSessionAsync("""{"state":"recording"}""");
        var session = JsonSerializer.Deserialize<BridgePacket>(await phone.ReceiveAsync(), AnyCase)!;
        // The session packet carries its JSON payload in the DeviceName field.
        Assert.Equal(("session", """{"state":"recording"}"""), (session.Type, session.DeviceName));
        Assert.True(BridgeProtocol.Verify(Code, session));

        await bridge.SendRelayAsync(RelayMessageTypes.Heartbeat, new HeartbeatPayload("idle", 10, null, null));
        var relay = WindowsRelayProtocol.Deserialize(await phone.ReceiveAsync())!;
        Assert.Equal(RelayMessageTypes.Heartbeat, relay.Type);
        // Relay messages have their own envelope and verifier but are signed with the same pairing
        // code.
        Assert.True(WindowsRelayProtocol.Verify(Code, relay));

        await bridge.SendControllerAsync(Pad(Guid.NewGuid(), 1.5, 3.25, buttons: 0x1000), recording: true);
        var controller = JsonSerializer.Deserialize<BridgePacket>(await phone.ReceiveAsync(), AnyCase)!;
        Assert.Equal("controller", controller.Type);
        Assert.True(BridgeProtocol.Verify(Code, controller));
        // The controller packet's DeviceName holds the sample as camelCase JSON, and the 3.25
        // passed to Pad comes back as its stick deflection velocity.
        Assert.Equal(3.25, JsonDocument.Parse(controller.DeviceName).RootElement.GetProperty("stickDeflectionVelocity").GetDouble());
    }
}
