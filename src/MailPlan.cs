using System.Runtime.InteropServices;

namespace ZentaRio.Bridge;

/// <summary>
/// What <see cref="MailPlanner"/> decided: a program start, a MAPI send, or
/// nothing with a reason. Kept apart from carrying it out so the choice can
/// be checked without starting anything.
/// </summary>
internal abstract record MailPlan;

/// <summary>Start a mail program that takes the attachment on its command line.</summary>
/// <param name="Client">Which program it is, for the log.</param>
/// <param name="Executable">The full path of the program.</param>
/// <param name="Arguments">Its command line, the attachment already in it.</param>
internal sealed record LaunchPlan(MailClient Client, string Executable, string Arguments) : MailPlan;

/// <summary>Hand the attachment to the registered MAPI client.</summary>
/// <param name="Client">The MAPI client's name, for the log and the error text.</param>
internal sealed record MapiPlan(string Client) : MailPlan;

/// <summary>The mail programs the planner tells apart, since each takes a file in its own way.</summary>
internal enum MailClient
{
    Thunderbird,
    ClassicOutlook,
    NewOutlook,
    Other,
}

/// <summary>How a MAPI send ended, as far as it is known.</summary>
/// <param name="IsStillOpen">The compose window had not closed when the bridge stopped waiting.</param>
/// <param name="Code">MAPI's status; meaningful only when the window has closed.</param>
internal sealed record MapiOutcome(bool IsStillOpen, uint Code);

/// <summary>Where the mail code writes its account, so tests can read it without the bridge's log.</summary>
internal interface ILogLines
{
    void Line(string text);
}

/// <summary>The mail code's account written as lines on the bridge's log.</summary>
internal sealed class TextLogLines(TextWriter writer) : ILogLines
{
    public void Line(string text) => writer.WriteLine(text);
}

/// <summary>
/// <c>MapiMessageW</c>: the message <c>MAPISendMailW</c> takes. The fields
/// are in MAPI's own order, since the layout is read by the MAPI client.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MapiMessageW
{
    public uint Reserved;
    [MarshalAs(UnmanagedType.LPWStr)] public string? Subject;
    [MarshalAs(UnmanagedType.LPWStr)] public string? NoteText;
    [MarshalAs(UnmanagedType.LPWStr)] public string? MessageType;
    [MarshalAs(UnmanagedType.LPWStr)] public string? DateReceived;
    [MarshalAs(UnmanagedType.LPWStr)] public string? ConversationID;
    public uint Flags;
    public nint Originator;
    public uint RecipCount;
    public nint Recips;
    public uint FileCount;
    public nint Files;
}

/// <summary>
/// <c>MapiFileDescW</c>: one attached file of a <see cref="MapiMessageW"/>,
/// in MAPI's own field order.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MapiFileDescW
{
    public uint Reserved;
    public uint Flags;
    public uint Position;
    [MarshalAs(UnmanagedType.LPWStr)] public string? PathName;
    [MarshalAs(UnmanagedType.LPWStr)] public string? FileName;
    public nint FileType;
}
