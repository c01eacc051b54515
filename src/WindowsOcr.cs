/*
 * Reads text from a grayscale picture with the Windows OCR engine, behind ITextRecognizer. Open
 * makes the engine from the user's profile languages. Read copies the pixels into a bitmap, waits
 * for recognition and returns each line's words with their boxes.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace ZentaRio.Bridge;

/// <summary>The text recognition of Windows 10 and 11, in a language of the user's profile.</summary>
[SupportedOSPlatform("windows10.0.10240")]
public sealed class WindowsOcr : ITextRecognizer
{
    private readonly OcrEngine _engine;

    private WindowsOcr(OcrEngine engine) => _engine = engine;

    /// <summary>The recognizer, or null with the reason when no language of the user's profile can be read.</summary>
    public static WindowsOcr? Open(out string whyNot)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages();
        // On success the reason is empty.
        whyNot = engine is null ? "Windows reads none of the languages of the user's profile" : "";
        return engine is null ? null : new WindowsOcr(engine);
    }

    public string Language => _engine.RecognizerLanguage.LanguageTag;

    /// <summary>
    /// The largest width or height, in pixels, the engine accepts.
    /// </summary>
    public int LargestSide => (int)OcrEngine.MaxImageDimension;

    public IReadOnlyList<LineOnPage> Read(byte[] gray, int width, int height, CancellationToken ct)
    {
        // The bytes are Gray8, one a pixel.
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(gray.AsBuffer(), BitmapPixelFormat.Gray8, width, height);
        // Blocks the calling thread until recognition ends; the token cancels the wait.
        var result = _engine.RecognizeAsync(bitmap).AsTask(ct).GetAwaiter().GetResult();
        // Without a detected angle, 0 is used; every line carries the same page angle.
        var turned = result.TextAngle ?? 0;
        return result.Lines
            .Select(line => new LineOnPage(
                line.Words.Select(word => new WordOnPage(word.Text, word.BoundingRect.X, word.BoundingRect.Y,
                    word.BoundingRect.Width, word.BoundingRect.Height)).ToList(),
                turned))
            .ToList();
    }
}
