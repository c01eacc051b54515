/*
 * Tests how a file is handed to a mail program: the bridge's mail verb run as a process with
 * --fake, MailPlanner choosing a launch plan from what a made-up registry reports, MailOpener
 * turning a MAPI outcome into an error or none, and the file URLs given to programs that take a
 * URL. TestMailSystem answers the same open command for any ProgId or client name and never starts
 * anything.
 */
using ZentaRio.Bridge;

namespace ZentaRio.Bridge.Tests;

public class MailTests
{
    private const string Attachment = @"C:\Scans\a.pdf";
    private const string ClassicOutlook = @"C:\Office\OUTLOOK.EXE";

    [Fact]
    public void TheVerbWithFakeHandsTheFileToThunderbird()
    {
        // With --fake nothing is launched; standard output gets the success answer and standard
        // error says what would have been started.
        var (code, output, error) = ProtocolTests.Program("mail \"scan 1.pdf\" --fake");
        Assert.Equal("{\"ok\":true}\n", output);
        Assert.Contains(
            @"mail: --fake: would start C:\Program Files\Mozilla Thunderbird\thunderbird.exe -compose ""attachment='file://",
            error);
        // The space in the file name is percent-encoded in the file URL.
        Assert.Contains("scan%201.pdf'\"", error);
        Assert.Equal(0, code);
    }

    [Fact]
    public void ThePlannerChoosesTheWayTheRegisteredProgramTakesAFile()
    {
        var thunderbird = new TestMailSystem
        {
            MailtoProgId = "Thunderbird.Url.mailto",
            Command = @"""C:\TB\thunderbird.exe"" -osint -compose ""%1""",
            Files = { @"C:\TB\thunderbird.exe" },
        };
        // The executable is taken from the quoted command, and its other arguments and %1 are
        // replaced by -compose with the attachment as a file URL.
        Assert.Equal(
            new LaunchPlan(MailClient.Thunderbird, @"C:\TB\thunderbird.exe", "-compose \"attachment='file:///C:/Scans/a.pdf'\""),
            MailPlanner.Plan(thunderbird, Attachment, new Lines()));

        var outlook = new TestMailSystem
        {
            MailClientName = "Microsoft Outlook",
            Command = "\"" + ClassicOutlook + "\" -c IPM.Note",
            Files = { ClassicOutlook },
        };
        // Found by client name alone, this client gets the attachment after /a as the plain quoted
        // path.
        Assert.Equal(
            new LaunchPlan(MailClient.ClassicOutlook, ClassicOutlook, "/a \"" + Attachment + "\""),
            MailPlanner.Plan(outlook, Attachment, new Lines()));

        var newOutlookWithClassic = new TestMailSystem
        {
            MailtoProgId = "Microsoft.OutlookForWindows_8wekyb3d8bbwe!mailto",
            Command = @"""C:\Apps\olk.exe"" %1",
            AppPaths = { ["outlook.exe"] = ClassicOutlook },
            Files = { ClassicOutlook },
        };
        // Though the mailto handler is the newer client, a registered app path for outlook.exe
        // that exists on disk makes the plan use the classic program.
        Assert.Equal(
            new LaunchPlan(MailClient.ClassicOutlook, ClassicOutlook, "/a \"" + Attachment + "\""),
            MailPlanner.Plan(newOutlookWithClassic, Attachment, new Lines()));

        var newOutlookWithMapi = new TestMailSystem
        {
            MailtoProgId = "Microsoft.OutlookForWindows_8wekyb3d8bbwe!mailto",
            MapiClientName = "Microsoft Outlook",
        };
        // With no command to run but a MAPI client named, the plan falls back to MAPI.
        Assert.Equal(new MapiPlan("Microsoft Outlook"), MailPlanner.Plan(newOutlookWithMapi, Attachment, new Lines()));

        Assert.Equal(
            new NoMailPlan("no mail program is registered on this computer"),
            MailPlanner.Plan(new TestMailSystem(), Attachment, new Lines()));
    }

    [Fact]
    public void AMapiSendIsHandedOnUnlessTheClientRefusesIt()
    {
        ErrorInfo? Open(MapiOutcome outcome) =>
            MailOpener.Open(new TestMailSystem { MapiClientName = "Mail", Outcome = outcome }, Attachment, new Lines());

        // Outcomes with code 0 or 1 count as handed on, whatever the first flag, so no error comes
        // back.
        Assert.Null(Open(new MapiOutcome(true, 0)));
        Assert.Null(Open(new MapiOutcome(false, 0)));
        Assert.Null(Open(new MapiOutcome(false, 1)));

        // Code 2 comes back as MailUnavailable, naming the client and the code.
        var refused = Open(new MapiOutcome(false, 2));
        Assert.Equal(ErrorCode.MailUnavailable, refused?.Code);
        Assert.Equal("the mail client 'Mail' refused the message: MAPI error 2", refused?.Detail);
    }

    [Fact]
    public void FileUrlEncodesDrivePathsUncPathsAndNonAsciiNames()
    {
        // A drive path gets an empty host and three slashes; a UNC path puts the server in the
        // host; non-ASCII letters are percent-encoded as UTF-8 bytes, so ö becomes %C3%B6.
        Assert.Equal("file:///C:/Scans/a%20b.pdf", MailPlanner.FileUrl(@"C:\Scans\a b.pdf"));
        Assert.Equal("file://server/share/a.pdf", MailPlanner.FileUrl(@"\\server\share\a.pdf"));
        Assert.Equal("file:///C:/Scans/Gr%C3%B6%C3%9Fe.pdf", MailPlanner.FileUrl(@"C:\Scans\Größe.pdf"));
    }

    /// <summary>A made-up computer: one open command for whichever program is asked about.</summary>
    private sealed class TestMailSystem : IMailSystem
    {
        public string? MailtoProgId { get; init; }

        public string? MailClientName { get; init; }

        public string? MapiClientName { get; init; }

        public string? Command { get; init; }

        public Dictionary<string, string> AppPaths { get; } = [];

        public HashSet<string> Files { get; } = [];

        public MapiOutcome Outcome { get; init; } = new(false, 0);

        public string? OpenCommandOfProgId(string progId) => Command;

        public string? OpenCommandOfClient(string name) => Command;

        public string? AppPath(string exeName) => AppPaths.GetValueOrDefault(exeName);

        public bool FileExists(string path) => Files.Contains(path);

        public void Start(string executable, string arguments)
        {
        }

        public MapiOutcome SendWithMapi(string attachment) => Outcome;
    }

    /// <summary>
    /// Collects each logged line in the list, so a test can read the log back without a writer.
    /// </summary>
    private sealed class Lines : List<string>, ILogLines
    {
        public void Line(string text) => Add(text);
    }
}
