using NAPS2.Images;
using NAPS2.Images.Gdi;

namespace ZentaRio.Bridge;

/// <summary>
/// The driver's image-processing context: the GDI context on every system, since the NAPS2
/// stand-in draws with SkiaSharp wherever it runs.
/// </summary>
public static class ImageContextFactory
{
    public static ImageContext Create()
    {
        return new GdiImageContext();
    }
}
