using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

/// <summary>
/// Reads Rocket League's Stats API socket on 127.0.0.1 and raises one GameEvent per mapped message.
/// While the game is not running it retries every few seconds under a waiting status; a closed
/// connection goes back to waiting. Start is a no-op while a loop exists.
/// </summary>
public sealed class RocketLeagueTcpAdapter : IAsyncDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    private readonly LocalDiagnostics _log;
    private readonly int _port;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    public AdapterStatus Status { get; private set; } = new(ConnectionState.NotRunning, "Rocket League not connected", DateTimeOffset.UtcNow);
    public event EventHandler<AdapterStatus>? StatusChanged;
    public event EventHandler<GameEvent>? EventReceived;

    public RocketLeagueTcpAdapter(LocalDiagnostics log, int port = 49123) { _log = log; _port = port; }

    public Task StartAsync(Guid sessionId, ISessionClock clock, CancellationToken cancellationToken)
    {
        if (_loop is not null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = RunAsync(sessionId, clock, _cts.Token);
        return Task.CompletedTask;
    }

    private async Task RunAsync(Guid sessionId, ISessionClock clock, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, _port, token);
                SetStatus(ConnectionState.Connected, $"Rocket League connected · TCP {_port}");
                // A new connection is a new match feed, so it gets its own mapper state.
                await ReadMessagesAsync(client.GetStream(), new RocketLeagueEventMapper(), sessionId, clock, token);
                SetStatus(ConnectionState.Searching, $"Rocket League closed the Stats API · waiting on TCP {_port}");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                // Retries while the game is not running only change the status once, not per attempt.
                if (Status.State != ConnectionState.Searching) SetStatus(ConnectionState.Searching, $"Waiting for Rocket League · TCP {_port}");
            }
            try { await Task.Delay(RetryDelay, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Messages arrive back to back with no delimiter, split across reads or several to a read, so
    /// bytes are buffered until a whole top-level JSON object has arrived.
    /// </summary>
    private async Task ReadMessagesAsync(Stream stream, RocketLeagueEventMapper mapper, Guid sessionId, ISessionClock clock, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        var pending = new List<byte>();
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            pending.AddRange(buffer.AsSpan(0, read));
            int end;
            while ((end = MessageEnd(pending)) > 0)
            {
                var message = pending.GetRange(0, end).ToArray();
                pending.RemoveRange(0, end);
                await HandleAsync(message, mapper, sessionId, clock);
            }
        }
    }

    private async Task HandleAsync(byte[] message, RocketLeagueEventMapper mapper, Guid sessionId, ISessionClock clock)
    {
        try
        {
            using var doc = JsonDocument.Parse(message);
            var name = doc.RootElement.GetProperty("Event").GetString() ?? "";
            var data = doc.RootElement.GetProperty("Data");
            // The game may send Data as a JSON-encoded string rather than an object.
            using var inner = data.ValueKind == JsonValueKind.String ? JsonDocument.Parse(data.GetString()!) : null;
            var evt = mapper.Map(new RawGameMessage(name, inner?.RootElement ?? data, clock.ElapsedSeconds), sessionId, clock);
            if (evt is not null) EventReceived?.Invoke(this, evt);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            await _log.WriteAsync("RocketLeague", "Skipped a malformed Stats API message.", ex);
        }
    }

    /// <summary>Length of the first complete top-level object in the buffer, or 0 when it has not all arrived.</summary>
    private static int MessageEnd(List<byte> bytes)
    {
        var depth = 0;
        bool inString = false, escaped = false;
        for (var i = 0; i < bytes.Count; i++)
        {
            var b = bytes[i];
            if (inString)
            {
                if (escaped) escaped = false;
                else if (b == '\\') escaped = true;
                else if (b == '"') inString = false;
            }
            else if (b == '"') inString = true;
            else if (b == '{') depth++;
            else if (b == '}' && depth > 0 && --depth == 0) return i + 1;
        }
        return 0;
    }

    private void SetStatus(ConnectionState state, string message) { Status = new AdapterStatus(state, message, DateTimeOffset.UtcNow); StatusChanged?.Invoke(this, Status); }

    public async Task StopAsync()
    {
        if (_cts is null) return;
        // Cancelling ends a pending connect or read, and the loop's using closes the socket.
        _cts.Cancel();
        if (_loop is not null) { try { await _loop; } catch { } }
        _cts.Dispose(); _cts = null; _loop = null;
        SetStatus(ConnectionState.NotRunning, "Rocket League not connected");
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
