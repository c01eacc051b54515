// Stands in for NAPS2.Sdk, which is not served here: what its scanners throw, thrown here by the
// stand-in machines behind ScanController.
namespace NAPS2.Scan.Exceptions;

/// <summary>The scanner itself failed.</summary>
public class DeviceException : Exception
{
    public DeviceException() { }
    public DeviceException(string message) : base(message) { }
}

public class DevicePaperJamException : DeviceException
{
    public DevicePaperJamException() : base("the paper is jammed") { }
}

public class DeviceFeederEmptyException : DeviceException
{
    public DeviceFeederEmptyException() : base("the feeder is empty") { }
}

public class DeviceOfflineException : DeviceException
{
    public DeviceOfflineException() : base("the scanner is offline") { }
}

public class DeviceNotFoundException : DeviceException
{
    public DeviceNotFoundException(string message) : base(message) { }
}

/// <summary>The driver failed, not the scanner.</summary>
public class ScanDriverException : Exception
{
    public ScanDriverException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>The driver failed in a way it does not name; the cause is the inner exception.</summary>
public class ScanDriverUnknownException : ScanDriverException
{
    public ScanDriverUnknownException(Exception innerException) : base("the scan driver failed", innerException) { }
    public ScanDriverUnknownException(string message, Exception innerException) : base(message, innerException) { }
}
