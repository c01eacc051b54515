using System.Text;

namespace ZentaRio.Bridge;

/// <summary>No way to get an attachment into a mail program, and why.</summary>
/// <param name="Detail">The reason, as told to the user.</param>
internal sealed record NoMailPlan(string Detail) : MailPlan;

/// <summary>
/// Decides how to get an attachment into the user's mail program.
/// <para>
/// Thunderbird is given the file with its own compose command and classic
/// Outlook with its own attachment switch. Where the default program is the
/// new Outlook, or no program is known, or the MAPI client is Outlook's,
/// an installed classic Outlook is used instead. Failing that the registered
/// MAPI client is used, and otherwise the plan says why nothing can be done.
/// </para>
/// <para>
/// The program is the one the user chose: the ProgId the mailto handler is
/// registered under ('UserChoice'), or failing that 'Software\Clients\Mail'.
/// </para>
/// <para>
/// This class starts nothing. It says what should happen.
/// </para>
/// </summary>
internal static class MailPlanner
{
    /// <summary>What should happen to get an attachment into the user's mail program.</summary>
    /// <param name="system">The registry and the process start, as far as the planner may read and use them.</param>
    /// <param name="attachment">The full path of the attached document.</param>
    /// <param name="log">Where the planner's reasons go.</param>
    public static MailPlan Plan(
        IMailSystem system,
        string attachment,
        ILogLines log)
    {
        // The source of the default is kept only for the log line; from, ProgId and command are
        // all empty when neither registry place names a program.
        var (via, progId, command) = DefaultProgram(system);

        // A command with no quoted path and no ".exe" gives no executable, and so no file name;
        // that empty name later sends the plan to classic Outlook.
        var executable = command is null ? null : ExecutableOf(command);
        var exeName = executable is null ? null : FileNameOf(executable);
        var client = Recognise(exeName, progId);

        var mapiName = system.MapiClientName;
        log.Line(
            $"mail: default from {via}: ProgId={progId ?? "-"} "
            + $"program={exeName ?? "-"} recognised={client} "
            + $"mapiClient={mapiName ?? "-"}");

        // The registered program is used where it exists, otherwise the one under App Paths.
        if (client is MailClient.Thunderbird or MailClient.ClassicOutlook)
        {
            // The registered path is tried first, so a program moved or removed since registration
            // still falls back to the App Paths entry of the same name.
            var wanted = client == MailClient.Thunderbird ? "thunderbird.exe" : "outlook.exe";
            var program = executable is not null && system.FileExists(executable)
                              ? executable
                              : AppPathThatExists(system, wanted);
            if (program is not null)
            {
                // Thunderbird takes the file as a URI inside its compose string, while classic
                // Outlook takes the plain path after /a; each path is quoted so spaces survive.
                var arguments = client == MailClient.Thunderbird
                                    ? "-compose \"attachment='" + FileUrl(attachment) + "'\""
                                    : "/a \"" + attachment + "\"";
                return new LaunchPlan(client, program, arguments);
            }

            // Control falls through here, so a missing Thunderbird or classic Outlook still ends
            // in the MAPI plan or the reason below.
            log.Line($"mail: {wanted} is not found, neither at the registered place nor in App Paths");
        }

        // The new Outlook takes no file from other programs; an installed classic Outlook does.
        if (client is not (MailClient.Thunderbird or MailClient.ClassicOutlook)
            && (client is MailClient.NewOutlook
                || exeName is null
                || (mapiName?.Contains("Outlook", StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            // Only the App Paths entry is consulted, since the default program's own command here
            // names something other than classic Outlook.
            var outlook = AppPathThatExists(system, "outlook.exe");
            if (outlook is not null)
            {
                log.Line("mail: classic Outlook is installed and used instead of the default");
                return new LaunchPlan(MailClient.ClassicOutlook, outlook, "/a \"" + attachment + "\"");
            }
        }

        // The MAPI client is the last resort; it is used even when it is Outlook's and classic
        // Outlook was not found.
        if (mapiName is not null)
        {
            return new MapiPlan(mapiName);
        }

        // The reason is worded for the user, since it becomes the error text unchanged.
        var reason = client == MailClient.NewOutlook
                         ? "the default mail program is the new Outlook, which takes no attachment from other programs"
                         : exeName is not null
                             ? "the default mail program '" + exeName + "' is not one that can be given an attachment, and no MAPI mail client is registered"
                             : "no mail program is registered on this computer";
        return new NoMailPlan(reason);
    }

    /// <summary>The default mail program: 'UserChoice', or failing that 'Software\Clients\Mail'.</summary>
    private static (string From, string? ProgId, string? Command) DefaultProgram(IMailSystem system)
    {
        var progId = system.MailtoProgId;
        // An empty ProgId counts as absent, so an emptied 'UserChoice' falls through to
        // 'Software\Clients\Mail'.
        if (progId is { Length: > 0 })
        {
            return ("UserChoice", progId, system.OpenCommandOfProgId(progId));
        }

        var name = system.MailClientName;
        if (name is { Length: > 0 })
        {
            return (@"Clients\Mail", name, system.OpenCommandOfClient(name));
        }

        return ("nothing", null, null);
    }

    /// <summary>
    /// Which mail program the command line says it is. The ProgId is consulted
    /// too: a program whose command is not recognised is known as the new
    /// Outlook by its ProgId.
    /// </summary>
    private static MailClient Recognise(string? exeName, string? progId)
    {
        var client = exeName?.ToLowerInvariant() switch
        {
            "thunderbird.exe" => MailClient.Thunderbird,
            "outlook.exe" => MailClient.ClassicOutlook,
            "olk.exe" => MailClient.NewOutlook,
            _ => MailClient.Other,
        };

        // The ProgId only overrides an unrecognised program, so a command naming outlook.exe stays
        // classic Outlook whatever its ProgId says.
        return client is MailClient.Other
               && (progId?.Contains("OutlookForWindows", StringComparison.OrdinalIgnoreCase) ?? false)
                   ? MailClient.NewOutlook
                   : client;
    }

    /// <summary>The registered path of an executable, where that path is an existing file.</summary>
    private static string? AppPathThatExists(IMailSystem system, string exeName)
    {
        var path = system.AppPath(exeName);
        // An empty registered path, or one whose file is gone, counts as not installed.
        return path is { Length: > 0 } && system.FileExists(path) ? path : null;
    }

    /// <summary>
    /// The executable named by an open command: its program path between
    /// the quotes Windows writes around it, or its bare command name.
    /// </summary>
    public static string? ExecutableOf(string command)
    {
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // A quote with nothing after it, or an empty pair of quotes, gives no executable
            // rather than an empty path.
            return end > 1 ? trimmed[1..end] : null;
        }

        // Without quotes the path runs to the first ".exe"; for example "C:\Mail\mail.exe -compose
        // %1" gives "C:\Mail\mail.exe".
        var exe = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe < 0 ? null : trimmed[..(exe + 4)];
    }

    /// <summary>The file name of a full path.</summary>
    public static string FileNameOf(string path)
    {
        // With no separator LastIndexOfAny gives -1, so the whole string is the file name.
        return path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
    }

    /// <summary>
    /// A <c>file://</c> URI naming a local path — what Thunderbird's
    /// 'attachment' parameter takes.
    /// </summary>
    public static string FileUrl(string path)
    {
        var url = new StringBuilder("file://");
        var rooted = path;

        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // A UNC path: its host becomes the authority of the URI.
            rooted = path[2..];
        }
        else
        {
            url.Append('/');
        }

        for (var i = 0; i < rooted.Length; i++)
        {
            var c = rooted[i];
            if (c is '/' or '\\')
            {
                url.Append('/');
            }
            else if (c is ':' && i is 1 && char.IsAsciiLetter(rooted[0]) && !path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                url.Append(c);
            }
            else if (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~')
            {
                url.Append(c);
            }
            else
            {
                // A surrogate pair is encoded together so its UTF-8 bytes are those of the full
                // character; a lone high surrogate at the end is encoded alone.
                var length = char.IsHighSurrogate(c) && i + 1 < rooted.Length ? 2 : 1;
                var bytes = Encoding.UTF8.GetBytes(rooted.AsSpan(i, length).ToString());
                foreach (var b in bytes)
                {
                    url.Append('%').Append(b.ToString("X2"));
                }

                // The loop's own increment covers the first char, so only the extra char of a pair
                // is skipped here.
                i += length - 1;
            }
        }

        return url.ToString();
    }
}
