using System.Globalization;

namespace ZentaRio.Bridge;

/// <summary>
/// What the fake scanner should do.
/// </summary>
/// <param name="Feeder">Whether the scanner's feeder holds paper right now.</param>
/// <param name="Fail">
/// An error to fail with after two pages were scanned; <c>null</c> scans through.
/// </param>
/// <param name="PageDelayMs">How long each page takes, so a cancel has time to arrive.</param>
/// <param name="LogBytesPerPage">Bytes of extra log output per page.</param>
/// <param name="Duplex">For <c>fake-net</c>, whether the device offers feeder duplex;
/// <c>fake-usb</c> never offers it. With it, the feeder pages are the two-sided set.</param>
/// <param name="Sheets">
/// Feeder sheets to walk; the default is <see cref="FakeBackend.FeederSheetCount"/>.
/// </param>
/// <param name="ProgressAfterMs">
/// Taken from <c>ZALRIRIX_FAKE_PROGRESS_AFTER_MS</c>; null when not set.
/// </param>
public sealed record FakeOptions(
    FeederState Feeder = FeederState.Loaded, ErrorCode? Fail = null,
    int PageDelayMs = 400, int LogBytesPerPage = 0, bool Duplex = false,
    int Sheets = FakeBackend.FeederSheetCount, int? ProgressAfterMs = null
)
{
    /// <summary>
    /// The launch environment: <c>ZALRIRIX_FAKE_FEEDER</c> (<c>loaded</c>/<c>empty</c>),
    /// <c>ZALRIRIX_FAKE_FAIL</c> (an error code), <c>ZALRIRIX_FAKE_PAGE_DELAY_MS</c>,
    /// <c>ZALRIRIX_FAKE_LOG_BYTES</c>, <c>ZALRIRIX_FAKE_DUPLEX</c> (<c>1</c>/<c>0</c>, default off),
    /// <c>ZALRIRIX_FAKE_SHEETS</c> (how many feeder sheets the scanner holds, default
    /// <see cref="FakeBackend.FeederSheetCount"/>), <c>ZALRIRIX_FAKE_PROGRESS_AFTER_MS</c>.
    /// <para>A set-but-unknown value throws instead of falling back to the default: a test that
    /// asked for <c>ZALRIRIX_FAKE_DUPLEX=on</c> must not pass because the scanner stayed one-sided.</para>
    /// </summary>
    public static FakeOptions FromEnvironment()
    {
        // Only the defaults are read from here; progress-after has no default, so an unset
        // variable stays null.
        var defaults = new FakeOptions();
        return new FakeOptions(
            ReadEnum<FeederState>("ZALRIRIX_FAKE_FEEDER") ?? defaults.Feeder,
            ReadEnum<ErrorCode>("ZALRIRIX_FAKE_FAIL") ?? defaults.Fail,
            ReadCount("ZALRIRIX_FAKE_PAGE_DELAY_MS") ?? defaults.PageDelayMs,
            ReadCount("ZALRIRIX_FAKE_LOG_BYTES") ?? defaults.LogBytesPerPage,
            ReadSwitch("ZALRIRIX_FAKE_DUPLEX") ?? defaults.Duplex,
            ReadCount("ZALRIRIX_FAKE_SHEETS") ?? defaults.Sheets,
            ReadCount("ZALRIRIX_FAKE_PROGRESS_AFTER_MS"));
    }

    /// <summary>
    /// The demo's options: the launch environment, with duplex on unless
    /// <c>ZALRIRIX_FAKE_DUPLEX</c> says otherwise.
    /// </summary>
    public static FakeOptions ForDemo() =>
        FromEnvironment() with
        {
            Duplex = ReadSwitch("ZALRIRIX_FAKE_DUPLEX") ?? true
        };

    /// <summary>
    /// An empty variable counts as unset, so setting it to nothing falls back to the default
    /// instead of throwing.
    /// </summary>
    private static string? Read(string name)
    {
        var raw = Environment.GetEnvironmentVariable(name);
        return raw is null || raw.Length == 0 ? null : raw;
    }

    private static T? ReadEnum<T>(string name) where T : struct, Enum
    {
        var raw = Read(name);
        if (raw is null) return null;
        // Allow the underscores the error-code constants use (PROTOCOL_TIMEOUT).
        var wanted = raw.Replace("_", "");
        // Matching ignores case after dropping underscores, so "protocol_timeout" and
        // "ProtocolTimeout" pick the same member.
        foreach (var value in Enum.GetValues<T>())
            if (string.Equals(value.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
                return value;
        throw new ArgumentException($"{name}: unknown value '{raw}'");
    }

    private static int? ReadCount(string name)
    {
        var raw = Read(name);
        if (raw is null) return null;
        // NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000" throw;
        // a value past int.MaxValue fails the parse and throws too.
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException($"{name}: '{raw}' is not a whole number of 0 or more");
        return value;
    }

    /// <summary><c>1</c> is on, <c>0</c> is off; anything else is a mistake, because the
    /// reading must not be silent.</summary>
    private static bool? ReadSwitch(string name) =>
        Read(name) switch
        {
            null => null,
            "1" => true,
            "0" => false,
            var raw => throw new ArgumentException($"{name}: '{raw}' is neither 1 nor 0")
        };
}

/// <summary>
/// The scanner used without hardware. It writes real JPEGs, so everything downstream of the
/// bridge runs exactly as it would against a device.
/// </summary>
public sealed class FakeBackend : IScanBackend
{
    private readonly FakeOptions options;
    private readonly TextWriter log;

    public FakeBackend(FakeOptions options, TextWriter log)
    {
        this.options = options;
        this.log = log;
    }

    /// <summary>
    /// How many feeder sheets the faked machine holds unless asked otherwise.
    /// </summary>
    internal const int FeederSheetCount = 3;

    /// <summary>Pages of the run before a fault fires, so a scan yields something first.</summary>
    private const int PagesBeforeFailure = 2;

    /// <summary>
    /// Sample names under fake-pages; sheets beyond three wrap around, so sheet four reuses the
    /// first front and back.
    /// </summary>
    private static readonly string[] FeederFronts = ["1-crooked", "2", "3-crooked"];
    private static readonly string[] FeederBacks = ["blank", "2-back", "blank"];

    private static readonly IReadOnlyList<Device> Devices =
    [
        new Device("fake-net", "Beispiel-Scanner Netzwerk", Connection.Network, false),
        new Device("fake-usb", "Beispiel-Scanner USB", Connection.Usb, true)
    ];

    /// <summary>
    /// Every address is only logged; the same two devices come back whether or not one answers.
    /// </summary>
    public Task<IReadOnlyList<Device>> ListDevicesAsync(IReadOnlyList<string> addresses, CancellationToken ct)
    {
        foreach (var address in addresses)
            log.WriteLine($"address {address.Trim()}: {(Answers(address) ? $"{Devices[0].Name} answers" : "no scanner answers")}");
        return Task.FromResult(Devices);
    }

    public Task<Device> FindByAddressAsync(string address, CancellationToken ct)
    {
        if (!Answers(address))
            throw new BridgeException(ErrorCode.NoDevice, $"no fake scanner answers at '{address}'");
        return Task.FromResult(Devices[0]);
    }

    /// <summary>
    /// Surrounding whitespace is ignored; only this one address finds the network device.
    /// </summary>
    private static bool Answers(string address) => address.Trim() == "192.168.1.20";

    public Task<Capabilities> GetCapabilitiesAsync(string deviceId, CancellationToken ct) =>
        Task.FromResult(CapabilitiesOf(deviceId));

    public Task<FeederState> GetFeederStateAsync(string deviceId, CancellationToken ct) =>
        // A device without a feeder never reports paper, whatever the launch options say.
        Task.FromResult(CapabilitiesOf(deviceId).Feeder ? options.Feeder : FeederState.Unknown);

    /// <summary>
    /// Copies the sample pages for <paramref name="source"/> into <paramref name="outputDir"/>,
    /// one per page after the page delay, failing after <see cref="PagesBeforeFailure"/> pages
    /// when a failure was asked for.
    /// </summary>
    public async IAsyncEnumerable<string> ScanAsync(
        ScanArgs args, ResolvedSource source, string outputDir,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Called for its throw alone, so an unknown device fails before any page is delayed or
        // copied.
        CapabilitiesOf(args.DeviceId);
        // With four sheets two-sided this gives eight pages: 1-crooked, blank, 2, 2-back,
        // 3-crooked, blank, 1-crooked, blank.
        IReadOnlyList<string> samples = SamplesOf(source, args.Duplex, options.Sheets);
        for (var page = 1; page <= samples.Count; page++)
        {
            // The delay comes before each page and takes the token, so a cancel during it ends the
            // run before that page is written.
            await Task.Delay(options.PageDelayMs, ct);
            // With a failure set and three pages, pages one and two are yielded and the third
            // throws before its copy; a run of two pages or fewer never fails.
            if (options.Fail is { } code && page > PagesBeforeFailure)
                throw new BridgeException(code, $"fake failure after page {PagesBeforeFailure}");
            // Three-digit names keep the files in page order when sorted as text; File.Copy throws
            // if the file already exists.
            string dest = Path.Combine(outputDir, $"{page:000}.jpg");
            File.Copy(SamplePage(samples[page - 1]), dest);
            WriteLogNoise();
            yield return dest;
        }
    }

    /// <summary>
    /// What a scan turns up: anything but <see cref="ResolvedSource.Feeder"/> one page, otherwise
    /// the front of each feeder sheet and, for a two-sided run, its back after it.
    /// </summary>
    internal static IReadOnlyList<string> SamplesOf(ResolvedSource source, bool twoSided, int sheets = FeederSheetCount) =>
        source != ResolvedSource.Feeder
            ? ["1"]
            : Enumerable.Range(0, sheets)
                .SelectMany(i => twoSided ? new[] { FeederFronts[i % FeederFronts.Length], FeederBacks[i % FeederBacks.Length] } : new[] { FeederFronts[i % FeederFronts.Length] })
                .ToList();

    /// <summary>
    /// Duplex follows the launch options for fake-net only; fake-usb has no feeder, so it never
    /// offers duplex.
    /// </summary>
    private Capabilities CapabilitiesOf(string deviceId) => deviceId switch
    {
        "fake-net" => new Capabilities(Flatbed: true, Feeder: true, options.Duplex),
        "fake-usb" => new Capabilities(Flatbed: true, Feeder: false, Duplex: false),
        _ => throw new BridgeException(ErrorCode.NoDevice, $"no fake device '{deviceId}'")
    };

    internal static string SamplePage(string name) =>
        Path.Combine(AppContext.BaseDirectory, "fake-pages", $"{name}.jpg");

    /// <summary>Writes <see cref="FakeOptions.LogBytesPerPage"/> bytes of filler log lines, at most 1000 bytes each.</summary>
    private void WriteLogNoise()
    {
        // 2500 bytes give lines of 1000, 1000 and 500 bytes, each counting its newline; zero or
        // less writes nothing.
        for (var left = options.LogBytesPerPage; left > 0; left -= 1000)
            log.Write(new string('.', Math.Min(left, 1000) - 1) + "\n");
    }
}
