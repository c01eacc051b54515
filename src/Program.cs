using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using ZentaRio.Bridge;

// The console program of the bridge. It speaks the protocol line by line on stdin/stdout
// (logs on stderr).
//
// Two entries: the connection-free "mail <attachment> [--fake]", and the bridge run.
//
// --fake: a simulated scanner (FakeOptions), a test switch and not a choice the kiosk user takes.
//
// --demo: the simulator behind a real NAPS2-driven device list: the device list is real, every scan
// is faked. With neither flag, a real scanner.

UTF8Encoding utf8 = new(false, false);

Stream input = Console.OpenStandardInput();
using StreamReader reader = new(input, utf8, false, 16 * 1024);

Stream output = Console.OpenStandardOutput();
using StreamWriter writer = new(output, utf8, 16 * 1024);
// Output stays buffered, so a protocol line reaches the kiosk only once the writer is flushed.
writer.AutoFlush = false;
// Protocol lines end in a bare LF on every platform, never CRLF.
writer.NewLine = "\n";

Stream error = Console.OpenStandardError();
using StreamWriter log = new(error, utf8, 1024);
// Each log line is written out at once, so the FATAL line in the handler is not lost when
// Environment.Exit ends the process.
log.AutoFlush = true;
log.NewLine = "\n";

// One Synchronized wrapper over the whole log stream serializes every write, whichever thread
// it comes from.
TextWriter logSync = TextWriter.Synchronized(log);

// Console.SetOut/SetError route every other console write through the same wrapper, so the whole
// process's console traffic gets the same UTF-8 encoding and LF discipline. An unhandled exception
// is written to the same log before the process exits.
Console.SetOut(logSync);
Console.SetError(logSync);

AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

ProtocolPipes.KeepFromChildren(logSync);

// The mail verb is connection-free and touches no scanner, so it bypasses the bridge entirely.
if (args.Length >= 1 && args[0] == "mail")
{
    // This returns before option parsing, so mail needs no --session-dir and its arguments are
    // never checked against the bridge flags.
    return MailCommand.Run(args[1..], writer);
}

bool fake = false;
bool demo = false; // --demo: FakeBackend's simulator wearing NAPS2's device list
string? sessionDir = null;
string? stateDir = null;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--fake":
            fake = true;
            break;
        case "--demo":
            demo = true;
            break;
        case "--session-dir":
            // The pre-increment steps onto the flag's value; a flag that comes last with no value
            // is a usage error.
            if (++i == args.Length) return ReportUsageError("--session-dir needs a folder");
            sessionDir = args[i];
            break;
        case "--state-dir":
            if (++i == args.Length) return ReportUsageError("--state-dir needs a folder");
            stateDir = args[i];
            break;
        default:
            return ReportUsageError($"unexpected argument '{args[i]}'");
    }
}
if (string.IsNullOrEmpty(sessionDir))
{
    return ReportUsageError("--session-dir <folder> is required");
}

if (fake && demo)
{
    // Fail fast on the combination rather than silently picking one.
    return ReportUsageError(
        "--fake and --demo exclude each other: --fake has no real scanner, --demo has all of them");
}

// The real NAPS2 backend is opened in every mode but --fake; --demo wraps it around the simulator.
Naps2Backend? real = null;
// This stays null for a real scanner; only the simulator's options can set it.
TimeSpan? progressAfter = null;
IScanBackend backend;

if (fake || demo)
{
    FakeOptions fakeOptions;
    try
    {
        fakeOptions = demo ? FakeOptions.ForDemo() : FakeOptions.FromEnvironment();
    }
    catch (ArgumentException e)
    {
        // Bad simulator settings from the environment exit with EX_USAGE (64), the same as bad
        // arguments.
        return ReportUsageError(e.Message);
    }

    if (fakeOptions.ProgressAfterMs is { } afterMs)
    {
        progressAfter = TimeSpan.FromMilliseconds(afterMs);
    }

    FakeBackend inner = new FakeBackend(fakeOptions, logSync);

    if (fake)
    {
        backend = inner;
    }
    else
    {
        if (!TryOpenBackend(out real))
        {
            return 70; // EX_SOFTWARE
        }

        backend = new DemoBackend(real, inner, logSync);
    }
}
else
{
    if (!TryOpenBackend(out real))
    {
        return 70;
    }

    backend = real;
}

try
{
    // The null-forgiving operator rests on the empty check on sessionDir above.
    Dispatcher dispatcher = new Dispatcher(backend, reader, writer, logSync, sessionDir!, null, progressAfter);

    return await dispatcher.RunAsync();
}
finally
{
    // A --fake run never opened NAPS2, so there is nothing to release then.
    real?.Dispose();
}


void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
{
    logSync.WriteLine($"FATAL: {e.ExceptionObject}");
    Environment.Exit(70); // EX_SOFTWARE
}


bool TryOpenBackend([NotNullWhen(true)] out Naps2Backend? opened)
{
    try
    {
        // Only PlatformNotSupportedException is caught here; any other exception propagates and
        // ends in the FATAL handler with exit 70.
        opened = Naps2Backend.CreateDefault(logSync, stateDir);
        return true;
    }
    catch (PlatformNotSupportedException e)
    {
        logSync.WriteLine("zalririx-scan-bridge: no scanner backend for this system: " + e.Message);
        opened = null;
        return false;
    }
}


int ReportUsageError(string problem)
{
    logSync.WriteLine("zalririx-scan-bridge: " + problem);
    logSync.WriteLine("usage: zalririx-scan-bridge [--fake | --demo] --session-dir <folder> [--state-dir <folder>]");
    logSync.WriteLine("       zalririx-scan-bridge mail <attachment> [--fake]");

    return 64; // EX_USAGE
}
