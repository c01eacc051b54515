/*
 * Checks the export arguments, makes a scratch folder named by a fresh GUID, imports every page
 * file through it and shrinks each page if asked. It then renders a PDF, with a text layer when a
 * recognizer can be had, or saves the one page as JPEG. The whole result is built in memory first,
 * then staged beside the target and moved over it. The scratch folder is deleted in a finally
 * block, whether the export succeeds, fails or is cancelled.
 */
using NAPS2.ImportExport;
using NAPS2.Images;
using NAPS2.Images.Transforms;
using NAPS2.Pdf;
using NAPS2.Scan;
using NAPS2.Util;

namespace ZentaRio.Bridge;

/// <summary>
/// Writes an ordered list of page files as one PDF or one JPEG, optionally shrunk and
/// optionally searchable. Intermediate files live in a scratch folder inside the work
/// directory, removed once the export is done.
/// </summary>
public sealed class Exporter
{
    private string _workDir;
    private TextWriter _log;

    private const string Creator = "ZentaRio";

    /// <summary>The shrunk variant's print resolution and JPEG quality.</summary>
    private const float ShrunkDpi = 150f;
    private const int ShrunkQuality = 60;

    /// <summary>
    /// Lazy with its default thread safety caches the factory's result, a null included, so the
    /// recognizer is built and its outcome logged at most once per Exporter; an exception from the
    /// factory is cached too and thrown again on each later use.
    /// </summary>
    private readonly Lazy<ITextRecognizer> _recognizer;

    /// <param name="textRecognizer">Creates the text recognizer on first use; by default
    /// the system's own.</param>
    public Exporter(string workDir, TextWriter log, Func<ITextRecognizer> textRecognizer = null)
    {
        _workDir = workDir;
        _log = log;
        _recognizer = new Lazy<ITextRecognizer>(textRecognizer ?? (() =>
        {
            ITextRecognizer recognizer = TextRecognizers.OfThisSystem(out string missing);
            _log.WriteLine(recognizer is null
                ? "text recognition: PDF files are saved without text to search, because " + missing
                : $"text recognition: Windows reads '{recognizer.Language}', pictures of up to {recognizer.LargestSide} pixels a side");
            return recognizer;
        }));
    }

    public async Task<ExportResult> ExportAsync(ExportArgs args, CancellationToken ct,
        Action<int, int> written = null)
    {
        // These checks run before the scratch folder is created, so rejected arguments leave
        // nothing on disk.
        if (!Enum.IsDefined(args.Format))
            throw Invalid("unknown value for 'format'");
        if (args.Pages.Count is 0)
            throw Invalid("no pages");
        // JPEG output writes pages[0] alone, so a longer list is refused rather than silently cut
        // short.
        if (args.Format is ExportFormat.Jpg && args.Pages.Count > 1)
            throw Invalid("a JPEG file holds one page only");

        string scratch = Path.Combine(_workDir, "export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            using MemoryStream content = await RenderAsync(args, scratch, ct, written);
            // The target is touched only after rendering has fully succeeded, so a failed import
            // or a cancellation leaves any existing file as it was.
            WriteReplacing(content, args.TargetPath);
            return new ExportResult(args.TargetPath, content.Length);
        }
        finally
        {
            Remove(scratch);
        }
    }

    private async Task<MemoryStream> RenderAsync(ExportArgs args, string scratch, CancellationToken ct,
        Action<int, int> written)
    {
        using ScanningContext context = new(ImageContextFactory.Create())
        {
            FileStorageManager = new FileStorageManager(scratch),
            TempFolderPath = scratch
        };

        ImageImporter importer = new(context);
        List<ProcessedImage> pages = new();
        foreach (string file in args.Pages)
        {
            try
            {
                // One file can yield several pages; all of them are appended in import order.
                await foreach (ProcessedImage page in importer.Import(file, null, ct))
                    pages.Add(args.Shrink ? Shrink(page) : page);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                _log.WriteLine($"cannot read page '{file}': {failure}");
                throw new BridgeException(ErrorCode.Internal, $"cannot read page '{file}': {failure.Message}");
            }
            // Checked between files, so a long list of files stops promptly once cancellation is
            // requested.
            ct.ThrowIfCancellationRequested();
        }

        MemoryStream content = new();
        if (args.Format is ExportFormat.Pdf)
        {
            PdfExportParams exportParams = new() { Metadata = new PdfMetadata { Creator = Creator } };

            TextLayer layer = null;
            // With no recognizer the layer stays null, so null OCR params are passed and the PDF
            // has no text layer.
            if (args.Searchable && Recognizer() is { } recognizer)
                layer = new TextLayer(recognizer, context.ImageContext, _log);
            context.OcrEngine = layer;

            ProgressHandler progress = new((done, total) => written?.Invoke(done, total), ct);
            // Export returning false is taken as cancellation.
            if (!await new PdfExporter(context).Export(content, pages, exportParams, layer?.Params, progress))
                throw new OperationCanceledException(ct);
            if (layer is not null)
                _log.WriteLine("export: " + layer.Summary);
        }
        else
        {
            // The quality comes from the page's metadata, so a shrunk page is saved at
            // ShrunkQuality and an unshrunk page keeps its own.
            pages[0].Save(content, ImageFileFormat.Jpeg,
                new ImageSaveOptions { Quality = pages[0].Metadata.Quality });
        }
        return content;
    }

    /// <summary>The system's text recognizer, null when it cannot be had; a document is
    /// then saved without text to search, and why is logged.</summary>
    private ITextRecognizer Recognizer()
    {
        try
        {
            return _recognizer.Value;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            _log.WriteLine("text recognition: the PDF is saved without text to search: " + ErrorMapper.Describe(failure));
            return null;
        }
    }

    private static ProcessedImage Shrink(ProcessedImage page)
    {
        float source;
        using (IMemoryImage rendered = page.Render())
            source = rendered.HorizontalResolution;
        // Example: a 300 dpi page is scaled by 150/300 = 0.5, marked 150 dpi and given quality 60;
        // a page at 150 dpi or below is returned unchanged, quality included.
        if (source <= ShrunkDpi)
            return page;
        return page
            .WithTransform(new ScaleTransform(ShrunkDpi / source), false)
            .WithTransform(new ResolutionTransform(ShrunkDpi), false)
            .WithMetadata(page.Metadata with { Quality = ShrunkQuality }, false);
    }

    /// <summary>Writes beside the target and moves it into place, so an interrupted
    /// write never replaces a good file with a half-written one.</summary>
    internal static void WriteReplacing(MemoryStream content, string targetPath)
    {
        string staging = null;
        try
        {
            string directory = Path.GetDirectoryName(targetPath);
            if (directory is { Length: > 0 })
                Directory.CreateDirectory(directory);
            // Beside the target, so the move below never crosses a volume boundary.
            string folder = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            staging = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
            // CreateNew throws instead of overwriting if a file of that name already exists.
            using (FileStream file = new(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                content.WriteTo(file);
            // overwrite: true replaces an existing target in one move.
            File.Move(staging, targetPath, overwrite: true);
            // Cleared after the move so the finally block does not delete the file that now sits
            // at the target.
            staging = null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures become SaveFailed; any other exception propagates
            // unchanged, with the staging file still removed.
            throw new BridgeException(ErrorCode.SaveFailed, $"cannot write '{targetPath}': {failure.Message}");
        }
        finally
        {
            if (staging is not null)
                DeleteQuietly(staging);
        }
    }

    /// <summary>Never masks the failure it is cleaning up after.</summary>
    private static void DeleteQuietly(string path)
    {
        try { File.Delete(path); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    private void Remove(string scratch)
    {
        // Failures are logged, not thrown, so cleanup in ExportAsync's finally never hides the
        // export's own result or exception.
        try { Directory.Delete(scratch, recursive: true); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            _log.WriteLine($"could not remove '{scratch}': {failure.Message}");
        }
    }

    /// <summary>
    /// Argument errors are reported with the Internal code, prefixed "invalid args: ".
    /// </summary>
    private static BridgeException Invalid(string problem) =>
        new(ErrorCode.Internal, "invalid args: " + problem);
}
