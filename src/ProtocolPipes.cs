using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZentaRio.Bridge;

/// <summary>
/// Keeps the protocol's standard handles from being inherited by the processes the bridge starts
/// (the NAPS2 worker, a mail program), so the kiosk sees the pipe close when the bridge ends.
/// </summary>
public static class ProtocolPipes
{
    private const int StdInputHandle = -10;
    private const int StdOutputHandle = -11;
    private const int StdErrorHandle = -12;
    private const uint HandleFlagInherit = 0x1;

    /// <summary>
    /// On Windows the inherit flag is cleared on the three standard handles, a failure written to
    /// the log; elsewhere the bridge starts no child and there is nothing to do.
    /// </summary>
    public static void KeepFromChildren(TextWriter log)
    {
        if (!OperatingSystem.IsWindows())
            return;
        foreach (int standard in (int[])[StdInputHandle, StdOutputHandle, StdErrorHandle])
        {
            nint handle = GetStdHandle(standard);
            if (handle == 0 || handle == -1)
                continue;
            if (!SetHandleInformation(handle, HandleFlagInherit, 0))
                log.WriteLine($"standard handle {standard} stays inheritable: error {Marshal.GetLastPInvokeError()}");
        }
    }

    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetStdHandle(int standardHandle);

    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(nint handle, uint mask, uint flags);
}
