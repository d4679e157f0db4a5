/*
 * Runs a UDP endpoint on a fixed port that accepts signed JSON packets from a phone and sends
 * signed packets back. A "discover" packet records the sender as the phone endpoint, trusts its
 * source id and gets a signed handshake reply; "hr" packets become HeartRateSample events whose
 * phone timestamps are mapped onto the session clock. StartAsync binds the socket and starts the
 * receive loop, StopAsync cancels it and disposes the socket, and the send methods do nothing
 * until a handshake has set the phone endpoint. Every signature in both directions is keyed by a
 * six-digit pairing code kept on disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

/// <summary>Receives authenticated BPM packets sent by a paired phone companion over LAN.</summary>
public sealed class TiltTraceBridgeHeartRateSource : IHeartRateSource, IAsyncDisposable
{
    private readonly LocalDiagnostics _log;
    private readonly int _port;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private ISessionClock? _clock;
    private Guid _sessionId;
    /// <summary>
    /// Null until the first accepted hr packet after StartAsync; then holds the smoothed
    /// receiver-minus-phone monotonic offset in nanoseconds.
    /// </summary>
    private double? _clockOffsetNs;
    /// <summary>
    /// Starts at -1 so the first hr packet with sequence 0 or higher is accepted; later packets
    /// with an equal or lower sequence are dropped as duplicates or reordered.
    /// </summary>
    private long _lastSequence = -1;
    private long _lastNormalizedNs;
    private IPEndPoint? _phoneEndpoint;
    /// <summary>
    /// Begins at the current UTC tick count, so a new instance starts above earlier instances'
    /// starting values as long as the wall clock moves forward; session and controller packets
    /// share this counter.
    /// </summary>
    private long _controllerSequence = DateTime.UtcNow.Ticks;
    private long _relaySequence = DateTime.UtcNow.Ticks;
    /// <summary>
    /// These four fields track controller sample rate over windows of at least one second, in
    /// TickCount64 milliseconds.
    /// </summary>
    private long _lastControllerSentMs;
    private long _controllerWindowMs;
    private int _controllerSamples;
    private double _controllerHz;
    private readonly RelayTrustStore _trust;

    /// <summary>
    /// Sends a signed session packet with zero timestamps to the handshaken phone. Socket errors
    /// and disposal after StopAsync are swallowed, so a send racing a stop does not throw.
    /// </summary>
    public async Task SendSessionAsync(string payload)
    {
        if (_phoneEndpoint is null || _udp is null) return;
        var seq = Interlocked.Increment(ref _controllerSequence);
        var wallUtc = DateTimeOffset.UtcNow.ToString("O");
        var signature = BridgeProtocol.Sign(PairingCode, "session", seq, 0, wallUtc, 0, payload, "TiltTrace-Windows");
        var packet = new BridgePacket("session", seq, 0, wallUtc, 0, payload, "TiltTrace-Windows", signature);
        try { await _udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(packet, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }), _phoneEndpoint); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Uses the relay envelope format and its own sequence counter instead of the BridgePacket
    /// format used by the other send methods.
    /// </summary>
    public async Task SendRelayAsync(string type, object payload)
    {
        if (_phoneEndpoint is null || _udp is null) return;
        var envelope = WindowsRelayProtocol.Create(PairingCode, type, "tilttrace-windows", Interlocked.Increment(ref _relaySequence), payload);
        try { await _udp.SendAsync(WindowsRelayProtocol.Serialize(envelope), _phoneEndpoint); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Rate counting runs before the early return, so the reported Hz reflects every sample
    /// supplied, even while no phone is connected or sends are throttled.
    /// </summary>
    public async Task SendControllerAsync(ControllerSample sample, bool recording)
    {
        var now = Environment.TickCount64;
        _controllerSamples++;
        // On the first call the window start is 0, so Hz is set to 0 and a window begins. Later,
        // for example, 121 samples counted when 1,000 ms have passed gives 121 Hz.
        if (now - _controllerWindowMs >= 1000)
        {
            _controllerHz = _controllerWindowMs == 0 ? 0 : _controllerSamples * 1000d / (now - _controllerWindowMs);
            _controllerWindowMs = now; _controllerSamples = 0;
        }
        // Throttles sends to at most one packet per 16 ms, roughly 60 per second; skipped samples
        // are simply not sent.
        if (_phoneEndpoint is null || _udp is null || now - _lastControllerSentMs < 16) return;
        _lastControllerSentMs = now;
        var payload = JsonSerializer.Serialize(new { leftStickX=sample.LeftStickX,leftStickY=sample.LeftStickY,rightStickX=sample.RightStickX,rightStickY=sample.RightStickY,leftTrigger=sample.LeftTrigger,rightTrigger=sample.RightTrigger,buttonsMask=sample.ButtonsMask,stickDeflectionVelocity=sample.StickDeflectionVelocity,triggerActuationVelocity=sample.TriggerActuationVelocity,sampleRateHz=_controllerHz,recording=recording,sessionElapsedSeconds=sample.SessionElapsedSeconds });
        var seq = Interlocked.Increment(ref _controllerSequence);
        var wallUtc = DateTimeOffset.UtcNow.ToString("O");
        // The controller's monotonic timestamp and the input label are signed along with the
        // payload, so the phone can check them.
        var sig = BridgeProtocol.Sign(PairingCode, "controller", seq, sample.MonotonicTimestampNs, wallUtc, 0, payload, "XInput USB / wireless");
        var packet = new BridgePacket("controller", seq, sample.MonotonicTimestampNs, wallUtc, 0, payload, "XInput USB / wireless", sig);
        try { await _udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(packet, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }), _phoneEndpoint); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }
    public AdapterStatus Status { get; private set; } = new(ConnectionState.Idle, "Phone bridge waiting", DateTimeOffset.UtcNow);
    public string PairingCode { get; }
    public string? ConnectedDevice { get; private set; }
    public event EventHandler<AdapterStatus>? StatusChanged;
    public event EventHandler<HeartRateSample>? SampleReceived;

    /// <summary>
    /// An explicit pairing code overrides the stored one, which lets callers fix the code without
    /// touching the file.
    /// </summary>
    public TiltTraceBridgeHeartRateSource(LocalDiagnostics log, string? pairingCode = null, int port = WindowsRelayProtocol.Port)
    { _log = log; _port = port; PairingCode = pairingCode ?? GetOrCreatePairingCode(); _trust = new RelayTrustStore(null); }

    private static string GetOrCreatePairingCode()
    {
        try
        {
            // Pairing is receiver-owned and intentionally independent of a recording
            // session. It must survive restarts so phones pair once and then reconnect
            // immediately. Do not derive this from UTC time or include it in SessionId.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CYNEZO Labs", "TiltTrace");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "pairing.code");
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A stored code is reused only if it is six characters and parses as an integer;
                // anything else is replaced below.
                if (existing.Length == 6 && int.TryParse(existing, out _))
                    return existing;
            }

            // Use CSPRNG-backed generation.
            var value = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            File.WriteAllText(path, value);
            return value;
        }
        catch
        {
            // If the folder or file cannot be used, this code lives only for this instance, so
            // paired phones would not reconnect after a restart.
            return RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        }
    }

    public Task StartAsync(Guid sessionId, ISessionClock clock, CancellationToken cancellationToken)
    {
        // A second start while the loop exists does nothing, even with a different session id.
        if (_loop is not null) return Task.CompletedTask;
        // Resets the per-session sync state so offsets and sequences from an earlier run cannot
        // distort this session's timestamps.
        _sessionId = sessionId; _clock = clock; _clockOffsetNs = null; _lastSequence = -1; _lastNormalizedNs = 0; ConnectedDevice = null;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // ReuseAddress must be set before Bind to take effect; the socket listens on all
        // interfaces at the configured port.
        _udp = new UdpClient(); _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); _udp.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
        SetStatus(ConnectionState.Searching, "Phone bridge · pairing " + PairingCode);
        // The loop is started but not awaited; StopAsync awaits it.
        _loop = RunAsync(_cts.Token);
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var result = await _udp!.ReceiveAsync(token);
                var packet = JsonSerializer.Deserialize<BridgePacket>(result.Buffer, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Anything that fails to parse to a packet or fails signature checking is logged
                // and ignored, not treated as an error.
                if (packet is null || !BridgeProtocol.Verify(PairingCode, packet)) { await _log.WriteAsync("PhoneBridge", $"Rejected unauthenticated LAN packet from {result.RemoteEndPoint.Address}."); continue; }
                _trust.MarkSeen(packet.SourceId);
                if (packet.Type.Equals("discover", StringComparison.OrdinalIgnoreCase)) { await SendHandshakeAsync(result.RemoteEndPoint, packet, token); continue; }
                // Only hr packets with a BPM from 35 to 240 go on; other verified types are logged
                // as rejected.
                if (!packet.Type.Equals("hr", StringComparison.OrdinalIgnoreCase) || packet.Bpm is < 35 or > 240) { await _log.WriteAsync("PhoneBridge", "Rejected malformed or impossible HR bridge packet."); continue; }
                if (packet.Sequence <= _lastSequence) continue;

                var monoNow = _clock!.MonotonicTimestampNs;
                var observedOffset = monoNow - packet.PhoneMonoNs;
                // Robust clock recovery: start at the first observed receiver-minus-sender offset, then
                // smooth small jitter without letting one UDP delay fling every BPM timestamp sideways.
                _clockOffsetNs = _clockOffsetNs is null ? observedOffset : (_clockOffsetNs.Value * 0.95) + (observedOffset * 0.05);
                var normalized = (long)(packet.PhoneMonoNs + _clockOffsetNs.Value);
                // Keep timestamps late and monotonic, but do not artificially pin late packets to t=0.
                normalized = Math.Clamp(normalized, Math.Max(_lastNormalizedNs, monoNow - 2_000_000_000), monoNow + 100_000_000);
                _lastNormalizedNs = normalized; _lastSequence = packet.Sequence; ConnectedDevice = packet.DeviceName;

                // Session elapsed seconds and age are both floored at zero; the UTC time is
                // derived from the clock origin rather than the phone's wall clock.
                var elapsed = Math.Max(0, normalized / 1_000_000_000d);
                var latency = Math.Max(0, (monoNow - normalized) / 1_000_000_000d);
                // The phone's wall time is passed on only when it parses; otherwise null.
                DateTimeOffset? phoneUtc = DateTimeOffset.TryParse(packet.WallUtc, out var parsedPhoneUtc) ? parsedPhoneUtc : null;
                SampleReceived?.Invoke(this, new HeartRateSample(_sessionId, elapsed, normalized, _clock.OriginUtc.AddSeconds(elapsed), packet.Bpm, Array.Empty<double>(), "TILTTRACE_PHONE_BRIDGE", null, latency <= 2.0 ? 1.0 : 0.6, packet.PhoneMonoNs, phoneUtc, packet.SourceId, packet.Sequence, latency));
                SetStatus(ConnectionState.Streaming, $"{packet.DeviceName} · {packet.Bpm} BPM · age {latency:0.0}s");
                // Not awaited, so logging each sample does not delay the next receive.
                _ = _log.WriteAsync("PhoneBridge", $"Live heart rate received: {packet.Bpm} BPM from {packet.DeviceName}.");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { SetStatus(ConnectionState.Error, "Phone bridge interrupted · retrying"); await _log.WriteAsync("PhoneBridge", "LAN bridge receive error.", ex); await Task.Delay(500, token); }
        }
    }

    /// <summary>
    /// The most recent discover sender becomes the phone endpoint for all outgoing packets,
    /// replacing any earlier one.
    /// </summary>
    private async Task SendHandshakeAsync(IPEndPoint endpoint, BridgePacket packet, CancellationToken token)
    {
        _phoneEndpoint = endpoint;
        _trust.Trust(packet.SourceId, packet.DeviceName);
        // Lets a phone that restarted with lower sequence numbers resume streaming, and accepts an
        // hr packet that reuses the discover sequence.
        _lastSequence = packet.Sequence - 1;
        var monoNow = _clock!.MonotonicTimestampNs;
        var wallUtc = DateTimeOffset.UtcNow.ToString("O");
        // The reply echoes the discover sequence and signs the product name and machine name in
        // the same argument positions session packets use for payload and device.
        var signature = BridgeProtocol.Sign(PairingCode, "handshake", packet.Sequence, monoNow, wallUtc, 0, "TiltTrace-Windows", Environment.MachineName);
        var response = new BridgePacket("handshake", packet.Sequence, monoNow, wallUtc, 0, "TiltTrace-Windows", Environment.MachineName, signature);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(response, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // Send failures here propagate to the receive loop's catch, which marks an error and
        // retries.
        await _udp!.SendAsync(bytes, endpoint, token);
        ConnectedDevice = packet.DeviceName;
        SetStatus(ConnectionState.Streaming, packet.DeviceName + " paired · waiting for BPM");
        await _log.WriteAsync("PhoneBridge", $"Authenticated bridge paired from {endpoint.Address} as {packet.DeviceName}.");
    }

    /// <summary>
    /// Handlers run synchronously on the caller's thread, often the receive loop, and delay it
    /// until they return.
    /// </summary>
    private void SetStatus(ConnectionState state, string message) { Status = new AdapterStatus(state, message, DateTimeOffset.UtcNow); StatusChanged?.Invoke(this, Status); }
    public async Task StopAsync()
    {
        if (_cts is null) return;
        // Disposing the socket after cancelling unblocks a pending receive; the loop's own errors
        // are ignored here. The socket and phone endpoint are not cleared, so later sends hit
        // ObjectDisposedException, which they catch.
        _cts.Cancel(); _udp?.Dispose(); if (_loop is not null) { try { await _loop; } catch { } }
        _cts.Dispose(); _cts = null; _loop = null; SetStatus(ConnectionState.Idle, "Phone bridge stopped");
    }
    public async ValueTask DisposeAsync() => await StopAsync();
}
