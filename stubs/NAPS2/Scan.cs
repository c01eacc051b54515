// Stands in for NAPS2.Sdk, which is not served here: the scanning context and what a scan is asked
// for. Pictures are handed on to SkiaSharp; the scanners are the plain stand-in in ScanController.cs.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NAPS2.Images;
using NAPS2.Ocr;

namespace NAPS2.Scan;

/// <summary>What scanning, importing and exporting share: how pictures are read, where they are kept, who reads text.</summary>
public class ScanningContext(ImageContext imageContext) : IDisposable
{
    public ImageContext ImageContext { get; } = imageContext;
    public FileStorageManager? FileStorageManager { get; set; }
    public string? TempFolderPath { get; set; }
    public IOcrEngine? OcrEngine { get; set; }
    public ILogger Logger { get; set; } = NullLogger.Instance;

    public void Dispose() { }
}

public static class ScanningContextExtensions
{
    /// <summary>
    /// Sets up the 32-bit worker TWAIN is asked through. The stand-in starts no worker: it only
    /// logs that it was asked, since its TWAIN lists no scanner anyway.
    /// </summary>
    public static void SetUpWin32Worker(this ScanningContext context)
    {
        context.Logger.LogDebug("win32 worker set up (the stand-in starts none; TWAIN lists no scanner)");
    }
}

public enum Driver { Wia, Twain, Escl }

public record ScanDevice(Driver Driver, string ID, string Name);

public enum PaperSource { Auto, Flatbed, Feeder, Duplex }

public enum BitDepth { Color, Grayscale, BlackAndWhite }

public class ScanOptions
{
    public Driver Driver { get; set; }
    public ScanDevice? Device { get; set; }
    public PaperSource PaperSource { get; set; }
    public int Dpi { get; set; }
    public BitDepth BitDepth { get; set; }
}

/// <summary>What a scanner is and can do.</summary>
public class ScanCaps
{
    public string? Model { get; init; }
    public PaperSourceCaps? PaperSourceCaps { get; init; }
}

public class PaperSourceCaps
{
    public bool SupportsFlatbed { get; init; }
    public bool SupportsFeeder { get; init; }
    public bool SupportsDuplex { get; init; }
    public bool CanCheckIfFeederHasPaper { get; init; }
}
