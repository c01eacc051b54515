using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZentaRio.Bridge;

/// <summary>
/// <c>MAPISendMailW</c>, in MAPI32.DLL — the interface for handing a message
/// with an attached file to the registered MAPI client.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class MapiNative
{
    /// <summary><c>MAPI_LOGON_UI</c>: a logon dialog may be shown where one is needed.</summary>
    private const uint MapiLogonUi = 0x1;

    /// <summary><c>MAPI_DIALOG</c>: a compose window of the MAPI client is shown.</summary>
    private const uint MapiDialog = 0x8;

    /// <summary><c>MapiFileDescW.Position</c>: none — the file is not placed in the text.</summary>
    private const uint NoPosition = 0xFFFFFFFF;

    /// <summary>
    /// <c>MAPISendMailW</c>. MAPI reports by the return value.
    /// </summary>
    [DllImport("MAPI32.DLL", SetLastError = false, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint MAPISendMailW(
        nint session,
        nint uiParam,
        ref MapiMessageW message,
        uint flags,
        uint reserved);

    /// <summary>
    /// Sends a message with one attached file through the registered MAPI
    /// client, with its compose window and, where needed, its logon dialog.
    /// Returns MAPI's status.
    /// </summary>
    public static uint Send(string attachment)
    {
        // No position means the file is attached, not placed inside the body text.
        var file = new MapiFileDescW
        {
            Position = NoPosition,
            PathName = attachment,
            FileName = Path.GetFileName(attachment),
        };

        var files = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
        try
        {
            // fDeleteOld is false because the block is fresh; it holds no strings to free yet.
            Marshal.StructureToPtr(file, files, fDeleteOld: false);
            var message = new MapiMessageW
            {
                FileCount = 1,
                Files = files,
            };

            // No session and no parent window are passed, so MAPI logs on itself with its own
            // dialog where needed.
            return MAPISendMailW(nint.Zero, nint.Zero, ref message, flags: MapiLogonUi | MapiDialog, reserved: 0);
        }
        finally
        {
            // The strings the structure owns are freed first, then the block itself.
            Marshal.DestroyStructure<MapiFileDescW>(files);
            // The block is freed even when the call throws, and only after the marshalled strings
            // inside it.
            Marshal.FreeHGlobal(files);
        }
    }
}
