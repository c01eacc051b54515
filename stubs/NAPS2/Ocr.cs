// Stands in for NAPS2.Sdk, which is not served here: the text recognition the PDF export hands
// each page to, and the words it gives back.
using System.Collections.Immutable;
using NAPS2.Scan;

namespace NAPS2.Ocr;

/// <summary>Reads the text of a page's picture.</summary>
public interface IOcrEngine
{
    Task<OcrResult?> ProcessImage(ScanningContext scanningContext, string imagePath, OcrParams ocrParams,
        CancellationToken cancelToken);
}

public record OcrParams(string? LanguageCode, OcrMode Mode, double TimeoutInSeconds);

public enum OcrMode { Fast, Best }

/// <summary>The words and lines read on a page, in the page's pixels.</summary>
public record OcrResult(
    (int x, int y, int w, int h) PageBounds,
    ImmutableList<OcrResultElement> Words,
    ImmutableList<OcrResultElement> Lines);

/// <summary>A word or a line; <paramref name="Baseline"/> is the pixel row its letters stand on.</summary>
public record OcrResultElement(
    string Text,
    string LanguageCode,
    bool RightToLeft,
    (int x, int y, int w, int h) Bounds,
    int Baseline,
    int Height,
    ImmutableList<OcrResultElement> Children);
