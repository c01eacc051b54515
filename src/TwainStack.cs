using System.Diagnostics;
using NAPS2.Images;
using NAPS2.Scan;

namespace ZentaRio.Bridge;

/// <summary>
/// The TWAIN drivers as TwainDrivers asks them: the worker on Windows, a stand-in under test,
/// so the time limits and the closing of a driver that hangs can be tried without one.
/// </summary>
public interface ITwainStack : IDisposable
{
    /// <summary>Done when the current scan has ended, so the driver has let go of the scanner.</summary>
    Task Idle { get; }

    /// <summary>The IDs of the TWAIN drivers installed.</summary>
    Task<IReadOnlyList<string>> ListAsync();

    Task<ScanCaps> CapabilitiesAsync(ScanDevice device);

    IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, CancellationToken ct);
}

/// <summary>
/// Ends the worker processes a driver leaves behind, which would otherwise keep the scanner
/// held after the bridge has let go of it.
/// </summary>
public static class WorkerProcesses
{
    /// <summary>
    /// Asks every process of that name to end and gives each <paramref name="goodbye"/> to do
    /// so; those still running are killed. Returns how many were killed.
    /// </summary>
    public static int End(string name, TimeSpan goodbye)
    {
        // Process names carry no ".exe", so "NAPS2.Worker.exe" is looked for as "NAPS2.Worker".
        string processName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^".exe".Length] : name;
        int killed = 0;
        foreach (Process process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    process.CloseMainWindow();
                    if (process.WaitForExit(goodbye)) continue;
                    process.Kill();
                    killed++;
                }
                catch (InvalidOperationException)
                {
                    // The process ended on its own between the asking and the killing.
                }
            }
        }
        return killed;
    }
}
