/*
 * Drives each protocol command through ProtocolSession, a Dispatcher over the simulated scanner
 * fed request lines, and reads back answers, events and the log. The usage test instead starts the
 * built program as a process. Answers carry ok and either data or an error with code and detail,
 * and Error reads the code. The simulator has a network device fake-net and a USB device fake-usb,
 * and its default feeder scan gives three pages.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZentaRio.Bridge.Tests;

/// <summary>Each job of the protocol, through the Dispatcher with the simulated scanner.</summary>
public sealed class ProtocolTests
{
    private static string Error(JsonElement answer) => answer.GetProperty("error").GetProperty("code").GetString()!;

    /// <summary>
    /// A one-sided gray batch scan from the network device's feeder, reused by several tests.
    /// </summary>
    private const string FeederScan = """{"deviceId":"fake-net","source":"feeder","preset":"batch","color":"gray"}""";

    [Fact]
    public async Task ListDevicesTriesTheAddresses()
    {
        var session = new ProtocolSession();
        var answer = await session.AskAsync(1, "list-devices", """{"addresses":["192.168.1.20","192.168.1.21"]}""");
        var devices = answer.GetProperty("data").EnumerateArray().ToList();
        // Both devices are listed whatever addresses are sent, and fake-usb is the default; the
        // addresses only lead to log lines saying which one answers.
        Assert.Equal(["fake-net", "fake-usb"], devices.Select(device => device.GetProperty("id").GetString()));
        Assert.Equal("network", devices[0].GetProperty("connection").GetString());
        Assert.True(devices[1].GetProperty("isDefault").GetBoolean());
        // Closing the input ends the dispatcher with exit code 0.
        Assert.Equal(0, await session.CloseAsync());
        Assert.Contains("address 192.168.1.20: Beispiel-Scanner Netzwerk answers", session.LogText);
        Assert.Contains("address 192.168.1.21: no scanner answers", session.LogText);
    }

    [Fact]
    public async Task FindDeviceAnswersOnlyAtItsAddress()
    {
        var session = new ProtocolSession();
        // Spaces around the address are trimmed before it is matched.
        var found = await session.AskAsync(1, "find-device", """{"address":" 192.168.1.20 "}""");
        Assert.Equal("fake-net", found.GetProperty("data").GetProperty("id").GetString());
        Assert.Equal("NO_DEVICE", Error(await session.AskAsync(2, "find-device", """{"address":"192.168.1.21"}""")));
    }

    [Fact]
    public async Task CapabilitiesNeedADevice()
    {
        var session = new ProtocolSession(new FakeOptions(Duplex: true));
        var caps = (await session.AskAsync(1, "capabilities", """{"deviceId":"fake-net"}""")).GetProperty("data");
        Assert.True(caps.GetProperty("feeder").GetBoolean() && caps.GetProperty("duplex").GetBoolean());
        var invalid = await session.AskAsync(2, "capabilities", "{}");
        // A missing deviceId is an argument error, reported as INTERNAL with "invalid args" in the
        // detail, unlike an unknown device.
        Assert.Equal("INTERNAL", Error(invalid));
        Assert.Contains("invalid args", invalid.GetProperty("error").GetProperty("detail").GetString());
        Assert.Equal("NO_DEVICE", Error(await session.AskAsync(3, "capabilities", """{"deviceId":"fake-lpt"}""")));
    }

    [Fact]
    public async Task StatusTellsTheFeeder()
    {
        var session = new ProtocolSession(new FakeOptions(FeederState.Empty));
        var status = await session.AskAsync(1, "status", """{"deviceId":"fake-net"}""");
        Assert.Equal("empty", status.GetProperty("data").GetProperty("feeder").GetString());
    }

    [Fact]
    public async Task ScanTakesTheGlassOrTheFeeder()
    {
        var session = new ProtocolSession();
        // Auto on the USB device resolves to the flatbed and gives one page.
        var glass = (await session.AskAsync(1, "scan", """{"deviceId":"fake-usb","source":"auto","preset":"single","color":"color"}""")).GetProperty("data");
        Assert.Equal("flatbed", glass.GetProperty("sourceUsed").GetString());
        Assert.Single(glass.GetProperty("pages").EnumerateArray());

        var feeder = (await session.AskAsync(2, "scan", FeederScan)).GetProperty("data");
        var pages = feeder.GetProperty("pages").EnumerateArray().Select(page => page.GetString()!).ToList();
        Assert.Equal(3, pages.Count);
        Assert.Equal("loaded", feeder.GetProperty("feederState").GetString());
        Assert.All(pages, page => Assert.True(File.Exists(page)));
        // One page event is sent per page, with the same paths in the same order as the final
        // answer.
        Assert.Equal(pages, session.Events(2, "page").Select(page => page.GetProperty("path").GetString()));
    }

    [Fact]
    public async Task ASecondScanIsRefusedWhileOneRuns()
    {
        var session = new ProtocolSession();
        // Send does not wait, so the first scan is running when the second arrives; the second is
        // refused and the first still completes.
        session.Send($$"""{"id":1,"cmd":"scan","args":{{FeederScan}}}""");
        Assert.Equal("DEVICE_BUSY", Error(await session.AskAsync(2, "scan", FeederScan)));
        Assert.True((await session.AnswerAsync(1)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task AFailingScannerFailsAfterItsPages()
    {
        var session = new ProtocolSession(new FakeOptions(Fail: ErrorCode.PaperJam, PageDelayMs: 1));
        Assert.Equal("PAPER_JAM", Error(await session.AskAsync(1, "scan", FeederScan)));
        // The simulator fails with the set code after two pages, and both page events go out
        // before the error answer.
        Assert.Equal(2, session.Events(1, "page").Count);
    }

    [Fact]
    public async Task CancelStopsTheScan()
    {
        var session = new ProtocolSession(new FakeOptions(PageDelayMs: 300));
        session.Send($$"""{"id":1,"cmd":"scan","args":{{FeederScan}}}""");
        // With 300 ms per page, the cancel arrives during the first page; cancel itself answers ok
        // and the scan answers CANCELLED.
        await Task.Delay(100);
        Assert.True((await session.AskAsync(2, "cancel")).GetProperty("ok").GetBoolean());
        Assert.Equal("CANCELLED", Error(await session.AnswerAsync(1)));
    }

    [Fact]
    public async Task ExportWritesAPdfAndRefusesAJpegOfTwoPages()
    {
        // A progressAfter of zero lets progress events go out at once rather than after a delay.
        var session = new ProtocolSession(progressAfter: TimeSpan.Zero);
        var pages = JsonSerializer.Serialize(new[] { "1", "2", "2-back" }.Select(FakeBackend.SamplePage));
        var target = Path.Combine(session.SessionDir, "out.pdf");
        var pdf = await session.AskAsync(1, "export", $$"""{"pages":{{pages}},"format":"pdf","targetPath":"{{target}}","shrink":false}""");
        Assert.Equal(new FileInfo(target).Length, pdf.GetProperty("data").GetProperty("bytes").GetInt64());
        // The three pages give progress events with done counts 1 and 2.
        Assert.Equal([1, 2], session.Events(1, "progress").Select(progress => progress.GetProperty("done").GetInt32()));
        var jpg = await session.AskAsync(2, "export", $$"""{"pages":{{pages}},"format":"jpg","targetPath":"{{target}}.jpg","shrink":false}""");
        Assert.Equal("INTERNAL", Error(jpg));
        // The refused JPEG export leaves no file behind.
        Assert.False(File.Exists(target + ".jpg"));
    }

    [Fact]
    public async Task RotatePageGivesTheTurnedCopy()
    {
        var session = new ProtocolSession();
        var page = Path.Combine(session.SessionDir, "001.jpg");
        File.Copy(FakeBackend.SamplePage("2"), page);
        var turned = await session.AskAsync(1, "rotate-page", JsonSerializer.Serialize(new { path = page }));
        // The turned copy is written beside the page, with .r90 before the extension.
        Assert.Equal(Path.Combine(session.SessionDir, "001.r90.jpg"), turned.GetProperty("data").GetProperty("path").GetString());
    }

    [Fact]
    public async Task BadLinesAreAnswered()
    {
        var session = new ProtocolSession();
        session.Send("{not json");
        // An unparsable line has no id, so its answer uses id 0.
        Assert.Equal("malformed request", (await session.AnswerAsync(0)).GetProperty("error").GetProperty("detail").GetString());
        var unknown = await session.AskAsync(1, "print");
        Assert.Equal("unknown cmd 'print'", unknown.GetProperty("error").GetProperty("detail").GetString());
    }

    /// <summary>
    /// Each argument list breaks usage: --demo together with --fake, --session-dir without its
    /// value, and an unknown option.
    /// </summary>
    [Theory]
    [InlineData("--fake --demo --session-dir /tmp/s")]
    [InlineData("--fake --session-dir")]
    [InlineData("--fake --session-dir /tmp/s --color")]
    public void UsageErrorsExit64(string arguments)
    {
        var (code, _, log) = Program(arguments);
        // Usage errors exit with 64 and print the usage line to standard error.
        Assert.Equal(64, code);
        Assert.Contains("usage: zalririx-scan-bridge", log);
    }

    /// <summary>Runs the built program with its input closed; its exit code, output and log.</summary>
    internal static (int Code, string Output, string Log) Program(string arguments, string input = "")
    {
        // The program is run with dotnet from the test output folder, with the arguments after the
        // dll path.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "zalririx-scan-bridge.dll")}\" {arguments}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing standard input gives the program end of input once it has read the given text.
        process.StandardInput.Close();
        // Standard error is read in the background while standard output is read to its end, so
        // neither pipe can fill and stall the process.
        var log = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, log.Result);
    }
}
