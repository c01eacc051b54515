// Stands in for NAPS2.Sdk, which is not served here. The scanners behind this ScanController are a
// plain stand-in of two machines: no driver is asked and no network is dialled; their pages are
// drawn with SkiaSharp.
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using NAPS2.Images;
using NAPS2.Scan.Exceptions;
using SkiaSharp;

namespace NAPS2.Scan;

/// <summary>
/// Lists, describes and scans with the stand-in machines: a network multifunction scanner, seen
/// over eSCL and over WIA, with glass, a feeder of two sheets and duplex; and a USB scanner seen
/// over WIA, with glass and a one-sided feeder of one sheet. TWAIN lists nothing.
/// </summary>
public class ScanController(ScanningContext context)
{
    /// <summary>A stand-in machine: its model, whether it scans both sides, the sheets in its feeder and whether it can be asked about them.</summary>
    private sealed record Machine(string Model, bool Duplex, int Sheets, bool CanCheckFeeder);

    private static readonly Machine Network = new("ZR Stand-in MF 4820", Duplex: true, Sheets: 2, CanCheckFeeder: true);
    private static readonly Machine Usb = new("ZR Stand-in Flat 300", Duplex: false, Sheets: 1, CanCheckFeeder: false);

    private static readonly ScanDevice NetworkOverEscl =
        new(Driver.Escl, "4b8f0c2e-7d31-4a6e-9c55-1e2d3f4a5b6c", "ZR Stand-in MF 4820 (127.0.0.1)");
    private static readonly ScanDevice NetworkOverWia =
        new(Driver.Wia, "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\\0001", "ZR Stand-in MF 4820 LAN");
    private static readonly ScanDevice UsbOverWia =
        new(Driver.Wia, "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\\0002", "ZR Stand-in Flat 300");

    /// <summary>Raised when a scan has ended, however it ended.</summary>
    public event EventHandler? ScanEnd;

    public Task<List<ScanDevice>> GetDeviceList(ScanOptions options) => Task.FromResult(options.Driver switch
    {
        Driver.Escl => new List<ScanDevice> { NetworkOverEscl },
        Driver.Wia => [NetworkOverWia, UsbOverWia],
        _ => []
    });

    public Task<ScanCaps> GetCaps(ScanDevice device, CancellationToken cancelToken = default)
    {
        cancelToken.ThrowIfCancellationRequested();
        Machine machine = Behind(device);
        return Task.FromResult(new ScanCaps
        {
            Model = machine.Model,
            PaperSourceCaps = new PaperSourceCaps
            {
                SupportsFlatbed = true,
                SupportsFeeder = true,
                SupportsDuplex = machine.Duplex,
                CanCheckIfFeederHasPaper = machine.CanCheckFeeder
            }
        });
    }

    /// <summary>Whether paper is in the feeder; the stand-in machines never jam.</summary>
    public Task<bool> FeederHasPaper(ScanDevice device, CancellationToken cancelToken = default)
    {
        cancelToken.ThrowIfCancellationRequested();
        return Task.FromResult(Behind(device).Sheets > 0);
    }

    /// <summary>
    /// One page from the glass, one per sheet side from the feeder; with Auto the feeder is taken,
    /// as paper is in it.
    /// </summary>
    public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options,
        [EnumeratorCancellation] CancellationToken cancelToken = default)
    {
        try
        {
            Machine machine = Behind(options.Device ?? throw new DeviceNotFoundException("no scanner was chosen"));
            int pages = options.PaperSource switch
            {
                PaperSource.Flatbed => 1,
                PaperSource.Duplex when machine.Duplex => 2 * machine.Sheets,
                _ => machine.Sheets
            };
            context.Logger.LogInformation("{Model}: {Pages} page(s) from the {Source}", machine.Model, pages,
                options.PaperSource == PaperSource.Flatbed ? "glass" : "feeder");
            for (int page = 1; page <= pages; page++)
            {
                cancelToken.ThrowIfCancellationRequested();
                IMemoryImage image = await Task.Run(() => Draw(page, options.Dpi, options.BitDepth), cancelToken);
                yield return new ProcessedImage(context.ImageContext, null, image, [], new ImageMetadata());
            }
        }
        finally
        {
            ScanEnd?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The machine behind a device. Over eSCL a device whose ID is a URL is the network scanner
    /// when the URL names this computer; any other host is not there, and is never dialled.
    /// </summary>
    private static Machine Behind(ScanDevice device)
    {
        if (device.ID == NetworkOverEscl.ID || device.ID == NetworkOverWia.ID)
            return Network;
        if (device.ID == UsbOverWia.ID)
            return Usb;
        if (device.Driver is Driver.Escl && Uri.TryCreate(device.ID, UriKind.Absolute, out Uri? address)
            && address.Scheme is "http" or "https")
        {
            if (address.IsLoopback)
                return Network;
            throw new DeviceNotFoundException($"no scanner answers at {address.Host}");
        }
        throw new DeviceNotFoundException($"no scanner '{device.Name}' ({device.ID})");
    }

    /// <summary>A white A4 page at the resolution asked for, with a few dark lines of "text" so it is never blank.</summary>
    private static SkiaImage Draw(int page, int dpi, BitDepth depth)
    {
        SKBitmap bitmap = new(SkiaImage.Layout((int)Math.Round(8.27 * dpi), (int)Math.Round(11.69 * dpi)));
        using SKCanvas canvas = new(bitmap);
        canvas.Clear(SKColors.White);
        using SKPaint ink = new()
        {
            Color = depth switch
            {
                BitDepth.Color => new SKColor(0x20, 0x30, 0x70),
                BitDepth.Grayscale => new SKColor(0x30, 0x30, 0x30),
                _ => SKColors.Black
            }
        };
        // Lines a third of an inch apart, their lengths changing from line to line and from page to page.
        for (int line = 0; line < 6 + page; line++)
        {
            float top = dpi * (1.5f + line / 3f);
            float length = dpi * (3f + (line * 7 + page * 3) % 10 / 3f);
            canvas.DrawRect(dpi, top, length, dpi / 8f, ink);
        }
        return new SkiaImage(bitmap, dpi, dpi);
    }
}
