/*
 * Builds ActionInvokePayload messages for two fixed relay targets, turning the caller's argument
 * object into a JSON element with the relay protocol's shared serializer options.
 */
using System.Text.Json;

namespace TiltTrace.Infrastructure;

/// <summary>Canonical targets for the standalone CynezoLabs relay Actions transport.</summary>
public static class CynezoActionContracts
{
    public const string TapRelayTarget = "taprelay";
    public const string LastDoseTarget = "lastdose";
    public const string Protocol = "arbhlabs.relay.v1";

    public static ActionInvokePayload TapRelay(string action, string requestId, object arguments) =>
        Create(TapRelayTarget, action, requestId, arguments);

    public static ActionInvokePayload LastDose(string action, string requestId, object arguments) =>
        Create(LastDoseTarget, action, requestId, arguments);

    /// <summary>
    /// Both public factories call this, so target names and serialization settings stay consistent;
    /// the action and request id are passed through unchanged.
    /// </summary>
    private static ActionInvokePayload Create(string target, string action, string requestId, object arguments) =>
        new(
            Target: target,
            Action: action,
            Arguments: JsonSerializer.SerializeToElement(arguments, WindowsRelayProtocol.JsonOptions),
            RequestId: requestId);
}
