// Stands in for NAPS2.Sdk, which is not served here: the failure WIA reports with its HRESULT.
// Nothing here speaks WIA; the stand-in machines never throw it.
namespace NAPS2.Wia;

/// <summary>A WIA failure and its HRESULT.</summary>
public class WiaException(uint errorCode) : Exception($"WIA error 0x{errorCode:X8}")
{
    public uint ErrorCode { get; } = errorCode;
}
