using NAPS2.Images;
using NAPS2.Images.Transforms;
using NAPS2.ImportExport;
using NAPS2.Scan;

namespace ZentaRio.Bridge;

/// <summary>
///   Turns a single page a quarter further each time it is asked, and works out what those
///   pictures are called at which angle.
/// </summary>
/// <remarks>
///   A turned copy is named after the scanned picture with <c>.r90</c>, <c>.r180</c> or
///   <c>.r270</c> before its extension, and is always rendered from the scanned picture itself.
/// </remarks>
public sealed class PageTurner
{
    private TextWriter _log;

    // JPEG quality of a turned copy.
    private const int TurnedQuality = 95;

    public PageTurner(TextWriter log)
    {
        _log = log;
    }

    /// <summary>
    ///   The picture of <paramref name="path"/>'s page turned a quarter further, rendered once
    ///   and reused after that; the scanned picture itself once the turns come full circle.
    /// </summary>
    public async Task<string> TurnAsync(string path, CancellationToken ct)
    {
        var (scanned, turned) = Side(path);
        // Both the asked-for picture and the scanned one it comes from must exist; a turned copy
        // without its scanned picture cannot be turned further.
        if (!File.Exists(path) || !File.Exists(scanned))
        {
            throw Unreadable(path, "no such file");
        }

        // The angle is measured from the scanned picture: a page at 270 turns to 0, which is the
        // scanned picture itself.
        int angle = (turned + 90) % 360;
        if (angle == 0)
        {
            return scanned;
        }

        string target = WithTurn(scanned, angle);
        // A rendered copy is reused; nothing checks whether the scanned picture has changed since.
        if (File.Exists(target))
        {
            return target;
        }

        using MemoryStream content = await RenderAsync(scanned, angle, ct);
        Exporter.WriteReplacing(content, target);
        return target;
    }

    /// <summary>
    ///   The scanned picture behind <paramref name="path"/>, and how far <paramref name="path"/>
    ///   is turned from it.
    /// </summary>
    internal static (string Scanned, int Angle) Side(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // Only the final mark is recognised, so a name like page.r90.r90 is read as a 90 turn of
        // page.r90.
        foreach (int angle in Turns)
        {
            string mark = Mark(angle);
            if (name.EndsWith(mark, StringComparison.Ordinal))
            {
                string scanned = name[..^mark.Length] + Path.GetExtension(path);
                return (Path.Combine(Path.GetDirectoryName(path) ?? "", scanned), angle);
            }
        }
        // A name with no mark is taken as the scanned picture, unturned.
        return (path, 0);
    }

    private static string WithTurn(string scanned, int angle)
        => Path.ChangeExtension(scanned, null) + Mark(angle) + Path.GetExtension(scanned);

    private static string Mark(int angle) => $".r{angle}";

    private async Task<MemoryStream> RenderAsync(string scanned, int angle, CancellationToken ct)
    {
        using var context = new ScanningContext(ImageContextFactory.Create());
        var content = new MemoryStream();
        try
        {
            await foreach (ProcessedImage image in new ImageImporter(context).Import(scanned, null, ct))
            {
                using (image)
                using (ProcessedImage turned = image.WithTransform(new RotationTransform(angle), false))
                {
                    turned.Save(content, ImageFileFormat.Jpeg, new ImageSaveOptions { Quality = TurnedQuality });
                    // Only the first image is taken, even when the file holds more than one.
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.WriteLine($"cannot read page '{scanned}': {ex}");
            throw Unreadable(scanned, ex.Message);
        }

        // An import stopped by cancellation may end without throwing, so cancellation is checked
        // here before an empty result is taken as an unreadable file.
        ct.ThrowIfCancellationRequested();
        if (content.Length == 0)
        {
            throw Unreadable(scanned, "no picture in it");
        }
        return content;
    }

    private static BridgeException Unreadable(string path, string why)
        => new(ErrorCode.Internal, "cannot read page '" + path + "': " + why);

    private static readonly int[] Turns = [90, 180, 270];
}
