/*
 * Reads JSON requests one per line from a text input, routes each by its command, and writes every
 * answer, progress note and page event back as one JSON line through a single locked writer.
 * Argument checks run on the reading loop so bad input is answered at once, while backend work
 * runs on background tasks that all see the shutdown token. Scans are limited to one at a time
 * through _activeScan under _scanGate, and their pages may be cleaned in parallel but are recorded
 * in delivery order. When the input closes, shutdown is cancelled and unfinished tasks get a short
 * grace period.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZentaRio.Bridge;

/// <summary>
/// Reads requests from the input one line at a time and writes responses
/// back as JSON lines. Each request runs on its own background task; only
/// one scan runs at a time.
/// </summary>
public sealed class Dispatcher
{
    /// <summary>
    /// How long the requests still running are waited for once the input
    /// has closed.
    /// </summary>
    private static readonly TimeSpan ShutdownGrace = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Pages being looked at for a crooked edge or a blank page at the same
    /// time. Page i+1's delivery, which is slow, starts while page i is
    /// looked at, so the looking is what adds on top. Deliveries come out in
    /// order; only the finding is handed back in the order the pages are
    /// there.
    /// </summary>
    private static readonly int PagesLookedAtAtOnce =
        Math.Clamp(Environment.ProcessorCount / 2, 1, 3);

    private readonly IScanBackend _backend;
    private readonly TextReader _input;
    private readonly TextWriter _output;
    private readonly TextWriter _log;
    private readonly string _sessionDir;
    private readonly TimeSpan _progressAfter;
    private readonly Exporter _exporter;
    private readonly PageTurner _turner;
    /// <summary>
    /// Built on first use, so a scan whose page care is off never constructs a PageCleaner.
    /// </summary>
    private readonly Lazy<PageCleaner> _cleaner;
    /// <summary>
    /// Every write to the output takes this lock, so lines from concurrent tasks never interleave;
    /// export progress also holds it to check and send its count as one step.
    /// </summary>
    private readonly object _writeGate = new();
    /// <summary>
    /// Guards _activeScan, the reads of a scan's cancellation, and Record's updates to the page
    /// lists and counters.
    /// </summary>
    private readonly object _scanGate = new();
    /// <summary>
    /// Cancelled once when the input ends; background work gets its token directly, and scans get
    /// it through a linked source.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Null while no scan runs; it is set in StartScan and cleared in RunScanAsync, both under
    /// _scanGate.
    /// </summary>
    private CancellationTokenSource? _activeScan;

    public Dispatcher(
        IScanBackend backend,
        TextReader input,
        TextWriter output,
        TextWriter log,
        string sessionDir,
        Exporter? exporter = null,
        TimeSpan? progressAfter = null)
    {
        _backend = backend;
        _input = input;
        _output = output;
        _log = log;
        _sessionDir = sessionDir;
        _progressAfter = progressAfter ?? TimeSpan.FromSeconds(1);
        _exporter = exporter ?? new Exporter(_sessionDir, _log);
        _turner = new PageTurner(_log);
        _cleaner = new Lazy<PageCleaner>(() => new PageCleaner(_log));
    }

    /// <summary>Runs until the input closes.</summary>
    public async Task<int> RunAsync()
    {
        // Finished tasks are pruned before each add, so at shutdown the list holds only work that
        // may still be running.
        var inflight = new List<Task>();
        string? line;
        while ((line = _input.ReadLine()) is not null)
        {
            // A line may start with a UTF-8 byte-order mark; it is dropped.
            if (line.StartsWith('\uFEFF'))
            {
                line = line[1..];
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            Request? request = Parse(line);
            if (request is null)
            {
                // The request's id could not be read, so the error goes out under id 0.
                SendError(0, ErrorCode.Internal, "malformed request");
                continue;
            }

            // Pruning here keeps the list from growing with every request over a long session.
            inflight.RemoveAll(task => task.IsCompleted);
            inflight.Add(Accept(request));
        }

        _log.WriteLine("input closed, shutting down");
        _shutdown.Cancel();

        // A scan in front of the scanner stops at its next page.
        await Task.WhenAll(inflight).WaitAsync(ShutdownGrace).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        return 0;
    }

    private Request? Parse(string line)
    {
        try
        {
            // A line holding only JSON null deserializes to null and is answered like a malformed
            // line.
            return JsonSerializer.Deserialize<Request>(line, ProtocolJson.Default.Request);
        }
        catch (JsonException ex)
        {
            _log.WriteLine($"malformed request line: {ex.Message}");
            return null;
        }
    }

    private Task Accept(Request request)
    {
        // Read before the try, so the catch below can answer under the request's own id.
        int id = request.Id;
        try
        {
            // Arguments are parsed here on the reading loop, so a JsonException from Args reaches
            // the catch below and is answered at once; only the backend call runs in the
            // background.
            switch (request.Cmd)
            {
                case "list-devices":
                {
                    // Arguments are optional for this command: no args, or args without addresses,
                    // mean an empty address list. Args that are present but not an object still
                    // throw.
                    IReadOnlyList<string> addresses = request.Args.HasValue
                        ? Args<ListArgs>(request, ProtocolJson.Default.ListArgs).Addresses ?? Array.Empty<string>()
                        : Array.Empty<string>();
                    return InBackground(id, async ct => SendOk(id, await _backend.ListDevicesAsync(addresses, ct), ProtocolJson.Default.OkResponseIReadOnlyListDevice));
                }

                case "find-device":
                {
                    string address = Args<AddressArgs>(request, ProtocolJson.Default.AddressArgs).Address;
                    return InBackground(id, async ct => SendOk(id, await _backend.FindByAddressAsync(address, ct), ProtocolJson.Default.OkResponseDevice));
                }

                case "capabilities":
                {
                    string deviceId = Args<DeviceArgs>(request, ProtocolJson.Default.DeviceArgs).DeviceId;
                    return InBackground(id, async ct => SendOk(id, await _backend.GetCapabilitiesAsync(deviceId, ct), ProtocolJson.Default.OkResponseCapabilities));
                }

                case "status":
                {
                    string deviceId = Args<DeviceArgs>(request, ProtocolJson.Default.DeviceArgs).DeviceId;
                    return InBackground(id, async ct => SendOk(id, new DeviceStatus(await _backend.GetFeederStateAsync(deviceId, ct)), ProtocolJson.Default.OkResponseDeviceStatus));
                }

                case "scan":
                {
                    ScanArgs args = Args(request, ProtocolJson.Default.ScanArgs);
                    return StartScan(id, args);
                }

                // Answers ok even when no scan is running; the scan itself reports its
                // cancellation under its own id.
                case "cancel":
                    CancelActiveScan();
                    SendOk(id, new Empty(), ProtocolJson.Default.OkResponseEmpty);
                    return Task.CompletedTask;

                case "export":
                {
                    ExportArgs export = Args<ExportArgs>(request, ProtocolJson.Default.ExportArgs);
                    _log.WriteLine($"export started: {export.Pages.Count} page(s)");
                    return InBackground(id, async ct =>
                    {
                        Stopwatch clock = Stopwatch.StartNew();
                        int told = 0;
                        ExportResult result = await _exporter.ExportAsync(export, ct, (done, total) =>
                        {
                            // Only once the export has run for a while, never
                            // for the last page, and only ever counting up.
                            if (clock.Elapsed < _progressAfter || done >= total)
                            {
                                return;
                            }

                            lock (_writeGate)
                            {
                                if (done <= told)
                                {
                                    return;
                                }

                                told = done;
                                Send(new ProgressEvent(id, done, total), ProtocolJson.Default.ProgressEvent);
                            }
                        });
                        // Bytes / 1024 is integer division, so the logged size is rounded down to
                        // whole kilobytes.
                        _log.WriteLine($"export done: {Wire(export.Format)}{(export.Shrink ? " (smaller)" : "")}, {result.Bytes / 1024} KB in {clock.Elapsed.TotalSeconds:0.0} s");
                        SendOk(id, result, ProtocolJson.Default.OkResponseExportResult);
                    });
                }

                case "rotate-page":
                {
                    string page = Args<PageArgs>(request, ProtocolJson.Default.PageArgs).Path;
                    return InBackground(id, async ct =>
                    {
                        string? turned = await _turner.TurnAsync(page, ct);
                        SendOk(id, new PageResult(turned), ProtocolJson.Default.OkResponsePageResult);
                    });
                }

                default:
                    // Thrown into the catch below and answered as an Internal error under the
                    // request's id.
                    throw new BridgeException(ErrorCode.Internal, $"unknown cmd '{request.Cmd}'");
            }
        }
        catch (Exception ex)
        {
            SendFailure(id, ex);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Any exception from the work, cancellation included, goes through SendFailure, so a failed
    /// request still gets an answer; on success the work sends its own ok.
    /// </summary>
    private Task InBackground(int id, Func<CancellationToken, Task> work)
        => Task.Run(async () =>
        {
            try
            {
                await work(_shutdown.Token);
            }
            catch (Exception ex)
            {
                SendFailure(id, ex);
            }
        });

    /// <summary>
    /// Starts a scan: a scan already running is reported at once; the scan
    /// itself goes on in the background.
    /// </summary>
    private Task StartScan(int id, ScanArgs args)
    {
        // A value the program does not know is reported before anything
        // reaches the scanner.
        RequireDefined(args.Source, "source");
        RequireDefined(args.Preset, "preset");
        RequireDefined(args.Color, "color");

        CancellationTokenSource scan;
        lock (_scanGate)
        {
            // A second scan while one is active is refused as DeviceBusy; the running scan is left
            // alone.
            if (_activeScan is not null)
            {
                throw new BridgeException(ErrorCode.DeviceBusy, "a scan is already running");
            }

            // Linked to shutdown, so either the cancel command or a closing input stops the scan.
            scan = _activeScan = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        }

        // Task.Run lets Accept return at once; the scan answers for itself when it ends.
        return Task.Run(() => RunScanAsync(id, args, scan));
    }

    /// <summary>
    /// Runs one scan to its end and tells the host which pages it delivered,
    /// or why there are none.
    /// </summary>
    private async Task RunScanAsync(int id, ScanArgs args, CancellationTokenSource scan)
    {
        var pages = new List<string>();
        var blank = new List<string>();
        int straightened = 0;
        TimeSpan looking = TimeSpan.Zero;

        // Defaults that appear in the result log if ChooseSourceAsync throws before assigning
        // them.
        var source = ResolvedSource.Flatbed;
        var feederState = FeederState.Unknown;
        Exception? failure = null;

        var clock = Stopwatch.StartNew();
        _log.WriteLine($"scan {id} started: device={args.DeviceId} source={Wire(args.Source)} preset={Wire(args.Preset)} color={Wire(args.Color)} two-sided={(args.Duplex ? "yes" : "no")}");

        try
        {
            (source, feederState, bool twoSided, bool leavesTheChoiceToTheDriver) = await ChooseSourceAsync(args, scan.Token);

            string reason = twoSided ? ", both sides"
                : !args.Duplex ? ""
                : source == ResolvedSource.Flatbed
                    ? ", one side only: the glass has one side"
                    : ", one side only: the feeder cannot turn the paper";
            string leftToDriver = leavesTheChoiceToTheDriver
                ? "; the driver takes the feeder instead when there is paper in it"
                : "";
            _log.WriteLine($"scan {id}: paper from the {Wire(source)} (feeder said: {Wire(feederState)}){reason}{leftToDriver}");

            // The driver is told whether to scan both sides, as chosen above.
            args = args with { Duplex = twoSided };

            PageCare care = PageCare.For(args, source, twoSided, leavesTheChoiceToTheDriver);
            if (care.Any)
            {
                _log.WriteLine($"scan {id}: crooked pages are {(care.Straighten ? "straightened" : "left as they are")}, blank pages are {(care.LeaveOutBlank ? "left out" : "kept")}");
            }

            // Each scan writes into its own new directory under the session directory, named by a
            // GUID without hyphens.
            string dir = Path.Combine(_sessionDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            int quality = Naps2Backend.QualityOf(args.Preset);

            // How many pages are being looked at at once, and where those
            // pages go; both end with the scan, which happens here.
            using var free = new SemaphoreSlim(PagesLookedAtAtOnce);
            Task before = Task.CompletedTask;
            try
            {
                await foreach (string path in _backend.ScanAsync(args, source, dir, scan.Token))
                {
                    bool stop;
                    // Read under the same lock CancelActiveScan uses; after a cancel, the page
                    // just delivered is not recorded.
                    lock (_scanGate)
                    {
                        stop = scan.IsCancellationRequested;
                    }

                    if (stop)
                    {
                        break;
                    }

                    // Care is fixed for the whole scan, so either every page takes this direct
                    // path or every page goes through the ordered chain below.
                    if (!care.Any)
                    {
                        Record(path, PageFinding.Untouched, TimeSpan.Zero);
                        continue;
                    }

                    // At most PagesLookedAtAtOnce cleanings run at once; the slot is released in
                    // finally, even when Clean throws.
                    await free.WaitAsync(CancellationToken.None);
                    var looked = Task.Run(() =>
                    {
                        Stopwatch tookTime = Stopwatch.StartNew();
                        try
                        {
                            return (Found: _cleaner.Value.Clean(path, care, quality), Took: tookTime.Elapsed);
                        }
                        finally
                        {
                            free.Release();
                        }
                    });
                    // Each link waits for its own page's cleaning and then for the previous link,
                    // so Record runs in delivery order. Example: if page 2 finishes before page 1,
                    // its link waits until page 1 is recorded. A cleaning that throws faults its
                    // link, and each later link rethrows on await previous, so later pages are not
                    // recorded.
                    Task previous = before;
                    before = Task.Run(async () =>
                    {
                        (PageFinding found, TimeSpan took) = await looked;
                        await previous;
                        Record(path, found, took);
                    });
                }
            }
            finally
            {
                // Pages still being looked at are finished before the scan ends.
                await before;
            }
        }
        catch (Exception ex)
        {
            // Captured rather than rethrown, so the scan slot is still freed and the host still
            // gets an answer.
            failure = ex;
        }

        bool cancelled;
        // Reading cancellation and clearing the slot under one lock means a cancel either counts
        // for this scan or finds no active scan; it never reaches the source after the Dispose
        // below.
        lock (_scanGate)
        {
            cancelled = scan.IsCancellationRequested;
            _activeScan = null;
        }

        scan.Dispose();

        // Cancellation is checked first, so an exception caused by a cancel is reported as
        // cancelled, not failed.
        string outcome = cancelled ? "cancelled"
            : failure is BridgeException bridge ? $"failed with {bridge.Code} ({bridge.Message})"
            : failure is not null ? $"failed ({failure.GetType().Name}: {failure.Message})"
            : pages.Count + blank.Count == 0 ? "the scanner delivered no page"
            : "ok";
        // Added only when page care spent measurable time; scans without care leave looking at
        // zero.
        string onPages = looking == TimeSpan.Zero ? ""
            : $"; {straightened} straightened, {blank.Count} blank left out, looking at the pages took {looking.TotalSeconds:0.0} s";
        _log.WriteLine($"scan {id} ended: {outcome}; {pages.Count} page(s) in {clock.Elapsed.TotalSeconds:0.0} s{onPages}");

        if (cancelled)
        {
            SendError(id, ErrorCode.Cancelled, "scan cancelled");
        }
        else if (failure is not null)
        {
            SendFailure(id, failure);
        }
        else if (pages.Count + blank.Count == 0)
        {
            SendError(id, ErrorCode.NoPages, "the scanner delivered no page");
        }
        else
        {
            // The blank list is sent only when non-empty; otherwise that field is null.
            SendOk(id, new ScanResult(pages, source, feederState, blank.Count > 0 ? blank : null), ProtocolJson.Default.OkResponseScanResult);
        }

        // Writes down one page's finding, in page order, and tells the host
        // about the page.
        void Record(string path, PageFinding found, TimeSpan took)
        {
            lock (_scanGate)
            {
                // Position is 1-based for the log; the page event carries the 0-based index.
                int position = pages.Count + blank.Count + 1;
                looking += took;
                // A positive angle is logged as a turn to the right, a negative one to the left.
                if (found.StraightenedBy is double turned)
                {
                    straightened++;
                    _log.WriteLine($"scan {id}: page {position} was crooked and is turned {Math.Abs(turned):0.0} degrees to the {(turned > 0 ? "right" : "left")}");
                }

                if (found.Blank)
                {
                    _log.WriteLine($"scan {id}: page {position} is blank and left out");
                }

                (found.Blank ? blank : pages).Add(path);
                Send(new PageEvent(id, position - 1, path, found.Blank), ProtocolJson.Default.PageEvent);
            }
        }
    }

    private async Task<(ResolvedSource Source, FeederState Feeder, bool TwoSided, bool LeavesTheChoiceToTheDriver)> ChooseSourceAsync(ScanArgs args, CancellationToken ct)
    {
        Capabilities capabilities = await _backend.GetCapabilitiesAsync(args.DeviceId, ct);

        // The feeder is asked only when the device has one and either a source other than Flatbed
        // was asked for or there is no flatbed; otherwise the state stays Unknown.
        FeederState feeder = capabilities.Feeder && (args.Source != Source.Flatbed || !capabilities.Flatbed)
            ? await _backend.GetFeederStateAsync(args.DeviceId, ct)
            : FeederState.Unknown;

        ResolvedSource resolved = SourceSelector.Resolve(args.Source, capabilities, feeder, args.Duplex);
        bool twoSided = SourceSelector.TwoSided(args.Duplex, resolved, capabilities);
        // Leaving the choice to the driver is checked only when the resolved source is the
        // flatbed.
        bool chosenByTheDriver = resolved == ResolvedSource.Flatbed && _backend.LeavesSourceToDriver(args, capabilities);

        return (resolved, feeder, twoSided, chosenByTheDriver);
    }

    private static string Wire<T>(T value) where T : struct, Enum
        => value.ToString().ToLowerInvariant();

    private void CancelActiveScan()
    {
        lock (_scanGate)
        {
            // The running scan is told to stop; it does so at its next page.
            _activeScan?.CancelAsync();
        }
    }

    private static T Args<T>(Request request, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        // Missing args or any JSON kind other than an object throw JsonException, which
        // SendFailure reports as invalid args.
        if (request.Args is not { ValueKind: JsonValueKind.Object } element)
        {
            throw new JsonException("args must be an object");
        }

        return JsonSerializer.Deserialize<T>(element, typeInfo)
            ?? throw new JsonException("args is null");
    }

    /// <summary>
    /// A value outside the known set is reported by the name of its field
    /// instead of being run with.
    /// </summary>
    private static void RequireDefined<T>(T value, string field) where T : struct, Enum
    {
        // Enum.IsDefined fails for a number that matches no named member, so such a value never
        // reaches the scanner.
        if (!Enum.IsDefined(value))
        {
            throw new BridgeException(ErrorCode.Internal, $"invalid args: unknown value for '{field}'");
        }
    }

    private void SendFailure(int id, Exception failure)
    {
        if (failure is BridgeException bridge)
        {
            SendError(id, bridge.Code, bridge.Message);
            return;
        }

        if (failure is JsonException parse)
        {
            SendError(id, ErrorCode.Internal, $"invalid args: {parse.Message}");
            return;
        }

        // A cancellation counts as Cancelled only during shutdown; any other cancellation falls
        // through to the logged Internal error.
        if (failure is OperationCanceledException && _shutdown.IsCancellationRequested)
        {
            SendError(id, ErrorCode.Cancelled, "bridge is shutting down");
            return;
        }

        _log.WriteLine($"request {id} failed: {failure}");
        SendError(id, ErrorCode.Internal, $"{failure.GetType().Name}: {failure.Message}");
    }

    private void SendOk<T>(int id, T data, System.Text.Json.Serialization.Metadata.JsonTypeInfo<OkResponse<T>> typeInfo)
        => Send(new OkResponse<T>(id, data), typeInfo);

    private void SendError(int id, ErrorCode code, string detail)
        => Send(new ErrorResponse(id, new ErrorInfo(code, detail)), ProtocolJson.Default.ErrorResponse);

    private void Send<T>(T message, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo)
    {
        // Serialized outside the lock so the lock covers only the write; the explicit '\n' keeps
        // the line ending independent of the platform's NewLine, and the flush sends every message
        // at once.
        string line = JsonSerializer.Serialize(message, typeInfo);
        lock (_writeGate)
        {
            _output.Write(line);
            _output.Write('\n');
            _output.Flush();
        }
    }
}
