/*
 * Tests the protocol-level pieces one at a time: relay envelope signing and verification, heart
 * rate measurement parsing, controller gesture firing, share card PNG output, diagnostic log lines
 * and admin PIN checks. Each test builds its input inline or through TestData and asserts on the
 * results. The tests share no state. The culture test changes CurrentCulture and puts it back in a
 * finally block.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;
using TiltTrace.Core;
using TiltTrace.Infrastructure;
using static TiltTrace.Tests.TestData;

namespace TiltTrace.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public void Relay_envelopes_carrying_action_contracts_verify_only_unaltered_and_with_the_same_code()
    {
        var payload = CynezoActionContracts.TapRelay("media.playPause", "req-1", new { VolumeStep = 2 });
        // The envelope is signed with "123 456" and accepted with "123-456" and "123456", so the
        // test expects spaces and dashes in the code to be ignored.
        var envelope = WindowsRelayProtocol.Create("123 456", RelayMessageTypes.ActionInvoke, "pc", 7, payload);
        // Verification runs on the serialized and parsed copy, so the signature has to survive the
        // JSON round trip rather than only match the in-memory object.
        var roundTrip = WindowsRelayProtocol.Deserialize(WindowsRelayProtocol.Serialize(envelope))!;

        Assert.True(WindowsRelayProtocol.Verify("123-456", roundTrip));
        // Different digits must fail even though the envelope itself is unaltered.
        Assert.False(WindowsRelayProtocol.Verify("654321", roundTrip));
        Assert.False(WindowsRelayProtocol.Verify("123456", roundTrip with { Sequence = 8 }));
        // A signature that is not hex must give false rather than throw.
        Assert.False(WindowsRelayProtocol.Verify("123456", roundTrip with { Signature = "not-hex" }));
        Assert.False(WindowsRelayProtocol.Verify("123456", roundTrip with { Version = 2 }));
        var invoke = roundTrip.Payload.Deserialize<ActionInvokePayload>(WindowsRelayProtocol.JsonOptions)!;
        Assert.Equal((CynezoActionContracts.TapRelayTarget, "media.playPause", "req-1"), (invoke.Target, invoke.Action, invoke.RequestId));
        // The anonymous object's VolumeStep comes back as "volumeStep", so the protocol's
        // JsonOptions camel-cases payload properties.
        Assert.Equal(2, invoke.Arguments.GetProperty("volumeStep").GetInt32());
        Assert.Equal(CynezoActionContracts.LastDoseTarget, CynezoActionContracts.LastDose("log", "req-2", new { }).Target);

        // Signed under German regional settings, checked under US ones.
        var culture = CultureInfo.CurrentCulture;
        // German settings format numbers differently from US ones. Verification must still pass,
        // so the signed text cannot depend on the current culture.
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var german = WindowsRelayProtocol.Serialize(WindowsRelayProtocol.Create("123456", RelayMessageTypes.ActionInvoke, "pc", 9, payload));
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.True(WindowsRelayProtocol.Verify("123456", WindowsRelayProtocol.Deserialize(german)!));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Heart_rate_measurements_parse_each_flagged_field_and_reject_truncated_payloads()
    {
        // 16-bit rate 300 with contact supported but absent, energy 0x0102, two RR intervals.
        var wide = HeartRateMeasurementParser.Parse([0x1D, 0x2C, 0x01, 0x02, 0x01, 0x00, 0x04, 0x00, 0x02]);
        // The flags 0x1D set the 16-bit rate, contact supported but not detected, energy and RR
        // bits. So 0x2C,0x01 is 300, 0x02,0x01 is 258, and the RR values 0x0400 and 0x0200, in
        // 1/1024 s units, are 1000 and 500 ms.
        Assert.Equal((300, false, 0x0102, 0.0), (wide.Bpm, wide.SensorContact, wide.EnergyExpendedKj, wide.Quality));
        Assert.Equal([1000.0, 500.0], wide.RrIntervalsMs);

        // 0x06 sets both contact bits, so contact is true, and the 8-bit rate is 72.
        var narrow = HeartRateMeasurementParser.Parse([0x06, 72]);
        Assert.Equal((72, true, 1.0), (narrow.Bpm, narrow.SensorContact, narrow.Quality));
        Assert.Null(HeartRateMeasurementParser.Parse([0x00, 72]).SensorContact);
        // This has the same contact bits as the wide case but a quality of 0.2 rather than 0.0.
        // The expected quality therefore depends on more than contact, here on a rate of 72 versus
        // 300.
        Assert.Equal(0.2, HeartRateMeasurementParser.Parse([0x04, 72]).Quality);

        // A lone flags byte has no rate. In the second case, 0x01 asks for a 16-bit rate but only
        // one byte follows.
        Assert.Throws<FormatException>(() => HeartRateMeasurementParser.Parse([0x00]));
        Assert.Throws<FormatException>(() => HeartRateMeasurementParser.Parse([0x01, 0x48]));
    }

    [Fact]
    public void Gestures_fire_on_release_of_the_whole_mask_and_while_held_past_the_threshold()
    {
        // Combo has no hold time and must fire on release of both bits. Hold must fire while
        // 0x0010 stays down for 500 ms.
        var engine = new ControllerGestureEngine([new GestureBinding("Combo", 0x3000), new GestureBinding("Hold", 0x0010, HoldMs: 500)]);
        var fired = new List<(string, string)>();
        engine.GestureDetected += (_, g) => fired.Add((g.Name, g.Phase));
        // Timestamps are in nanoseconds, so ms converts milliseconds.
        const long ms = 1_000_000;

        engine.Observe(0x1000, 0);          // only half of the combo
        engine.Observe(0x0000, 10 * ms);
        engine.Observe(0x3000, 20 * ms);
        engine.Observe(0x0000, 30 * ms);    // combo released
        engine.Observe(0x3000, 40 * ms);
        engine.Observe(0x0000, 50 * ms);    // within the debounce of the last firing
        engine.Observe(0x0010, 1000 * ms);
        engine.Observe(0x0010, 1400 * ms);  // held 400 ms: not yet
        engine.Observe(0x0010, 1500 * ms);  // held 500 ms
        engine.Observe(0x0000, 1600 * ms);  // release within the debounce of the hold

        // The release at 50 ms comes 20 ms after Combo fired at 30 ms and is suppressed. Hold
        // fires once, at 1500 ms.
        Assert.Equal([("Combo", "released"), ("Hold", "held")], fired);
    }

    [Theory]
    [InlineData(ShareCardFormat.Landscape, 1200, 675)]
    [InlineData(ShareCardFormat.Story, 1080, 1920)]
    public void Share_cards_are_written_as_pngs_of_their_format(ShareCardFormat format, int width, int height)
    {
        var summary = new AnalyticsEngine().Calculate(TiltedSession());

        var path = new ShareCardRenderer().Render(summary, TempFolder(), format);

        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, bytes[..4]);
        // The IHDR width and height start at bytes 16 and 20: 8 signature bytes, then a 4-byte
        // length and the 4-byte chunk type.
        Assert.Equal((width, height), (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20))));
    }

    [Fact]
    public async Task Diagnostics_write_one_line_per_message_with_the_exception()
    {
        var log = Log();

        await log.WriteAsync("Area", "first\nsecond", new InvalidOperationException("boom"));
        await log.WriteAsync("Area", "next");

        var lines = await File.ReadAllLinesAsync(log.CurrentLogPath);
        // The embedded newline must not split an entry, so two writes give exactly two lines.
        Assert.Equal(2, lines.Length);
        // The newline becomes a space, and the exception follows " | " as its full type name and
        // message.
        Assert.Contains("[Area] first second | System.InvalidOperationException: boom", lines[0]);
    }

    [Fact]
    public void Admin_access_refuses_blank_and_wrong_pins()
    {
        // A null PIN must give false rather than throw.
        Assert.False(AdminAccess.Validate(null!));
        Assert.False(AdminAccess.Validate("  "));
        Assert.False(AdminAccess.Validate("000-000"));
    }
}
