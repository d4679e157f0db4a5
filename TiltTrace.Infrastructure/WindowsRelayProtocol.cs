/*
 * Builds, signs, checks and converts relay envelopes to and from JSON. The pairing code is reduced
 * to its digits and hashed with SHA-256 together with the product and version to form the HMAC
 * key. Each signature is HMAC-SHA256 over a pipe-joined string of every envelope field except the
 * signature. Create signs a draft with an empty signature, and Verify recomputes over a copy with
 * the signature blanked, so both sides must produce identical canonical strings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TiltTrace.Infrastructure;

/// <summary>
/// TiltTrace relay protocol v1: signing and serialization of relay envelopes.
/// </summary>
public static class WindowsRelayProtocol
{
    public const int Version = 1;
    public const int Port = 28791;
    public const string Product = "tilttrace";

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Removes every non-digit, so "123-456" and "123 456" derive the same key as "123456".
    /// </summary>
    public static string NormalizePairingCode(string value) => new(value.Where(char.IsDigit).ToArray());

    public static string DeriveKey(string pairingCode)
    {
        var material = $"calrirel:{Product}:v{Version}:{NormalizePairingCode(pairingCode)}";
        // Returns the 32-byte hash as lower-case hex; Sign decodes it back to bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    // Formatted with the invariant culture, so sender and receiver build the same string whatever
    // their regional settings.
    private static string CanonicalString(RelayEnvelope envelope) =>
        FormattableString.Invariant($"{envelope.Version}|{envelope.Type}|{envelope.Id}|{envelope.Sequence}|{envelope.SentAtUtc}|{envelope.DeviceId}|{envelope.Payload.GetRawText()}");

    public static string Sign(string pairingCode, RelayEnvelope envelope)
    {
        var key = Convert.FromHexString(DeriveKey(pairingCode));
        var bytes = Encoding.UTF8.GetBytes(CanonicalString(envelope));
        return Convert.ToHexString(HMACSHA256.HashData(key, bytes)).ToLowerInvariant();
    }

    public static RelayEnvelope Create(string pairingCode, string type, string deviceId, long sequence, object payload)
    {
        var draft = new RelayEnvelope(Version, type, Guid.NewGuid().ToString("N"), sequence,
            DateTimeOffset.UtcNow, deviceId,
            JsonSerializer.SerializeToElement(payload, JsonOptions), string.Empty);
        // The signature field is not part of the canonical string, so signing the unsigned draft
        // matches what Verify recomputes.
        return draft with { Signature = Sign(pairingCode, draft) };
    }

    public static bool Verify(string pairingCode, RelayEnvelope envelope)
    {
        // A wrong version or a blank signature is rejected before any hashing.
        if (envelope.Version != Version || string.IsNullOrWhiteSpace(envelope.Signature))
            return false;
        try
        {
            var expected = Convert.FromHexString(Sign(pairingCode, envelope with { Signature = string.Empty }));
            var supplied = Convert.FromHexString(envelope.Signature);
            // Compares in constant time and returns false on a length mismatch; a non-hex
            // signature raises FormatException, handled below.
            return CryptographicOperations.FixedTimeEquals(expected, supplied);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null properties are left out
    /// when writing.
    /// </summary>
    public static byte[] Serialize(RelayEnvelope envelope) => JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
    public static RelayEnvelope? Deserialize(ReadOnlySpan<byte> bytes) => JsonSerializer.Deserialize<RelayEnvelope>(bytes, JsonOptions);
}
