using System.Collections.Concurrent;

namespace ZentaRio.Bridge;

/// <summary>
/// The simulator behind a real device list, for --demo: the devices are listed and found by the
/// real backend, and everything asked of one is answered by the fake device that plays it, a
/// network device by <c>fake-net</c>, a USB device by <c>fake-usb</c>.
/// </summary>
public sealed class DemoBackend : IScanBackend
{
    private readonly IScanBackend _real;
    private readonly IScanBackend _simulator;
    private readonly TextWriter _log;
    private readonly ConcurrentDictionary<string, Connection> _listed = new();
    private readonly ConcurrentDictionary<string, bool> _told = new();

    public DemoBackend(IScanBackend real, IScanBackend simulator, TextWriter log)
    {
        _real = real;
        _simulator = simulator;
        _log = log;
    }

    public async Task<IReadOnlyList<Device>> ListDevicesAsync(IReadOnlyList<string> addresses, CancellationToken ct)
    {
        var devices = await _real.ListDevicesAsync(addresses, ct);
        foreach (var device in devices)
            _listed[device.Id] = device.Connection;
        return devices;
    }

    public async Task<Device> FindByAddressAsync(string address, CancellationToken ct)
    {
        var device = await _real.FindByAddressAsync(address, ct);
        _listed[device.Id] = device.Connection;
        return device;
    }

    public Task<Capabilities> GetCapabilitiesAsync(string deviceId, CancellationToken ct) =>
        _simulator.GetCapabilitiesAsync(PlayedBy(deviceId), ct);

    public Task<FeederState> GetFeederStateAsync(string deviceId, CancellationToken ct) =>
        _simulator.GetFeederStateAsync(PlayedBy(deviceId), ct);

    public IAsyncEnumerable<string> ScanAsync(ScanArgs args, ResolvedSource source, string outputDir, CancellationToken ct) =>
        _simulator.ScanAsync(args with { DeviceId = PlayedBy(args.DeviceId) }, source, outputDir, ct);

    /// <summary>The fake device that plays a listed one; said on the log the first time.</summary>
    private string PlayedBy(string deviceId)
    {
        if (!_listed.TryGetValue(deviceId, out var connection))
            throw new BridgeException(ErrorCode.NoDevice, $"no device '{deviceId}' was listed or found");
        var fake = connection == Connection.Network ? "fake-net" : "fake-usb";
        if (_told.TryAdd(deviceId, true))
            _log.WriteLine($"demo: '{deviceId}' is played by the fake device {fake}");
        return fake;
    }
}
