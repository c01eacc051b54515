namespace ZentaRio.Bridge;

/// <summary>A recognized word and where it stands on the page.</summary>
public sealed record WordOnPage(string Text, double Left, double Top, double Width, double Height);

/// <summary>A line of recognized words, and how far it is turned.</summary>
public sealed record LineOnPage(IReadOnlyList<WordOnPage> Words, double Turned = 0);

/// <summary>Whether the text of a page can be read on this system, and the recognizer that reads it.</summary>
public static class TextRecognizers
{
    public static ITextRecognizer? OfThisSystem(out string whyNot)
    {
        // 10.0.10240 is the first build of Windows 10.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
            return WindowsOcr.Open(out whyNot);
        whyNot = "text is read by Windows 10 and 11 only";
        return null;
    }
}

/// <summary>Reads the words in a picture of a page.</summary>
public interface ITextRecognizer
{
    /// <summary>The BCP-47 tag of the language it reads, such as <c>de-DE</c>.</summary>
    string Language { get; }

    /// <summary>The longest side, in pixels, of a picture it reads.</summary>
    int LargestSide { get; }

    /// <summary>
    /// The lines of words in a picture of one byte of gray a pixel, in that picture's pixels; Turned
    /// is the text's angle in degrees.
    /// </summary>
    IReadOnlyList<LineOnPage> Read(byte[] gray, int width, int height, CancellationToken ct);
}
