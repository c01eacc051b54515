// Stands in for NAPS2.Sdk, which is not served here: PDF files are written by PDFsharp, each page's
// JPEG embedded as it is, with the words the text recognition read laid over it as invisible text.
using System.Globalization;
using System.Text;
using NAPS2.Images;
using NAPS2.Ocr;
using NAPS2.Scan;
using NAPS2.Util;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace NAPS2.Pdf;

public class PdfExportParams
{
    public PdfMetadata Metadata { get; set; } = new();
}

public class PdfMetadata
{
    public string? Creator { get; set; }
}

/// <summary>Writes pages as one PDF, a page for each picture, sized from its pixels and resolution.</summary>
public class PdfExporter(ScanningContext context)
{
    /// <summary>The name the invisible text's font goes by in a page's resources.</summary>
    private const string TextFont = "/F1";

    /// <summary>
    /// Writes the PDF; false when the progress handler's token is cancelled. With OCR params, and an
    /// engine in the context, every page's text is read and laid over it so it can be searched.
    /// </summary>
    public async Task<bool> Export(Stream stream, IList<ProcessedImage> images, PdfExportParams? exportParams = null,
        OcrParams? ocrParams = null, ProgressHandler progress = default)
    {
        CancellationToken token = progress.CancelToken;
        using PdfDocument document = new();
        document.Info.Creator = exportParams?.Metadata.Creator ?? "";
        for (int at = 0; at < images.Count; at++)
        {
            if (token.IsCancellationRequested)
                return false;
            ProcessedImage image = images[at];
            byte[] jpeg = await Task.Run(() =>
            {
                using MemoryStream content = new();
                image.Save(content, ImageFileFormat.Jpeg, new ImageSaveOptions { Quality = image.Metadata.Quality });
                return content.ToArray();
            }, CancellationToken.None);
            OcrResult? text = ocrParams is not null && context.OcrEngine is { } engine
                ? await Read(engine, jpeg, ocrParams, token)
                : null;
            AddPage(document, jpeg, text);
            progress.Report(at + 1, images.Count);
        }
        if (token.IsCancellationRequested)
            return false;
        document.Save(stream, false);
        return true;
    }

    /// <summary>The engine reads the page from a file of its own, removed once it is read.</summary>
    private async Task<OcrResult?> Read(IOcrEngine engine, byte[] jpeg, OcrParams ocrParams, CancellationToken token)
    {
        string path = Path.Combine(context.TempFolderPath ?? Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.jpg");
        await File.WriteAllBytesAsync(path, jpeg, CancellationToken.None);
        try
        {
            return await engine.ProcessImage(context, path, ocrParams, token);
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static void AddPage(PdfDocument document, byte[] jpeg, OcrResult? text)
    {
        (float dpiX, float dpiY) = Jfif.DensityOf(jpeg) ?? (72, 72);
        using XImage picture = XImage.FromStream(new MemoryStream(jpeg));
        double width = picture.PixelWidth / dpiX * 72, height = picture.PixelHeight / dpiY * 72;
        PdfPage page = document.AddPage();
        page.Width = XUnit.FromPoint(width);
        page.Height = XUnit.FromPoint(height);
        using (XGraphics graphics = XGraphics.FromPdfPage(page))
            graphics.DrawImage(picture, 0, 0, width, height);
        if (text is { Words.Count: > 0, PageBounds: { w: > 0, h: > 0 } })
            AddText(document, page, text, width / text.PageBounds.w, height / text.PageBounds.h);
    }

    /// <summary>
    /// Lays every word over the page as invisible text (render mode 3) in Helvetica, a standard
    /// font every reader has, so no font file is embedded. Each word is stretched across its box,
    /// taking a Helvetica letter as half as wide as it is high.
    /// </summary>
    private static void AddText(PdfDocument document, PdfPage page, OcrResult text, double scaleX, double scaleY)
    {
        PdfDictionary font = new(document);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        PdfDictionary resources = page.Resources;
        PdfDictionary fonts = resources.Elements.GetDictionary("/Font") ?? new PdfDictionary(document);
        fonts.Elements[TextFont] = font;
        resources.Elements["/Font"] = fonts;

        StringBuilder content = new("q\n");
        foreach (OcrResultElement word in text.Words)
        {
            (int x, int y, int w, int h) = word.Bounds;
            double foot = word.Baseline > y ? word.Baseline : y + h;
            double size = h * scaleY;
            double stretch = w * scaleX / (0.5 * Math.Max(1, word.Text.Length));
            content.Append(CultureInfo.InvariantCulture,
                $"BT {TextFont} 1 Tf 3 Tr {stretch:0.###} 0 0 {size:0.###} {x * scaleX:0.###} {page.Height.Point - foot * scaleY:0.###} Tm ");
            content.Append(Literal(word.Text)).Append(" Tj ET\n");
        }
        content.Append("Q\n");
        page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(content.ToString()));
    }

    /// <summary>A PDF string of the text, one byte a letter; a letter Helvetica has no place for becomes '?'.</summary>
    private static string Literal(string text)
    {
        StringBuilder literal = new("(");
        foreach (char letter in text)
            literal.Append(letter switch
            {
                '(' or ')' or '\\' => "\\" + letter,
                > '\u00ff' or < ' ' => "?",
                _ => letter.ToString()
            });
        return literal.Append(')').ToString();
    }
}
