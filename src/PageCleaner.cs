using System.IO;
using NAPS2.Images;
using NAPS2.Images.Transforms;

namespace ZentaRio.Bridge;

/// <summary>
///   What a page's appraisal came to: whether the page had nothing written or printed on it at
///   all, and how far the page was actually turned.
/// </summary>
/// <remarks>
///   A lean that was not straightened is not reported as one - neither one that could not be
///   measured nor one so small the page is left exactly as it is.
/// </remarks>
public sealed record PageFinding(bool Blank, double? StraightenedBy)
{
    /// <summary>
    /// Not blank and not turned; this is also what comes back on any failure.
    /// </summary>
    public static readonly PageFinding Untouched = new(false, null);
}

/// <summary>
///   Appraises a scanned page before it is kept: whether it is blank, and how far a scanner took
///   it caught off square.
/// </summary>
public sealed class PageCleaner
{
    /// <summary>
    ///   How far a page can lean off square before there is anything worth doing about it.
    /// </summary>
    public const double StraightEnoughDegrees = 0.3;

    private TextWriter _log;

    public PageCleaner(TextWriter log)
    {
        _log = log;
        _images = ImageContextFactory.Create();
    }

    /// <summary>
    ///   Where a straightened page's picture, as the scanner gave it, is kept.
    /// </summary>
    public static string AsScanned(string path)
        => Path.ChangeExtension(path, null) + ".scanned" + Path.GetExtension(path);

    /// <summary>
    ///   Appraises the page at <paramref name="path"/> as <paramref name="care"/> asks: a blank
    ///   page is reported as such, and a lean of at least <see cref="StraightEnoughDegrees"/> is
    ///   turned out of the page, which is written back over <paramref name="path"/> as a JPEG at
    ///   <paramref name="quality"/> while the original is kept under <see cref="AsScanned"/>.
    ///   <see cref="PageFinding.Untouched"/> when neither ask was made, nothing was done, or the
    ///   page could not be read or written.
    /// </summary>
    public PageFinding Clean(string path, PageCare care, int quality)
    {
        if (!care.Any)
        {
            return PageFinding.Untouched;
        }

        try
        {
            // The file is read once; its bytes are kept so the original can be written
            // back beside a corrected copy.
            byte[] content = File.ReadAllBytes(path);
            using var read = new MemoryStream(content);
            // The image is decoded from the kept bytes, so the file is not read a second time.
            using var image = _images.Load(read);

            if (PageGrid.Of(image) is not { } grid)
            {
                return PageFinding.Untouched;
            }

            // A page found blank is never straightened.
            bool blank = care.LeaveOutBlank && BlankPage.IsBlank(grid);
            if (blank)
                return new PageFinding(true, null);

            // A lean too small to matter, or none found, leaves the page as it is.
            if (!care.Straighten || Skew.AngleOf(grid) is not { } lean ||
                Math.Abs(lean) < StraightEnoughDegrees)
            {
                return PageFinding.Untouched;
            }

            using var transformed = image.Clone();
            // The measured lean is undone by turning the page the opposite way.
            using var straightened = transformed.PerformTransform(new RotationTransform(-lean));

            // The turned picture is given the scan's own resolution back.
            straightened.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using var encoded = new MemoryStream();
            straightened.Save(encoded, ImageFileFormat.Jpeg, new ImageSaveOptions { Quality = quality });
            // The original bytes are kept under the `.scanned` name, and the turned copy
            // takes the page's own place.
            using var raw = new MemoryStream(content);
            // The original is written first, so if the second write fails the untouched scan is
            // still on disk.
            Exporter.WriteReplacing(raw, AsScanned(path));
            Exporter.WriteReplacing(encoded, path);
            // The finding reports the turn that was applied, which is the lean with its sign
            // flipped.
            return new PageFinding(false, -lean);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach the caller and not be logged as an unreadable page.
            throw;
        }
        catch (Exception ex)
        {
            _log.WriteLine($"page '{Path.GetFileName(path)}' could not be looked at and stays as it is: {ErrorMapper.Describe(ex)}");
            return PageFinding.Untouched;
        }
    }
    private readonly ImageContext _images;
}
