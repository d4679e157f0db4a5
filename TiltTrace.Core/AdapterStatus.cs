namespace TiltTrace.Core;

/// <summary>The states the capture sources report; each source uses its own subset.</summary>
public enum ConnectionState { NotRunning, Idle, Disabled, Disconnected, Searching, Listening, Connected, Live, Streaming, Faulted, Error }

/// <summary>One status report from a capture source, for the window's status lines.</summary>
public sealed record AdapterStatus(ConnectionState State, string Message, DateTimeOffset ChangedAtUtc);

/// <summary>A heart-rate source: BLE strap, local companion or phone bridge.</summary>
public interface IHeartRateSource : IAsyncDisposable
{
    AdapterStatus Status { get; }
    event EventHandler<AdapterStatus>? StatusChanged;
    event EventHandler<HeartRateSample>? SampleReceived;
    Task StartAsync(Guid sessionId, ISessionClock clock, CancellationToken cancellationToken);
    Task StopAsync();
}

/// <summary>A controller input source.</summary>
public interface IControllerSource : IAsyncDisposable
{
    AdapterStatus Status { get; }
    event EventHandler<AdapterStatus>? StatusChanged;
    event EventHandler<ControllerSample>? SampleReceived;
    Task StartAsync(Guid sessionId, ISessionClock clock, CancellationToken cancellationToken);
    Task StopAsync();
}
