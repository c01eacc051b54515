using System.Text.Json;

namespace ZentaRio.Bridge;

/// <summary>
/// The verb <c>mail &lt;attachment&gt; [--fake]</c>: hands one document to the
/// user's mail program and answers with one <see cref="MailReply"/> line. It
/// needs no scanner and no connection, so the kiosk can start it on its own.
/// </summary>
internal static class MailCommand
{
    /// <summary>Runs the verb; the exit code is 0 when the document was handed on, 1 when not, 64 on bad arguments.</summary>
    /// <param name="args">The arguments after the verb.</param>
    /// <param name="writer">Where the reply line goes.</param>
    public static int Run(string[] args, TextWriter writer)
    {
        var fake = false;
        string? attachment = null;
        foreach (var argument in args)
        {
            if (argument == "--fake")
            {
                fake = true;
            }
            else if (argument.StartsWith("--", StringComparison.Ordinal))
            {
                return ReportUsageError($"unexpected argument '{argument}'");
            }
            else if (attachment is null)
            {
                attachment = argument;
            }
            else
            {
                return ReportUsageError("mail takes exactly one attachment");
            }
        }

        if (attachment is null)
        {
            return ReportUsageError("mail needs an attachment");
        }

        // Program.cs has made Console.Error the bridge's synchronized log.
        var log = new TextLogLines(Console.Error);
        IMailSystem system = fake ? new FakeMailSystem(log) : new WindowsMailSystem();
        var error = MailOpener.Open(system, Path.GetFullPath(attachment), log);

        writer.Write(JsonSerializer.Serialize(new MailReply(error is null, error), ProtocolJson.Default.MailReply));
        writer.Write("\n");
        writer.Flush();
        return error is null ? 0 : 1;
    }

    /// <summary>The problem and the bridge's usage lines on the log, with EX_USAGE, as the bridge itself does.</summary>
    private static int ReportUsageError(string problem)
    {
        Console.Error.WriteLine("zalririx-scan-bridge: " + problem);
        Console.Error.WriteLine("usage: zalririx-scan-bridge [--fake | --demo] --session-dir <folder> [--state-dir <folder>]");
        Console.Error.WriteLine("       zalririx-scan-bridge mail <attachment> [--fake]");
        return 64; // EX_USAGE
    }
}
