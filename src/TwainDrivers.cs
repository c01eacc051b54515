using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using NAPS2.Images;
using NAPS2.Scan;

namespace ZentaRio.Bridge;

/// <summary>
/// TWAIN through NAPS2's separate worker process. Every question to the drivers is given a
/// time limit, the work is done one at a time behind a gate, and the worker is closed when a
/// driver does not answer in time or is no longer needed.
/// </summary>
public sealed class TwainDrivers : IDisposable
{
    private readonly Func<ITwainStack> _open;
    private readonly TextWriter _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ITwainStack? _stack;

    /// <summary>
    /// The last list that came in: answered while the gate is taken instead of waiting for it.
    /// </summary>
    private IReadOnlyList<string> _lastList = [];

    /// <summary>How many searches in a row without an answer make TWAIN be left out for a while.</summary>
    private const int SearchesBeforeGivingUp = 2;

    /// <summary>Searches in a row that got no answer.</summary>
    private int _searchesLost;

    /// <summary>Since when TWAIN is left out.</summary>
    private long _leftAloneSince;

    /// <summary>How long the driver is given to let go of the scanner after a scan.</summary>
    public TimeSpan WindDown { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long the gate is waited on before the drivers are reported busy.
    /// </summary>
    public TimeSpan Patience { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long TWAIN is left out after too many searches in a row got no answer.
    /// </summary>
    public TimeSpan Pause { get; init; } = TimeSpan.FromSeconds(30);

    public TwainDrivers(Func<ITwainStack> open, TextWriter log)
    {
        _open = open;
        _log = log;
    }

    /// <summary>
    /// The TWAIN drivers of this computer, or null when this is not Windows or the worker is
    /// missing next to the bridge.
    /// </summary>
    public static TwainDrivers? CreateDefault(TextWriter log, ILogger sdkLog)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        if (!File.Exists(WorkerTwainStack.WorkerPath))
        {
            log.WriteLine($"transport twain: not available (NAPS2.Worker.exe is missing next to the bridge)");
            return null;
        }
        return new(() =>
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            return new WorkerTwainStack(sdkLog, log);
        }, log);
    }

    /// <summary>
    /// The drivers of this computer. While another command holds the gate, the list that
    /// came in last is answered instead of waiting behind it.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListAsync(TimeSpan limit, CancellationToken ct)
    {
        // The gate is only tried, not waited on, so a search never waits behind a scan.
        if (!await _gate.WaitAsync(TimeSpan.Zero, ct))
        {
            _log.WriteLine($"twain: in use, the search is answered with the {_lastList.Count} driver(s) " +
                $"of the search before");
            return _lastList;
        }
        try
        {
            // After two lost searches in a row, searches answer an empty list until the pause has
            // passed; the count is kept, so the first search after the pause that fails again
            // starts a new pause.
            if (_searchesLost >= SearchesBeforeGivingUp && Stopwatch.GetElapsedTime(_leftAloneSince) < Pause)
                return Array.Empty<string>();
            var drivers = await AskAsync(stack => stack.ListAsync(), limit, ct);
            _searchesLost = 0;
            // With no drivers there is nothing to keep the worker open for; it is opened again by
            // the next question.
            if (drivers.Count == 0) Close("no TWAIN driver is installed");
            return _lastList = drivers;
        }
        catch (Exception problem) when (problem is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            if (++_searchesLost >= SearchesBeforeGivingUp)
            {
                _leftAloneSince = Stopwatch.GetTimestamp();
                _log.WriteLine($"twain: {_searchesLost} searches in a row without an answer; " +
                    $"TWAIN is left out for {Seconds(Pause)} s");
            }
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Closes the worker when no scanner in the list needs TWAIN, unless the drivers are in use.
    /// </summary>
    public void Rest()
    {
        // Only tried: a worker in use by a scan or a question is never closed here.
        if (!_gate.Wait(TimeSpan.Zero)) return;
        try { Close("no scanner in the list needs TWAIN"); }
        finally { _gate.Release(); }
    }

    /// <summary>One driver's options, asked within the limit.</summary>
    public async Task<ScanCaps> CapabilitiesAsync(ScanDevice device, TimeSpan limit, CancellationToken ct)
    {
        await EnterAsync(ct);
        try { return await AskAsync(stack => stack.CapabilitiesAsync(device), limit, ct); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A driver's options when the drivers are free to be asked, nothing when they are in use.
    /// </summary>
    public async Task<ScanCaps?> ProbeAsync(ScanDevice device, TimeSpan limit, CancellationToken ct)
    {
        if (!await _gate.WaitAsync(TimeSpan.Zero, ct)) return null;
        try { return await AskAsync(stack => stack.CapabilitiesAsync(device), limit, ct); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The drivers held for the whole scan: the gate stays taken until the scan is ended.
    /// </summary>
    public async Task<Scan> BeginScanAsync(CancellationToken ct)
    {
        await EnterAsync(ct);
        // If opening the worker fails, the gate is released here; once the scan is returned, only
        // End releases it.
        try { return new(this, Stack()); }
        catch { _gate.Release(); throw; }
    }

    /// <summary>
    /// A scan holding the drivers. When it ends, the driver is given its wind-down time in the
    /// background before the gate is released; a scan that did not end cleanly, or a driver
    /// that does not let go in time, closes the worker.
    /// </summary>
    public sealed class Scan
    {
        private readonly TwainDrivers _drivers;
        private int _ended;

        internal Scan(TwainDrivers drivers, ITwainStack stack)
        {
            _drivers = drivers;
            Stack = stack;
        }

        public ITwainStack Stack { get; }

        public void End(bool clean)
        {
            // End only acts the first time, so the gate is never released twice for one scan.
            if (Interlocked.Exchange(ref _ended, 1) != 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    var idle = Stack.Idle;
                    // Idle is waited on even for a scan that did not end cleanly, giving the
                    // driver its wind-down time before the worker is closed.
                    var done = await Task.WhenAny(idle, Task.Delay(_drivers.WindDown)) == idle;
                    if (!clean)
                    {
                        _drivers.Close("the scan did not end by itself");
                        return;
                    }
                    if (!done)
                        _drivers.Close($"the driver did not let go of the scanner within " +
                            $"{Seconds(_drivers.WindDown)} s");
                }
                finally { _drivers._gate.Release(); }
            });
        }
    }

    public void Dispose()
    {
        // Exchanging for null means a close running at the same time cannot dispose the worker a
        // second time.
        var stack = Interlocked.Exchange(ref _stack, null);
        try { stack?.Dispose(); }
        catch (Exception problem) { _log.WriteLine($"twain: closing the worker failed ({ErrorMapper.Describe(problem)})"); }
    }

    private async Task EnterAsync(CancellationToken ct)
    {
        if (!await _gate.WaitAsync(Patience, ct))
            throw new BridgeException(ErrorCode.DeviceBusy,
                $"the TWAIN drivers were in use for more than {Seconds(Patience)} s");
    }

    /// <summary>
    /// The worker, opened the first time it is needed.
    /// </summary>
    private ITwainStack Stack() => _stack ??= _open();

    private static string Seconds(TimeSpan time) => time.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Asks the worker and gives up waiting at the limit; the worker is closed then. Opening
    /// the worker counts inside the limit.
    /// </summary>
    private async Task<T> AskAsync<T>(
        Func<ITwainStack, Task<T>> question, TimeSpan limit, CancellationToken ct)
    {
        // The watchdog ends on the caller's cancellation or at the limit, whichever comes first.
        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
        watchdog.CancelAfter(limit);
        Task<T>? work = null;
        try
        {
            var stack = Stack();
            // The question runs off this thread, so a driver that blocks inside the call still
            // leaves the limit to act.
            work = Task.Run(() => question(stack));
            return await work.WaitAsync(watchdog.Token);
        }
        catch (Exception problem)
        {
            // Work that is left behind is observed, so a later fault does not go unobserved.
            work?.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // Only the watchdog's deadline is called a timeout.
            var timedOut = problem is OperationCanceledException && !ct.IsCancellationRequested;
            Close(timedOut ? $"no answer within {Seconds(limit)} s" : ErrorMapper.Describe(problem));
            if (timedOut)
                throw new BridgeException(ErrorCode.DeviceBusy,
                    $"the TWAIN driver did not answer within {Seconds(limit)} s");
            throw;
        }
    }

    private void Close(string why)
    {
        var stack = Interlocked.Exchange(ref _stack, null);
        if (stack is null) return;
        _log.WriteLine($"twain: the worker is closed ({why})");
        try { stack.Dispose(); }
        catch (Exception problem) { _log.WriteLine($"twain: closing the worker failed ({ErrorMapper.Describe(problem)})"); }
    }
}

/// <summary>
/// TWAIN through NAPS2's 32-bit worker, set up on a scanning context of its own and asked
/// through a ScanController.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WorkerTwainStack : ITwainStack, IDisposable
{
    public const string WorkerName = "NAPS2.Worker.exe";

    /// <summary>How long the worker is given to end; whatever does not end in time is killed.</summary>
    private static readonly TimeSpan Goodbye = TimeSpan.FromSeconds(1);

    public static string WorkerPath => Path.Combine(AppContext.BaseDirectory, WorkerName);

    private readonly ScanningContext _context;
    private readonly ScanController _controller;
    private readonly TextWriter _log;

    /// <summary>The current scan's end, completed when the scan ends and already completed when there is none.</summary>
    TaskCompletionSource _idle = Completed();

    public WorkerTwainStack(ILogger sdkLog, TextWriter log)
    {
        _log = log;
        _context = new(ImageContextFactory.Create()) { Logger = sdkLog };
        try { ScanningContextExtensions.SetUpWin32Worker(_context); }
        catch
        {
            _context.Dispose();
            throw;
        }
        _controller = new(_context);
        // A scan's end completes whichever Idle is current at that moment.
        _controller.ScanEnd += (_, _) => _idle.TrySetResult();
    }

    /// <summary>Done when the current scan has ended.</summary>
    public Task Idle => _idle.Task;

    public async Task<IReadOnlyList<string>> ListAsync()
    {
        var devices = await _controller.GetDeviceList(new ScanOptions { Driver = Driver.Twain });
        return [.. devices.Select(device => device.ID)];
    }

    public Task<ScanCaps> CapabilitiesAsync(ScanDevice device) =>
        _controller.GetCaps(device, CancellationToken.None);

    /// <summary>
    /// Starts a scan; Idle stays open until the scan ends.
    /// </summary>
    public IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, CancellationToken ct)
    {
        // Continuations run asynchronously, so whatever waits on Idle does not run inside the
        // ScanEnd handler.
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _idle = idle;
        try { return _controller.Scan(options, ct); }
        catch { idle.TrySetResult(); throw; }
    }

    public void Dispose()
    {
        _context.Dispose();
        // After the context is disposed, worker processes still left with this name are given a
        // second to end and then killed.
        var killed = WorkerProcesses.End(WorkerName, Goodbye);
        if (killed > 0) _log.WriteLine($"twain: {killed} worker process(es) did not end and were killed");
    }

    private static TaskCompletionSource Completed()
    {
        var done = new TaskCompletionSource();
        done.SetResult();
        return done;
    }
}
