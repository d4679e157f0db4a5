using System.Security.Cryptography;
using System.Text;

namespace TiltTrace.Infrastructure;

/// <summary>
/// One UDP packet between the PC and the paired phone. The PC writes it camelCase and reads the
/// phone's case-insensitively.
/// </summary>
public sealed record BridgePacket(
    string Type,
    long Sequence,
    long PhoneMonoNs,
    string WallUtc,
    int Bpm,
    string DeviceName,
    string SourceId,
    string Signature);

/// <summary>
/// Signs and checks bridge packets with an HMAC-SHA256 keyed from the pairing code, using the same
/// key scheme as <see cref="WindowsRelayProtocol"/>.
/// </summary>
public static class BridgeProtocol
{
    public static string Sign(string pairingCode, string type, long sequence, long phoneMonoNs, string wallUtc, int bpm, string deviceName, string sourceId)
    {
        var key = Convert.FromHexString(WindowsRelayProtocol.DeriveKey(pairingCode));
        var canonical = FormattableString.Invariant($"{type}|{sequence}|{phoneMonoNs}|{wallUtc}|{bpm}|{deviceName}|{sourceId}");
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>A missing or malformed signature is false, never an exception.</summary>
    public static bool Verify(string pairingCode, BridgePacket packet)
    {
        if (string.IsNullOrWhiteSpace(packet.Signature)) return false;
        try
        {
            var expected = Convert.FromHexString(Sign(pairingCode, packet.Type, packet.Sequence, packet.PhoneMonoNs, packet.WallUtc, packet.Bpm, packet.DeviceName, packet.SourceId));
            return CryptographicOperations.FixedTimeEquals(expected, Convert.FromHexString(packet.Signature));
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
