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
