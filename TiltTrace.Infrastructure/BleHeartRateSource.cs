/*
 * Connects to one paired Bluetooth LE heart-rate strap chosen by device id, subscribes to its
 * heart-rate measurement notifications, and republishes each accepted reading as a HeartRateSample
 * stamped with the session id and clock given to StartAsync. DiscoverAsync lists paired devices so
 * a caller can pick an id for the constructor. StartAsync resolves the device, then the service,
 * then the characteristic, and any failure goes through StopAsync before the status is set to
 * Faulted. Every status change is raised through StatusChanged, and disposal runs the same
 * teardown as StopAsync.
 */
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using TiltTrace.Core;

namespace TiltTrace.Infrastructure;

public sealed record BleDeviceChoice(string Id, string Name, bool IsPaired);

public sealed class BleHeartRateSource : IHeartRateSource, IAsyncDisposable
{
    private static readonly Guid HeartRateService = GattServiceUuids.HeartRate;
    private static readonly Guid HeartRateMeasurement = GattCharacteristicUuids.HeartRateMeasurement;
    private readonly LocalDiagnostics _log;
    /// <summary>
    /// Fixed at construction; when null or blank, StartAsync only reports NotRunning and never
    /// connects.
    /// </summary>
    private readonly string? _deviceId;
    private BluetoothLEDevice? _device;
    private GattCharacteristic? _characteristic;
    /// <summary>
    /// Set by StartAsync and read by the notification handler; readings are rejected while no clock
    /// has been set.
    /// </summary>
    private Guid _sessionId;
    private ISessionClock? _clock;

    public AdapterStatus Status { get; private set; } = new(ConnectionState.NotRunning, "No BLE strap selected", DateTimeOffset.UtcNow);
    public event EventHandler<AdapterStatus>? StatusChanged;
    public event EventHandler<HeartRateSample>? SampleReceived;

    public BleHeartRateSource(LocalDiagnostics log, string? deviceId = null) { _log = log; _deviceId = deviceId; }

    public static async Task<IReadOnlyList<BleDeviceChoice>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        var selector = BluetoothLEDevice.GetDeviceSelectorFromPairingState(true);
        var devices = await DeviceInformation.FindAllAsync(selector);
        // The token is checked only after enumeration completes, so the query itself runs to the
        // end.
        cancellationToken.ThrowIfCancellationRequested();
        return devices.Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => new BleDeviceChoice(x.Id, x.Name, x.Pairing.IsPaired))
            .ToArray();
    }

    public async Task StartAsync(Guid sessionId, ISessionClock clock, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_deviceId))
        {
            SetStatus(ConnectionState.NotRunning, "Select a paired BLE heart-rate strap");
            return;
        }
        _sessionId = sessionId;
        _clock = clock;
        SetStatus(ConnectionState.Searching, "Connecting to BLE strap");
        try
        {
            _device = await BluetoothLEDevice.FromIdAsync(_deviceId) ?? throw new InvalidOperationException("Windows could not open the selected Bluetooth device.");
            // Uncached mode asks the device itself instead of reusing a stored GATT service list.
            var services = await _device.GetGattServicesForUuidAsync(HeartRateService, BluetoothCacheMode.Uncached);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0) throw new InvalidOperationException("The device does not expose the standard Heart Rate Service (0x180D).");
            var characteristics = await services.Services[0].GetCharacteristicsForUuidAsync(HeartRateMeasurement, BluetoothCacheMode.Uncached);
            if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0) throw new InvalidOperationException("Heart Rate Measurement (0x2A37) is unavailable.");
            _characteristic = characteristics.Characteristics[0];
            // The handler is attached before notifications are enabled, so a notification sent
            // right after the write still has a listener.
            _characteristic.ValueChanged += OnValueChanged;
            var write = await _characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (write != GattCommunicationStatus.Success) throw new InvalidOperationException($"BLE notification subscription failed ({write}).");
            // Live here means subscribed; the BPM figure appears once the first accepted
            // notification updates the status.
            SetStatus(ConnectionState.Live, $"{_device.Name} · waiting for BPM");
        }
        catch (Exception ex)
        {
            await _log.WriteAsync("BLE", "BLE heart-rate connection failed.", ex);
            await StopAsync();
            // Set after the teardown, whose own NotRunning status would otherwise hide the failure.
            SetStatus(ConnectionState.Faulted, "BLE connection failed · use local companion or check pairing");
        }
    }

    /// <summary>
    /// An async void event handler, so every exception is caught inside; none can reach the caller
    /// that raised the event.
    /// </summary>
    private async void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            // Copies the notification buffer into a byte array sized to its length for the parser.
            var bytes = new byte[args.CharacteristicValue.Length];
            using var reader = DataReader.FromBuffer(args.CharacteristicValue);
            reader.ReadBytes(bytes);
            var measurement = HeartRateMeasurementParser.Parse(bytes);
            // A quality of zero or below, or a missing clock, drops the reading with only a log
            // entry and leaves the status unchanged.
            if (measurement.Quality <= 0 || _clock is null) { await _log.WriteAsync("BLE", "Rejected out-of-range or invalid BLE measurement."); return; }
            SetStatus(ConnectionState.Live, $"{measurement.Bpm} BPM · {_device?.Name ?? "BLE strap"}");
            SampleReceived?.Invoke(this, new HeartRateSample(_sessionId, _clock.ElapsedSeconds, _clock.MonotonicTimestampNs, DateTimeOffset.UtcNow, measurement.Bpm, measurement.RrIntervalsMs, "BLE_GATT_0x180D", measurement.SensorContact, measurement.Quality));
        }
        catch (Exception ex) { await _log.WriteAsync("BLE", "BLE heart-rate notification could not be parsed.", ex); }
    }

    private void SetStatus(ConnectionState state, string message) { Status = new AdapterStatus(state, message, DateTimeOffset.UtcNow); StatusChanged?.Invoke(this, Status); }

    public async Task StopAsync()
    {
        if (_characteristic is not null)
        {
            _characteristic.ValueChanged -= OnValueChanged;
            // Errors are swallowed so teardown always reaches the disposal and status update
            // below, even when the device is already unreachable.
            try { _ = await _characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None); }
            catch { /* best-effort unsubscribe */ }
        }
        // Clearing both fields lets StopAsync run again safely, for example from DisposeAsync
        // after an earlier stop.
        _characteristic = null; _device?.Dispose(); _device = null;
        SetStatus(ConnectionState.NotRunning, "BLE strap disconnected");
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
