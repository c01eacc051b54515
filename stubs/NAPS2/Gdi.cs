// Stands in for NAPS2.Sdk, which is not served here: the GDI image context draws with SkiaSharp,
// so it works on every system.
namespace NAPS2.Images.Gdi;

/// <summary>Reads JPEG and PNG pictures.</summary>
public class GdiImageContext : ImageContext
{
    public override IMemoryImage Load(Stream stream)
    {
        using MemoryStream file = new();
        stream.CopyTo(file);
        return SkiaImage.Decode(file.ToArray());
    }
}
