using NAPS2.Images;
using NAPS2.Scan;
using ZentaRio.Bridge;

namespace ZentaRio.Bridge.Tests;

/// <summary>
/// The real backend over the NAPS2 stand-in's machines, and TwainDrivers over a driver that
/// never answers.
/// </summary>
public sealed class Naps2BackendTests
{
    /// <summary>
    /// The network device's name carries its address in brackets, so tests match it by prefix; the
    /// USB model is matched by its whole name.
    /// </summary>
    private const string NetworkModel = "ZR Stand-in MF 4820";
    private const string UsbModel = "ZR Stand-in Flat 300";

    [Fact]
    public async Task ListDevicesShowsEachMachineOnceAndKeepsTheNumbersAcrossARestart()
    {
        // One state folder is given to two backends in turn, so the second sees the numbers the
        // first saved.
        string state = Directory.CreateTempSubdirectory().FullName;
        IReadOnlyList<Device> first, second;
        using (Naps2Backend backend = Naps2Backend.CreateDefault(TextWriter.Null, state))
            // A typed address of a discovered machine adds no second entry; one where nothing answers adds none.
            first = await backend.ListDevicesAsync(["127.0.0.1", "192.0.2.1"], default);
        // The second backend is asked with no typed addresses; its list must equal the first, ids
        // included.
        using (Naps2Backend backend = Naps2Backend.CreateDefault(TextWriter.Null, state))
            second = await backend.ListDevicesAsync(default);

        Device network = Assert.Single(first, device => device.Name.StartsWith(NetworkModel));
        Assert.Equal(Connection.Network, network.Connection);
        Assert.Equal(Connection.Usb, Assert.Single(first, device => device.Name == UsbModel).Connection);
        Assert.Equal(2, first.Count);
        Assert.Equal(first, second);
        // The kept numbers live in this file inside the state folder.
        Assert.True(File.Exists(Path.Combine(state, "scanner-numbers.json")));
    }

    [Fact]
    public async Task FindDeviceFindsTheScannerOnThisMachineAndNothingElsewhere()
    {
        using Naps2Backend backend = Naps2Backend.CreateDefault(TextWriter.Null, null);

        // Looking up this machine's own address finds the network scanner, with an eSCL id over
        // HTTPS and the address appended to its name.
        Device found = await backend.FindByAddressAsync("127.0.0.1", default);
        Assert.StartsWith("escl:https://127.0.0.1", found.Id);
        Assert.Equal($"{NetworkModel} (127.0.0.1)", found.Name);
        Assert.Equal(new Capabilities(true, true, true), await backend.GetCapabilitiesAsync(found.Id, default));

        // A lookup where nothing answers, and an id never listed, both fail with NoDevice.
        var nothing = await Assert.ThrowsAsync<BridgeException>(() => backend.FindByAddressAsync("192.0.2.1", default));
        Assert.Equal(ErrorCode.NoDevice, nothing.Code);
        var unknown = await Assert.ThrowsAsync<BridgeException>(() => backend.GetCapabilitiesAsync("escl:never-listed", default));
        Assert.Equal(ErrorCode.NoDevice, unknown.Code);
    }

    [Fact]
    public async Task ScansAFileForEverySheetSideAndLeavesAutoOnTheUsbScannerToItsDriver()
    {
        var log = new StringWriter();
        using Naps2Backend backend = Naps2Backend.CreateDefault(log, null);
        IReadOnlyList<Device> devices = await backend.ListDevicesAsync(default);
        string network = devices.Single(device => device.Connection == Connection.Network).Id;
        string usb = devices.Single(device => device.Name == UsbModel).Id;

        // The network machine's feeder holds two sheets: four sides.
        Assert.Equal(FeederState.Loaded, await backend.GetFeederStateAsync(network, default));
        var twoSided = new ScanArgs(network, Source.Feeder, Preset.Batch, ColorMode.Gray, Duplex: true);
        // Pages are named by a three-digit counter, one file per side.
        Assert.Equal(["001.jpg", "002.jpg", "003.jpg", "004.jpg"], await ScanAsync(backend, twoSided, ResolvedSource.Feeder));

        // The USB scanner's feeder can't be asked, so the glass is chosen and the driver decides.
        var auto = new ScanArgs(usb, Source.Auto, Preset.Single, ColorMode.Color);
        Capabilities caps = await backend.GetCapabilitiesAsync(usb, default);
        FeederState feeder = await backend.GetFeederStateAsync(usb, default);
        Assert.Equal(FeederState.Unknown, feeder);
        Assert.Equal(ResolvedSource.Flatbed, SourceSelector.Resolve(auto.Source, caps, feeder));
        // Auto on the USB scanner with an unknown feeder is left to the driver; the same arguments
        // on the network machine are not.
        Assert.True(backend.LeavesSourceToDriver(auto, caps));
        Assert.False(backend.LeavesSourceToDriver(auto with { DeviceId = network }, caps));
        Assert.Equal(["001.jpg"], await ScanAsync(backend, auto, ResolvedSource.Flatbed));
        // Though the source resolved to the flatbed, the log shows the driver took the page from
        // its feeder.
        Assert.Contains($"NAPS2: {UsbModel}: 1 page(s) from the feeder", log.ToString());
    }

    [Fact]
    public async Task TwainDriversCloseADriverThatDoesNotAnswerAndLeaveTwainOutAfterTwoLostSearches()
    {
        int asked = 0, closed = 0;
        // Each new stack counts its ListAsync calls and its disposals; the factory lets
        // TwainDrivers open a fresh stack after closing one.
        var drivers = new TwainDrivers(() => new SilentStack(() => Interlocked.Increment(ref asked), () => Interlocked.Increment(ref closed)), TextWriter.Null);
        TimeSpan limit = TimeSpan.FromMilliseconds(200);

        var busy = await Assert.ThrowsAsync<BridgeException>(() =>
            drivers.CapabilitiesAsync(new ScanDevice(Driver.Twain, "driver", "driver"), limit, default));
        // A capabilities call that does not finish within 200 ms fails as DeviceBusy, and its
        // stack is closed.
        Assert.Equal(ErrorCode.DeviceBusy, busy.Code);
        Assert.Equal(1, closed);

        await Assert.ThrowsAsync<BridgeException>(() => drivers.ListAsync(limit, default));
        await Assert.ThrowsAsync<BridgeException>(() => drivers.ListAsync(limit, default));
        // After two lost searches the third list answers empty without asking the driver. So asked
        // stays 2, and closed is 3: one for the capabilities call and one per lost search.
        Assert.Empty(await drivers.ListAsync(limit, default));
        Assert.Equal(2, asked);
        Assert.Equal(3, closed);
    }

    private static async Task<List<string>> ScanAsync(Naps2Backend backend, ScanArgs args, ResolvedSource source)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var names = new List<string>();
        await foreach (string path in backend.ScanAsync(args, source, folder, default))
        {
            // Each yielded path must be a file with content; only its name is kept for comparison.
            Assert.True(new FileInfo(path).Length > 0);
            names.Add(Path.GetFileName(path));
        }
        return names;
    }

    /// <summary>A TWAIN driver that is asked but never answers.</summary>
    private sealed class SilentStack(Action asked, Action closed) : ITwainStack
    {
        /// <summary>
        /// Idle is already complete, so the stack reports no pending work.
        /// </summary>
        public Task Idle => Task.CompletedTask;

        public Task<IReadOnlyList<string>> ListAsync()
        {
            asked();
            // A TaskCompletionSource that is never set gives a task that never completes, so only
            // the caller's time limit ends the wait.
            return new TaskCompletionSource<IReadOnlyList<string>>().Task;
        }

        public Task<ScanCaps> CapabilitiesAsync(ScanDevice device) => new TaskCompletionSource<ScanCaps>().Task;

        public IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, CancellationToken ct) => throw new NotSupportedException();

        public void Dispose() => closed();
    }
}
