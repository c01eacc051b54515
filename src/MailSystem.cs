using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace ZentaRio.Bridge;

/// <summary>
/// The parts of the computer the mail code reads and uses: the registry's
/// mail entries, the file system, the process start and MAPI. An interface,
/// so the planner can be tried on a made-up computer.
/// </summary>
internal interface IMailSystem
{
    /// <summary>The ProgId the user chose for mailto links; null when none is chosen.</summary>
    string? MailtoProgId { get; }

    /// <summary>The open command registered for a ProgId.</summary>
    string? OpenCommandOfProgId(string progId);

    /// <summary>The default mail client under 'Software\Clients\Mail'.</summary>
    string? MailClientName { get; }

    /// <summary>The open command of a mail client under 'Software\Clients\Mail'.</summary>
    string? OpenCommandOfClient(string name);

    /// <summary>The default mail client where it offers MAPI; null otherwise.</summary>
    string? MapiClientName { get; }

    /// <summary>The path registered for an executable under 'App Paths'.</summary>
    string? AppPath(string exeName);

    bool FileExists(string path);

    void Start(string executable, string arguments);

    /// <summary>Hands the attachment to the MAPI client's compose window.</summary>
    MapiOutcome SendWithMapi(string attachment);
}

/// <summary>
/// The real computer. Off Windows there is no registry: every read gives
/// null, so the plan is that no mail program is registered.
/// </summary>
internal sealed class WindowsMailSystem : IMailSystem
{
    private const string ClientsMail = @"Software\Clients\Mail";

    /// <summary>How long a MAPI send is waited for before its compose window counts as still open.</summary>
    private static readonly TimeSpan MapiWait = TimeSpan.FromSeconds(5);

    public string? MailtoProgId => Value(
        RegistryHive.CurrentUser,
        @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice",
        "ProgId");

    public string? OpenCommandOfProgId(string progId) =>
        Value(RegistryHive.ClassesRoot, progId + @"\shell\open\command");

    public string? MailClientName =>
        Value(RegistryHive.CurrentUser, ClientsMail) ?? Value(RegistryHive.LocalMachine, ClientsMail);

    public string? OpenCommandOfClient(string name) =>
        Value(RegistryHive.LocalMachine, ClientsMail + @"\" + name + @"\shell\open\command");

    public string? MapiClientName
    {
        get
        {
            // Only a client with a DLLPath provides the MAPI32 entry points MAPISendMailW is routed to.
            var name = Value(RegistryHive.LocalMachine, ClientsMail);
            return name is { Length: > 0 } && Value(RegistryHive.LocalMachine, ClientsMail + @"\" + name, "DLLPath") is not null
                       ? name
                       : null;
        }
    }

    public string? AppPath(string exeName)
    {
        var key = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exeName;
        return Value(RegistryHive.LocalMachine, key) ?? Value(RegistryHive.CurrentUser, key);
    }

    public bool FileExists(string path) => File.Exists(path);

    public void Start(string executable, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false });
    }

    /// <summary>
    /// MAPISendMailW returns only when the compose window closes, so it runs
    /// on its own foreground thread: the answer need not wait for the user,
    /// and the process lives on until the call returns.
    /// </summary>
    public MapiOutcome SendWithMapi(string attachment)
    {
        uint code = 0;
        Exception? failure = null;
        var sender = new Thread(() =>
        {
            try
            {
                code = MapiNative.Send(attachment);
            }
            catch (Exception exception)
            {
                // Kept for the caller, since an exception on this thread would end the process.
                failure = exception;
            }
        })
        {
            IsBackground = false,
        };
        // MAPI clients show windows, which need a single-threaded apartment.
        sender.SetApartmentState(ApartmentState.STA);
        sender.Start();

        if (!sender.Join(MapiWait))
        {
            return new MapiOutcome(true, 0);
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Throw(failure);
        }

        return new MapiOutcome(false, code);
    }

    /// <summary>A string value of a registry key; the default value when no name is given.</summary>
    private static string? Value(RegistryHive hive, string path, string? name = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        using var key = root.OpenSubKey(path);
        return key?.GetValue(name) as string;
    }
}

/// <summary>
/// The simulated computer of <c>--fake</c>, for trying the verb without a
/// mail program: Thunderbird handles mailto links and offers MAPI, and a
/// start is only written on the log.
/// </summary>
internal sealed class FakeMailSystem(ILogLines log) : IMailSystem
{
    private const string Thunderbird = @"C:\Program Files\Mozilla Thunderbird\thunderbird.exe";

    public string? MailtoProgId => "Thunderbird.Url.mailto";

    public string? OpenCommandOfProgId(string progId) => "\"" + Thunderbird + "\" -osint -compose \"%1\"";

    public string? MailClientName => "Mozilla Thunderbird";

    public string? OpenCommandOfClient(string name) => "\"" + Thunderbird + "\" -mail";

    public string? MapiClientName => "Mozilla Thunderbird";

    public string? AppPath(string exeName) =>
        exeName.Equals("thunderbird.exe", StringComparison.OrdinalIgnoreCase) ? Thunderbird : null;

    public bool FileExists(string path) => path.Equals(Thunderbird, StringComparison.OrdinalIgnoreCase);

    public void Start(string executable, string arguments) =>
        log.Line($"mail: --fake: would start {executable} {arguments}");

    public MapiOutcome SendWithMapi(string attachment) => new(false, 0);
}
