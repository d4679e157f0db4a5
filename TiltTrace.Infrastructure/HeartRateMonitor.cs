using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace TiltTrace.Infrastructure;

/// <summary>Heart-rate bytes converted to beat-to-beat timing.</summary>
/// <param name="Bpm">Instantaneous heart rate in beats per minute.</param>
/// <param name="RrIntervalsMs">Zero or more R-R intervals in milliseconds.</param>
public sealed record HeartRateMeasurement(
    int Bpm,
    IReadOnlyList<double> RrIntervalsMs,
    bool? SensorContact,
    int? EnergyExpendedKj,
    double Quality);

/// <summary>Conservative parser for the Bluetooth SIG Heart Rate Measurement characteristic.</summary>
public static class HeartRateMeasurementParser
{
    public static HeartRateMeasurement Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2) throw new FormatException("Heart-rate payload is too short.");
        byte flags = data[0];
        int offset = 1;
        int bpm;
        // Bit 0 selects a 16-bit little-endian rate instead of one byte.
        if ((flags & 0x01) != 0)
        {
            Ensure(data, offset, 2);
            bpm = data[offset] | (data[offset + 1] << 8);
            offset += 2;
        }
        else bpm = data[offset++];
        int? energy = null;
        if ((flags & 0x08) != 0)
        {
            Ensure(data, offset, 2);
            energy = data[offset] | (data[offset + 1] << 8);
            offset += 2;
        }
        var rr = new List<double>();
        if ((flags & 0x10) != 0)
            for (; offset + 1 < data.Length; offset += 2)
            {
                int raw = data[offset] | (data[offset + 1] << 8);
                // R-R values arrive in 1/1024 s units; 1000/1024 converts to ms, so raw 1024
                // becomes 1000.0 and raw 800 becomes 781.2.
                rr.Add(Math.Round(raw * (1000.0 / 1024.0), 1));
            }
        // Bit 2 says contact is supported; only then does bit 1 report contact, otherwise null.
        bool? contact = (flags & 0x04) == 0 ? null : (flags & 0x02) != 0;
        double quality = contact == false ? 0.2 : 1.0;
        // A rate outside 35–240 bpm forces quality to zero, overriding the contact-based score.
        if (bpm < 35 || bpm > 240) quality = 0;
        return new HeartRateMeasurement(bpm, rr, contact, energy, quality);
    }

    private static void Ensure(ReadOnlySpan<byte> data, int offset, int length)
    {
        if (offset + length > data.Length) throw new FormatException("Heart-rate payload ended before its flagged fields.");
    }
}
