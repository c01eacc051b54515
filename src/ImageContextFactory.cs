using NAPS2.Images;
using NAPS2.Images.Gdi;

namespace ZentaRio.Bridge;

/// <summary>
/// The driver's image-processing context: GDI on Windows; other systems are not supported.
/// </summary>
public static class ImageContextFactory
{
    public static ImageContext Create()
    {
        // Version 7 as a floor also satisfies the platform analyzer for the Windows-only GDI
        // context.
        if (OperatingSystem.IsWindowsVersionAtLeast(7))
            return new GdiImageContext();
        throw new PlatformNotSupportedException("no image context for this OS");
    }
}
