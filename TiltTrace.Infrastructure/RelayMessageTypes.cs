/*
 * String names that tag relay messages by kind: pairing, heartbeat, capabilities, action
 * invocation and result, controller gestures, last-dose events, temporary adjustments and
 * diagnostics.
 */
namespace TiltTrace.Infrastructure;

public static class RelayMessageTypes
{
    public const string PairingRequest = "pairing.request";
    public const string PairingAccepted = "pairing.accepted";
    public const string Heartbeat = "heartbeat";
    public const string Capabilities = "capabilities";
    public const string ActionInvoke = "action.invoke";
    public const string ActionResult = "action.result";
    public const string ControllerGesture = "controller.gesture";
    public const string LastDoseEvent = "lastdose.event";
    public const string TemporaryAdjustment = "temporary.adjustment";
    public const string Diagnostics = "diagnostics";
}
