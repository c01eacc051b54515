using System.Collections.Immutable;
using System.Diagnostics;
using NAPS2.Images;
using NAPS2.Images.Transforms;
using NAPS2.Ocr;
using NAPS2.Scan;

namespace ZentaRio.Bridge;

/// <summary>
/// Gives the PDF a searchable text layer: every page the scan produced is read by the text
/// recognizer, and the words it found come back as text placed over the words on the page.
/// </summary>
public sealed class TextLayer : IOcrEngine
{
    private readonly ITextRecognizer _recognizer;
    private readonly ImageContext _images;
    private readonly TextWriter _log;
    private readonly SemaphoreSlim _free;
    private int _pages, _pagesWithText, _words, _failed;
    private long _ticks;

    /// <summary>
    /// How many pages are read at once: half the processors, at least one and at most four.
    /// </summary>
    private static readonly int PagesReadAtOnce = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public TextLayer(ITextRecognizer recognizer, ImageContext images, TextWriter log)
    {
        _recognizer = recognizer;
        _images = images;
        _log = log;
        _free = new(PagesReadAtOnce);
        Params = new(_recognizer.Language, OcrMode.Fast, 0);
    }

    public OcrParams Params { get; }

    public string Summary => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"text read on {_pagesWithText} of {_pages} page(s) ({_recognizer.Language}, {_words} words, " +
        $"{TimeSpan.FromTicks(Interlocked.Read(ref _ticks)).TotalSeconds:0.0} s of reading" +
        $"{(_failed > 0 ? $", {_failed} could not be read" : "")})");

    public async Task<OcrResult?> ProcessImage(
        ScanningContext scanningContext, string imagePath, OcrParams ocrParams, CancellationToken cancelToken)
    {
        // A cancelled wait returns no result instead of throwing, so the page goes into the PDF
        // without text and no slot is taken that would need releasing.
        try { await _free.WaitAsync(cancelToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        try
        {
            var started = Stopwatch.GetTimestamp();
            var result = Read(imagePath, cancelToken);
            // Only time spent reading is counted, not time spent waiting for a free slot; the
            // counters are shared by pages read at once, hence the interlocked adds.
            Interlocked.Add(ref _ticks, Stopwatch.GetElapsedTime(started).Ticks);
            return result;
        }
        finally { _free.Release(); }
    }

    private OcrResult? Read(string imagePath, CancellationToken ct)
    {
        try
        {
            using var source = _images.Load(imagePath);
            var width = source.Width;
            var height = source.Height;
            // The longer side is brought down to the largest the recognizer reads. An image
            // that already fits does not go through the resizer.
            var fitting = Math.Min(1, (double)_recognizer.LargestSide / Math.Max(width, height));
            // When the image already fits, image is source itself, and both usings dispose the
            // same object.
            using var image = fitting < 1 ? source.PerformTransform(new ScaleTransform(fitting)) : source;
            var gray = GrayOf(image);
            if (gray is null) { Failed(imagePath, "a picture of this kind is not read"); return null; }
            var lines = _recognizer.Read(gray, image.Width, image.Height, ct);
            // The words come back in the coordinates of the read size and are scaled back to
            // the pixels of the page.
            var result = Place(lines, (double)width / image.Width, (double)height / image.Height, width, height,
                _recognizer.Language);
            Interlocked.Increment(ref _pages);
            if (result.Lines.Count > 0) Interlocked.Increment(ref _pagesWithText);
            Interlocked.Add(ref _words, result.Words.Count);
            return result;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception problem) { Failed(imagePath, ErrorMapper.Describe(problem)); return null; }
    }

    private void Failed(string imagePath, string why)
    {
        // A failed page still counts among the pages, so the summary's total includes it.
        Interlocked.Increment(ref _pages);
        Interlocked.Increment(ref _failed);
        _log.WriteLine($"the text of a page could not be read and the page goes into the PDF without it " +
            $"('{Path.GetFileName(imagePath)}'): {why}");
    }

    /// <summary>
    /// Turns the lines that were read into the result laid into the PDF: each word and each
    /// line is scaled back to the page's pixels and, on a turned line, moved by the line's
    /// turn about the middle of the page.
    /// </summary>
    internal static OcrResult Place(
        IReadOnlyList<LineOnPage> lines, double scaleX, double scaleY,
        int pageWidth, int pageHeight, string language)
    {
        var tesseract = Tesseract(language);
        // The middle is taken in the read image's coordinates, since the words are turned there
        // before they are scaled.
        var middleX = pageWidth / scaleX / 2;
        var middleY = pageHeight / scaleY / 2;
        var paragraphs = ImmutableList.CreateBuilder<OcrResultElement>();
        var words = ImmutableList.CreateBuilder<OcrResultElement>();
        foreach (var line in lines)
        {
            // Words with no text or no size are dropped; a line left with no words adds nothing to
            // the result.
            var inPage = line.Words.Where(word => word.Text.Length > 0 && word.Width > 0 && word.Height > 0).ToArray();
            if (inPage.Length == 0) continue;
            var top = inPage.Min(word => word.Top);
            var lineHeight = inPage.Max(word => word.Top + word.Height) - top;
            // The line's foot is the middle of its words' feet; without any it is the bottom
            // of the line.
            var feet = inPage.Select(word => FootOf(word, lineHeight)).ToArray();
            // The middle foot is the upper median: with feet 10, 12, 30 and 31 it is 30. A line
            // without a letter or digit falls back to its bottom.
            var foot = feet.OfType<double>().Order().ToArray() is { Length: > 0 } middle ? middle[middle.Length / 2] : top + lineHeight;
            var (sin, cos) = Math.SinCos(line.Turned * Math.PI / 180);
            var chars = ImmutableList.CreateBuilder<OcrResultElement>();
            for (var at = 0; at < inPage.Length; at++)
            {
                var word = inPage[at];
                var wordX = word.Left + word.Width / 2;
                // A word with no foot of its own stands on the line's foot.
                var down = feet[at] ?? foot;
                var shift = Place(wordX, word.Top + word.Height / 2);
                // Width and height are kept at least one pixel, so a word too small after scaling
                // is never empty.
                chars.Add(new(word.Text, tesseract, false, (Pixels((word.Left + shift.x) * scaleX),
                    Pixels((word.Top + shift.y) * scaleY), Math.Max(1, Pixels(word.Width * scaleX)),
                    Math.Max(1, Pixels(word.Height * scaleY))), Pixels((down + Place(wordX, down).y) * scaleY), 0, []));
            }
            // The line's left and right come from the placed words, so they already include the
            // turn and the scale.
            var left = chars.Min(word => word.Bounds.Item1);
            var right = chars.Max(word => word.Bounds.Item1 + word.Bounds.Item3);
            // The line itself is moved by the shift at its middle.
            var centerX = (inPage.Min(word => word.Left) + inPage.Max(word => word.Left + word.Width)) / 2;
            var lineTop = Pixels((top + Place(centerX, top + lineHeight / 2).y) * scaleY);
            // The bottom is kept at least one pixel below the top even when the turn would bring
            // the foot above it.
            var bottom = Math.Max(lineTop + 1, Pixels((foot + Place(centerX, foot).y) * scaleY));
            paragraphs.Add(new(string.Join(' ', inPage.Select(word => word.Text)), tesseract, false,
                (left, lineTop, right - left, Math.Max(1, Pixels(lineHeight * scaleY))), bottom, 0, chars.ToImmutable()));
            words.AddRange(chars);

            // How far a point moves when it is turned by the line's turn about the middle of
            // the page.
            (double x, double y) Place(double x, double y)
            {
                // An unturned line is left where it is, without the rounding the turn would bring.
                if (line.Turned == 0) return (0, 0);
                var dx = x - middleX;
                var dy = y - middleY;
                // This is the turned point minus the point itself. Turning by 90° about the middle
                // moves a point 10 right of the middle by (-10, +10).
                return (dx * cos - dy * sin - dx, dx * sin + dy * cos - dy);
            }
        }
        return new((0, 0, pageWidth, pageHeight), words.ToImmutable(), paragraphs.ToImmutable());
    }

    /// <summary>Where the letters of a word are standing on the line, if they are standing on one.</summary>
    private static double? FootOf(WordOnPage word, double lineHeight)
    {
        // A word of signs only, such as a dash, has no foot and takes the line's.
        if (!word.Text.Any(char.IsLetterOrDigit)) return null;
        var bottom = word.Top + word.Height;
        // A word with a letter or sign that hangs below the line stands that share of the
        // line's height higher than its bottom.
        return word.Text.AsSpan().ContainsAny(BelowTheLine)
            ? bottom - BelowTheLineShare * lineHeight : bottom;
    }

    // Letters and signs that hang below the line.
    private const string BelowTheLine = "gjpqyQ,;()[]{}/|§_çţşęąųį";

    // The share of a line's height that hangs below the line.
    private const double BelowTheLineShare = 0.21;

    private static int Pixels(double value) => (int)Math.Round(value);

    /// <summary>
    /// The name Tesseract files the language under.
    /// </summary>
    private static string Tesseract(string language)
    {
        // Any language not listed below is filed under "deu".
        var lower = language.ToLowerInvariant();
        return lower switch
        {
            _ when lower.StartsWith("ja", StringComparison.Ordinal) => "jpn",
            _ when lower.StartsWith("ko", StringComparison.Ordinal) => "kor",
            _ when lower.StartsWith("zh-hant", StringComparison.Ordinal)
                || lower is "zh-tw" or "zh-hk" or "zh-mo" => "chi_tra",
            _ when lower.StartsWith("zh", StringComparison.Ordinal) => "chi_sim",
            _ => "deu",
        };
    }

    // One byte of gray per pixel, from pictures with one, three or four bytes per pixel; the
    // colours are weighted 77, 150 and 29 of 256.
    private static byte[]? GrayOf(IMemoryImage image)
    {
        using var lock_ = image.Lock(LockMode.ReadOnly, out var data);
        var bpp = data.bytesPerPixel;
        // Only whole bytes per pixel with one, three or four of them are read; any other layout
        // gives null and the page is read without text.
        if (data.bitsPerPixel != bpp * 8 || (bpp != 1 && bpp is not (3 or 4)))
            return null;
        var width = data.w;
        var height = data.h;
        var gray = new byte[width * height];
        var row = new byte[data.stride];
        var rOff = data.rOff;
        var gOff = data.gOff;
        var bOff = data.bOff;
        for (var y = 0; y < height; y++)
        {
            System.Runtime.InteropServices.Marshal.Copy(
                data.safePtr + (nint)(data.invertY ? height - 1 - y : y) * (nint)data.stride, row, 0, row.Length);
            var line = y * width;
            for (int x = 0, at = 0; x < width; x++, at += bpp)
            {
                // 77 + 150 + 29 make 256, so white (255, 255, 255) stays 255 after the shift by 8.
                var luma = bpp == 1 ? row[at] : (row[at + rOff] * 77 + row[at + gOff] * 150 + row[at + bOff] * 29) >> 8;
                gray[line + x] = (byte)(data.invertColorSpace ? 255 - luma : luma);
            }
        }
        return gray;
    }

}
