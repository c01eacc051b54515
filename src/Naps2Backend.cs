using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using NAPS2.Images;
using NAPS2.Scan;
using NAPS2.Scan.Exceptions;

namespace ZentaRio.Bridge;

/// <summary>
/// The real scanners, through NAPS2: eSCL, WIA and (where the worker is there) TWAIN searched
/// at once and merged into one list, and every NAPS2 failure turned into the bridge's codes.
/// </summary>
public sealed class Naps2Backend : IScanBackend, IDisposable
{
    /// <summary>How long each transport's search may take before it counts as having found none.</summary>
    private static readonly TimeSpan EsclTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WiaTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TwainTimeout = TimeSpan.FromSeconds(20);

    private const int Dpi = 300;

    private readonly ScanningContext _context;
    private readonly ScanController _controller;
    private readonly TwainDrivers? _twain;
    private readonly ScannerNumbers _numbers;
    private readonly TextWriter _log;

    /// <summary>The NAPS2 device behind each device id listed or found, for the calls that name the id.</summary>
    private readonly ConcurrentDictionary<string, ScanDevice> _devices = new();

    /// <summary>The last options each device reported, so the feeder and the scan need not ask again.</summary>
    private readonly ConcurrentDictionary<string, ScanCaps> _caps = new();

    internal Naps2Backend(ScanningContext context, ScanController controller, TwainDrivers? twain, ScannerNumbers numbers, TextWriter log)
    {
        _context = context;
        _controller = controller;
        _twain = twain;
        _numbers = numbers;
        _log = log;
    }

    /// <summary>
    /// The scanners of this computer, numbered in <paramref name="stateDir"/> when one is given
    /// (so the numbers outlast the run), in memory otherwise.
    /// </summary>
    public static Naps2Backend CreateDefault(TextWriter log, string? stateDir)
    {
        var sdkLog = new SdkLog(log);
        var context = new ScanningContext(ImageContextFactory.Create()) { Logger = sdkLog };
        try
        {
            TwainDrivers? twain = TwainDrivers.CreateDefault(log, sdkLog);
            // On Windows a missing worker is already said by TwainDrivers; elsewhere it says nothing.
            if (twain is null && !OperatingSystem.IsWindows())
                log.WriteLine("transport twain: there is no TWAIN on this system; it is left out");
            ScannerNumbers numbers = stateDir is null ? ScannerNumbers.InMemory() : ScannerNumbers.In(stateDir, log);
            return new(context, new ScanController(context), twain, numbers, log);
        }
        catch
        {
            context.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The JPEG quality of a preset's pages: a single document is kept sharper, a batch smaller.
    /// </summary>
    public static int QualityOf(Preset preset) => preset == Preset.Batch ? 75 : 90;

    public async Task<IReadOnlyList<Device>> ListDevicesAsync(IReadOnlyList<string> addresses, CancellationToken ct)
    {
        List<DeviceSource> sources =
        [
            new("escl", Transport.ESCL, EsclTimeout, ct => DiscoverAsync(Driver.Escl, "escl:", ct)),
            new("wia", Transport.WIA, WiaTimeout, ct => DiscoverAsync(Driver.Wia, "wia:", ct)),
        ];
        if (_twain is { } twain)
            sources.Add(new("twain", Transport.TWAIN, TwainTimeout, ct => ListTwainAsync(twain, ct)));

        // All searches and addresses run at the same time, so the slowest sets the wait.
        List<Task<IReadOnlyList<RawDevice>>> searches = sources.Select(source => SearchAsync(source, ct)).ToList();
        List<Task<RawDevice?>> atAddresses = addresses.Select(address => AnswerAtAsync(address, ct)).ToList();
        await Task.WhenAll(searches.Cast<Task>().Concat(atAddresses));

        IReadOnlyList<RawDevice> Of(Transport transport) =>
            sources.FindIndex(source => source.Transport == transport) is var index and >= 0 ? searches[index].Result : [];

        // Devices at addresses come after the discovered ones, so a device both discovered and
        // typed is merged into the discovered one.
        IEnumerable<RawDevice> escl = Of(Transport.ESCL).Concat(atAddresses.Select(task => task.Result).OfType<RawDevice>());
        IReadOnlyList<Device> devices = DeviceMerger.Merge(escl, Of(Transport.WIA), Of(Transport.TWAIN), _numbers);
        _numbers.Save();
        if (!devices.Any(device => device.Id.StartsWith("twain:", StringComparison.Ordinal)))
            _twain?.Rest();
        return devices;
    }

    public async Task<Device> FindByAddressAsync(string address, CancellationToken ct)
    {
        if (EsclAddress.Candidates(address).Count == 0)
            throw new BridgeException(ErrorCode.NoDevice, $"'{address}' is not a network address");
        RawDevice found = await AnswerAtAsync(address, ct)
            ?? throw new BridgeException(ErrorCode.NoDevice, $"no scanner answers at '{address}'");
        return new Device("escl:" + found.Id, found.Name, Connection.Network);
    }

    public async Task<Capabilities> GetCapabilitiesAsync(string deviceId, CancellationToken ct) =>
        CapabilitiesOf(await AskCapsAsync(deviceId, DeviceOf(deviceId), ct));

    public async Task<FeederState> GetFeederStateAsync(string deviceId, CancellationToken ct)
    {
        ScanDevice device = DeviceOf(deviceId);
        // The TWAIN worker cannot be asked what the feeder holds.
        if (device.Driver == Driver.Twain)
            return FeederState.Unknown;
        ScanCaps caps = await KnownCapsAsync(deviceId, device, ct);
        if (caps.PaperSourceCaps is not { SupportsFeeder: true, CanCheckIfFeederHasPaper: true })
            return FeederState.Unknown;
        try
        {
            return await _controller.FeederHasPaper(device, ct) ? FeederState.Loaded : FeederState.Empty;
        }
        catch (DevicePaperJamException)
        {
            return FeederState.Jam;
        }
        catch (Exception failure) when (IsFailure(failure, ct))
        {
            throw ErrorMapper.Map(failure);
        }
    }

    /// <summary>
    /// Auto asked of a WIA or TWAIN machine with glass and a feeder that can't be asked: those
    /// drivers take the feeder themselves when paper is in it, and the glass otherwise.
    /// </summary>
    public bool LeavesSourceToDriver(ScanArgs args, Capabilities caps) =>
        args.Source == Source.Auto && caps.Flatbed && caps.Feeder
        && _devices.TryGetValue(args.DeviceId, out ScanDevice? device)
        && device.Driver is Driver.Wia or Driver.Twain
        && !(device.Driver == Driver.Wia && _caps.TryGetValue(args.DeviceId, out ScanCaps? known)
             && known.PaperSourceCaps?.CanCheckIfFeederHasPaper == true);

    public async IAsyncEnumerable<string> ScanAsync(
        ScanArgs args, ResolvedSource source, string outputDir, [EnumeratorCancellation] CancellationToken ct)
    {
        ScanDevice device = DeviceOf(args.DeviceId);
        PaperSource paper = source == ResolvedSource.Feeder
            ? args.Duplex ? PaperSource.Duplex : PaperSource.Feeder
            : args.Source == Source.Auto && LeavesSourceToDriver(args, CapabilitiesOf(await KnownCapsAsync(args.DeviceId, device, ct)))
                ? PaperSource.Auto
                : PaperSource.Flatbed;
        var options = new ScanOptions
        {
            Driver = device.Driver,
            Device = device,
            PaperSource = paper,
            Dpi = Dpi,
            BitDepth = args.Color switch
            {
                ColorMode.Gray => BitDepth.Grayscale,
                ColorMode.Bw => BitDepth.BlackAndWhite,
                _ => BitDepth.Color,
            },
        };
        var saveOptions = new ImageSaveOptions { Quality = QualityOf(args.Preset) };

        // A TWAIN scan holds the drivers until it is ended; one that did not end cleanly closes the worker.
        TwainDrivers.Scan? twainScan = device.Driver == Driver.Twain ? await Mapped(Twain().BeginScanAsync(ct), ct) : null;
        bool clean = false;
        try
        {
            IAsyncEnumerable<ProcessedImage> pages = twainScan?.Stack.Scan(options, ct) ?? _controller.Scan(options, ct);
            await using IAsyncEnumerator<ProcessedImage> next = pages.GetAsyncEnumerator(ct);
            for (int number = 1; ; number++)
            {
                // A yield cannot sit inside a try with a catch, so only the asking is caught.
                try
                {
                    if (!await next.MoveNextAsync()) break;
                }
                catch (Exception failure) when (IsFailure(failure, ct))
                {
                    throw ErrorMapper.Map(failure);
                }

                string path = Path.Combine(outputDir, number.ToString("000", CultureInfo.InvariantCulture) + ".jpg");
                using (ProcessedImage page = next.Current)
                using (FileStream file = File.Create(path))
                    page.Save(file, ImageFileFormat.Jpeg, saveOptions);
                yield return path;
            }
            clean = true;
        }
        finally
        {
            twainScan?.End(clean);
        }
    }

    public void Dispose()
    {
        _twain?.Dispose();
        _context.Dispose();
    }

    /// <summary>One transport's search within its timeout; a failure or overrun is logged and counts as none found.</summary>
    private async Task<IReadOnlyList<RawDevice>> SearchAsync(DeviceSource source, CancellationToken ct)
    {
        try
        {
            return await source.Find(ct).WaitAsync(source.Timeout, ct);
        }
        catch (Exception failure) when (!ct.IsCancellationRequested)
        {
            _log.WriteLine(failure is TimeoutException
                ? $"transport {source.Name}: no answer within {source.Timeout.TotalSeconds:0} s"
                : $"transport {source.Name}: {ErrorMapper.Describe(failure)}");
            return [];
        }
    }

    private async Task<IReadOnlyList<RawDevice>> DiscoverAsync(Driver driver, string prefix, CancellationToken ct)
    {
        List<ScanDevice> found = await _controller.GetDeviceList(new ScanOptions { Driver = driver });
        foreach (ScanDevice device in found)
            _devices[prefix + device.ID] = device;
        // Only eSCL devices carry a key that stays theirs across runs: the ID they announce.
        return [.. found.Select(device => new RawDevice(device.ID, device.Name, driver == Driver.Escl ? device.ID : null))];
    }

    private async Task<IReadOnlyList<RawDevice>> ListTwainAsync(TwainDrivers twain, CancellationToken ct)
    {
        IReadOnlyList<string> ids = await twain.ListAsync(TwainTimeout, ct);
        // The worker lists IDs only, so the ID is the name too.
        foreach (string id in ids)
            _devices["twain:" + id] = new ScanDevice(Driver.Twain, id, id);
        return [.. ids.Select(id => new RawDevice(id, id))];
    }

    /// <summary>
    /// The first eSCL candidate of the address that answers, named "model (host)" as discovered
    /// eSCL devices are; null when none does, each failure logged.
    /// </summary>
    private async Task<RawDevice?> AnswerAtAsync(string address, CancellationToken ct)
    {
        foreach (Uri candidate in EsclAddress.Candidates(address))
        {
            var device = new ScanDevice(Driver.Escl, candidate.ToString(), EsclAddress.Text(candidate));
            try
            {
                ScanCaps caps = await _controller.GetCaps(device, ct).WaitAsync(EsclTimeout, ct);
                var found = new RawDevice(device.ID, $"{caps.Model ?? "eSCL scanner"} ({candidate.Host})");
                _devices["escl:" + found.Id] = device with { Name = found.Name };
                _caps["escl:" + found.Id] = caps;
                return found;
            }
            catch (Exception failure) when (!ct.IsCancellationRequested)
            {
                _log.WriteLine($"escl {EsclAddress.Text(candidate)}: {ErrorMapper.Describe(failure)}");
            }
        }
        return null;
    }

    private async Task<ScanCaps> AskCapsAsync(string deviceId, ScanDevice device, CancellationToken ct)
    {
        ScanCaps caps = await Mapped(device.Driver == Driver.Twain
            ? Twain().CapabilitiesAsync(device, TwainTimeout, ct)
            : _controller.GetCaps(device, ct), ct);
        return _caps[deviceId] = caps;
    }

    private async Task<ScanCaps> KnownCapsAsync(string deviceId, ScanDevice device, CancellationToken ct) =>
        _caps.TryGetValue(deviceId, out ScanCaps? known) ? known : await AskCapsAsync(deviceId, device, ct);

    private static Capabilities CapabilitiesOf(ScanCaps caps) =>
        new(caps.PaperSourceCaps?.SupportsFlatbed ?? false,
            caps.PaperSourceCaps?.SupportsFeeder ?? false,
            caps.PaperSourceCaps?.SupportsDuplex ?? false);

    private ScanDevice DeviceOf(string deviceId) =>
        _devices.TryGetValue(deviceId, out ScanDevice? device)
            ? device
            : throw new BridgeException(ErrorCode.NoDevice, $"no device '{deviceId}' was listed or found");

    /// <summary>Only a TWAIN device is ever listed, and it is listed only when there are drivers.</summary>
    private TwainDrivers Twain() =>
        _twain ?? throw new BridgeException(ErrorCode.NoDevice, "there is no TWAIN on this system");

    /// <summary>A cancellation the caller asked for goes through as it is; anything else is a failure to map.</summary>
    private static bool IsFailure(Exception failure, CancellationToken ct) =>
        !(failure is OperationCanceledException && ct.IsCancellationRequested);

    private static async Task<T> Mapped<T>(Task<T> work, CancellationToken ct)
    {
        try
        {
            return await work;
        }
        catch (Exception failure) when (IsFailure(failure, ct))
        {
            throw ErrorMapper.Map(failure);
        }
    }

    /// <summary>NAPS2's own log lines, written to the bridge's log as "NAPS2: ...".</summary>
    private sealed class SdkLog(TextWriter log) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>NAPS2's debug lines would drown the bridge's own, so they are left out.</summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            log.WriteLine(exception is null
                ? $"NAPS2: {formatter(state, exception)}"
                : $"NAPS2: {formatter(state, exception)} ({ErrorMapper.Describe(exception)})");
        }
    }
}
