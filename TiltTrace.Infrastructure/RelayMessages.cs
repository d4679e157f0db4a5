/*
 * Immutable records with value equality for relay messages: an envelope that carries a raw JSON
 * payload, plus separate records for pairing, heartbeat, capability and action-invocation data.
 */
namespace TiltTrace.Infrastructure;
using System.Text.Json;

/// <summary>
/// Payload stays an unparsed JsonElement, so the envelope type does not fix which record its
/// contents match.
/// </summary>
public sealed record RelayEnvelope(int Version, string Type, string Id, long Sequence, DateTimeOffset SentAtUtc, string DeviceId, JsonElement Payload, string Signature);
public sealed record PairingRequest(string DeviceId, string DisplayName, string ClientVersion, string[] RequestedCapabilities);
public sealed record PairingAccepted(string DeviceId, string DisplayName, string TrustId, DateTimeOffset PairedAtUtc, string[] Capabilities);
public sealed record HeartbeatPayload(string State, long UptimeMs, long? LastInputAtMs, long? LastEventAtMs);
public sealed record CapabilitiesPayload(string[] Actions, string[] Events, string[] MediaCommands, string[] Games, string Protocol);
/// <summary>
/// Arguments is also kept as raw JSON rather than a typed shape.
/// </summary>
public sealed record ActionInvokePayload(string Target, string Action, string RequestId, JsonElement Arguments);
