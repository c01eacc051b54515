using NAPS2.Scan.Exceptions;
using NAPS2.Wia;

namespace ZentaRio.Bridge;

/// <summary>
/// Turns the exceptions the scan backends throw into the bridge's error codes.
/// The launcher hints are written against the codes, never against HRESULTs, so
/// every new driver edge lands here.
/// </summary>
public static class ErrorMapper
{
    public static BridgeException Map(Exception failure) =>
        failure as BridgeException ?? new BridgeException(CodeOf(failure), Describe(failure));

    /// <summary>One line naming what a backend threw, inner exceptions included,
    /// because "ScanDriverUnknownException" on its own names nothing.</summary>
    public static string Describe(Exception failure)
    {
        string own = failure is WiaException wia
            ? $"WiaException 0x{wia.ErrorCode:X8}"
            : failure.GetType().Name + ": " + failure.Message;
        return failure.InnerException is { } inner ? $"{own} ({Describe(inner)})" : own;
    }

    private static ErrorCode CodeOf(Exception failure)
    {
        switch (failure)
        {
            case OperationCanceledException:
                return ErrorCode.DeviceBusy;
            case DevicePaperJamException:
                return ErrorCode.PaperJam;
            case DeviceFeederEmptyException:
                return ErrorCode.FeederEmpty;
            case DeviceOfflineException or DeviceNotFoundException:
                return ErrorCode.NoDevice;
        }

        if (TwainCondition(failure.Message) is { } condition)
            return OfTwain(condition);

        switch (failure)
        {
            case DeviceException:
                return ErrorCode.DeviceBusy;
            case ScanDriverUnknownException unknown:
                return OfUnknownDriverFailure(unknown);
            case ScanDriverException:
                return ErrorCode.Internal;
            case HttpRequestException:
                return ErrorCode.DeviceBusy;
            case WiaException wia:
                return OfWia(wia.ErrorCode);
        }

        // A plain Exception reporting an interrupted connection is retried as busy;
        // an InvalidOperationException about the worker points at the setup.
        if (failure.GetType() == typeof(Exception) &&
            failure.Message.Contains("connection may have been interrupted", StringComparison.OrdinalIgnoreCase))
            return ErrorCode.DeviceBusy;

        if (failure is InvalidOperationException operation && operation.Message.Contains("worker", StringComparison.OrdinalIgnoreCase))
            return ErrorCode.NeedsSetup;
        return ErrorCode.Internal;
    }

    /// <summary>The condition name behind a TWAIN failure message, or null when the
    /// message is not a TWAIN one.</summary>
    private static string TwainCondition(string message)
    {
        if (message.StartsWith(TwainError, StringComparison.Ordinal))
            return message[TwainError.Length..].Trim();
        if (message.StartsWith(TwainSessionError, StringComparison.Ordinal))
            return "NoSession";
        return null;
    }

    private const string TwainError = "TWAIN error: ";
    private const string TwainSessionError = "TWAIN session open error: ";

    private static ErrorCode OfTwain(string condition) => condition switch
    {
        "NoMedia" => ErrorCode.FeederEmpty,
        "PaperDoubleFeed" => ErrorCode.PaperJam,
        "NoSession" or "NoDS" => ErrorCode.NeedsSetup,
        _ => ErrorCode.DeviceBusy
    };

    private static ErrorCode OfUnknownDriverFailure(ScanDriverUnknownException failure)
    {
        if (failure.InnerException is not { } inner)
            return ErrorCode.DeviceBusy;
        ErrorCode mapped = CodeOf(inner);
        return mapped == ErrorCode.Internal ? ErrorCode.NeedsSetup : mapped;
    }

    private static ErrorCode OfWia(uint hresult) => hresult switch
    {
        WiaPaperJam => ErrorCode.PaperJam,
        WiaPaperEmpty => ErrorCode.FeederEmpty,
        WiaOffline or WiaNoDeviceAvailable => ErrorCode.NoDevice,
        WiaBusy or WiaWarmingUp or WiaCommunication or WiaLocked or WiaCoverOpen
            => ErrorCode.DeviceBusy,
        ClassNotRegistered or ServiceDisabled
            => ErrorCode.NeedsSetup,
        _ => ErrorCode.Internal
    };

    /// <summary>HRESULTs a WIA device reports.</summary>
    private const uint WiaPaperJam = 0x8021_0002;
    private const uint WiaPaperEmpty = 0x8021_0003;
    private const uint WiaWarmingUp = 0x8021_0007;
    private const uint WiaCommunication = 0x8021_000A;
    private const uint WiaLocked = 0x8021_000D;
    private const uint WiaNoDeviceAvailable = 0x8021_0015;
    private const uint WiaOffline = 0x8021_0005;
    private const uint WiaBusy = 0x8021_0006;
    private const uint WiaCoverOpen = 0x8021_0016;

    /// <summary>ERROR_SERVICE_DISABLED as an HRESULT, returned when the WIA service is disabled.</summary>
    private const uint ServiceDisabled = 0x8007_0422;

    /// <summary>REGDB_E_CLASSNOTREG, returned when the WIA class is not registered.</summary>
    private const uint ClassNotRegistered = 0x8004_0154;
}
