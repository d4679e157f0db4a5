/*
 * Receives heart-rate readings as JSON packets over UDP on the loopback address, checks them, and
 * raises each accepted reading as a sample stamped with the session clock. StartAsync binds the
 * socket and launches a background receive loop without awaiting it. StopAsync cancels that loop,
 * disposes the socket, waits for the loop to end and clears its state, so the source can be
 * started again. Every change of connection state is stored in Status and raised through
 * StatusChanged.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

public sealed class CompanionUdpHeartRateSource : IHeartRateSource
{
    private readonly int _port;
    private readonly LocalDiagnostics _log;
    private UdpClient? _client; private CancellationTokenSource? _cts; private Task? _loop;
    public AdapterStatus Status { get; private set; } = new(ConnectionState.Disconnected, "No heart-rate stream", DateTimeOffset.UtcNow);
    public CompanionUdpHeartRateSource(LocalDiagnostics log, int port = 28790) { _log = log; _port = port; }
    public event EventHandler<AdapterStatus>? StatusChanged;
    public event EventHandler<HeartRateSample>? SampleReceived;
    public Task StartAsync(Guid sessionId, ISessionClock clock, CancellationToken cancellationToken)
    {
        // A repeated start while a loop is running is ignored, so only one socket is bound per
        // start.
        if (_loop is not null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Binding to loopback accepts packets only from the same machine; if the port is already
        // taken, the exception surfaces from StartAsync.
        _client = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
        SetStatus(ConnectionState.Listening, $"Listening locally · UDP {_port}");
        // The loop task is kept rather than awaited, so StopAsync can wait for it to finish.
        _loop = RunAsync(sessionId, clock, _cts.Token);
        return Task.CompletedTask;
    }
    private async Task RunAsync(Guid sessionId, ISessionClock clock, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var packet = await _client!.ReceiveAsync(token);
                using var doc = JsonDocument.Parse(packet.Buffer);
                var root = doc.RootElement;
                // A packet needs an integer "bpm" from 35 to 240 inclusive: {"bpm":72} passes,
                // while {"bpm":30} or {"bpm":"72"} is logged and skipped.
                if (!root.TryGetProperty("bpm", out var bpmNode) || !bpmNode.TryGetInt32(out var bpm) || bpm is < 35 or > 240)
                {
                    await _log.WriteAsync("HeartRate", "Rejected malformed or out-of-range companion packet.");
                    continue;
                }
                // Non-numeric "rr" entries are dropped without rejecting the packet, and a missing
                // or non-array "rr" gives an empty array.
                var intervals = root.TryGetProperty("rr", out var rr) && rr.ValueKind == JsonValueKind.Array
                    ? rr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out _)).Select(x => x.GetDouble()).ToArray()
                    : Array.Empty<double>();
                SetStatus(ConnectionState.Streaming, $"{bpm} BPM · local companion");
                SampleReceived?.Invoke(this, new HeartRateSample(sessionId, clock.ElapsedSeconds, clock.MonotonicTimestampNs,
                    DateTimeOffset.UtcNow, bpm, intervals, "LOCAL_COMPANION_UDP", null, 1, null, null, null, null, 0));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { await _log.WriteAsync("HeartRate", "Companion packet could not be parsed.", ex); }
        }
    }
    private void SetStatus(ConnectionState state, string message) { Status = new AdapterStatus(state, message, DateTimeOffset.UtcNow); StatusChanged?.Invoke(this, Status); }
    public async Task StopAsync()
    {
        if (_cts is null) return;
        // Cancelling before disposing the client lets the pending receive end while the token
        // already reads as cancelled.
        _cts.Cancel(); _client?.Dispose();
        // Errors from the loop are swallowed so shutdown always reaches the reset below.
        if (_loop is not null) { try { await _loop; } catch { } }
        _cts.Dispose(); _cts = null; _loop = null; SetStatus(ConnectionState.Disconnected, "No heart-rate stream");
    }
    public async ValueTask DisposeAsync() => await StopAsync();
}
