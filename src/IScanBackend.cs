namespace ZentaRio.Bridge;

/// <summary>
/// What the bridge needs from a scanner — the driver (NAPS2.Sdk) in production, a fake under
/// test.
/// </summary>
public interface IScanBackend
{
    /// <summary>
    /// Every scanner found. <paramref name="addresses"/> are hosts to try beside the
    /// driver's discovery.
    /// </summary>
    Task<IReadOnlyList<Device>> ListDevicesAsync(IReadOnlyList<string> addresses, CancellationToken ct);

    /// <summary>
    /// The scanner answering at a network address.
    /// <para>Throws <see cref="BridgeException"/> when nothing answers at that address.</para>
    /// </summary>
    Task<Device> FindByAddressAsync(string address, CancellationToken ct);

    /// <summary>
    /// What the device offers: its sources and whether it scans both sides.
    /// </summary>
    Task<Capabilities> GetCapabilitiesAsync(string deviceId, CancellationToken ct);

    /// <summary>What the feeder holds right now.</summary>
    Task<FeederState> GetFeederStateAsync(string deviceId, CancellationToken ct);

    /// <summary>
    /// Scans and yields the path of each page as it is written to
    /// <paramref name="outputDir"/>, in page order.
    /// </summary>
    IAsyncEnumerable<string> ScanAsync(
        ScanArgs args, ResolvedSource source, string outputDir, CancellationToken ct);

    /// <summary>
    /// Whether the run leaves the source choice to the driver; no, unless a backend says otherwise.
    /// </summary>
    public bool LeavesSourceToDriver(ScanArgs args, Capabilities caps) => false;
}

/// <summary>Conveniences over <see cref="IScanBackend.ListDevicesAsync(IReadOnlyList{string}, CancellationToken)"/>.</summary>
public static class ScanBackendExtensions
{
    /// <summary>Every device found, driver discovery only — no addresses to try beside it.</summary>
    public static Task<IReadOnlyList<Device>> ListDevicesAsync(this IScanBackend backend, CancellationToken ct) =>
        backend.ListDevicesAsync(Array.Empty<string>(), ct);
}

/// <summary>
/// One device discovered, with the key it is told apart by; WIA and TWAIN devices have none.
/// </summary>
public sealed record RawDevice(string Id, string Name, string? Key = null);
