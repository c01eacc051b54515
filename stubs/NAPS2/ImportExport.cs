// Stands in for NAPS2.Sdk, which is not served here: a picture file is read as it is, and
// SkiaSharp tells whether it is a JPEG or PNG it can decode.
using System.Runtime.CompilerServices;
using NAPS2.Images;
using NAPS2.Scan;
using SkiaSharp;

namespace NAPS2.ImportExport;

/// <summary>Reads picture files into pages.</summary>
public class ImageImporter(ScanningContext context)
{
    /// <summary>A JPEG or PNG file gives one page; a file that cannot be read throws.</summary>
    public async IAsyncEnumerable<ProcessedImage> Import(string path, ImportParams? importParams = null,
        [EnumeratorCancellation] CancellationToken cancelToken = default)
    {
        cancelToken.ThrowIfCancellationRequested();
        byte[] file = await File.ReadAllBytesAsync(path, cancelToken);
        using (SKData data = SKData.CreateCopy(file))
        using (SKCodec? codec = SKCodec.Create(data))
        {
            if (codec?.EncodedFormat is not (SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png))
                throw new InvalidDataException($"'{path}' is not a JPEG or PNG picture");
        }
        yield return new ProcessedImage(context.ImageContext, file, null, [], new ImageMetadata());
    }
}

/// <summary>How files are imported; nothing to choose here.</summary>
public class ImportParams;
