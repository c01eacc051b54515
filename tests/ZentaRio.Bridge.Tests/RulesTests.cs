/*
 * Checks with xUnit the pure rules behind scan jobs: choosing the scan source, page clean-up
 * flags, merging device lists with stored scanner numbers, eSCL URL candidates, mapping failures
 * to error codes, fake-scanner options, placing OCR words and reading page turns from file names.
 * Most facts build their inputs inline and compare results. Two touch outside state. The
 * scanner-numbers fact writes to a fresh temp folder. The fake-options fact sets process
 * environment variables and clears them in a finally block, so other tests do not see them.
 */
using NAPS2.Scan.Exceptions;
using NAPS2.Wia;

namespace ZentaRio.Bridge.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RulesTests
{
    [Fact]
    public void SourceSelectorTakesTheFeederOnlyWhenItShould()
    {
        // With every source present, Auto takes the feeder only when it reports Loaded. Empty or
        // Unknown fall back to the glass, while Jam throws instead of falling back.
        var both = new Capabilities(Flatbed: true, Feeder: true, Duplex: true);
        Assert.Equal(ResolvedSource.Feeder, SourceSelector.Resolve(Source.Auto, both, FeederState.Loaded));
        Assert.Equal(ResolvedSource.Flatbed, SourceSelector.Resolve(Source.Auto, both, FeederState.Empty));
        Assert.Equal(ResolvedSource.Flatbed, SourceSelector.Resolve(Source.Auto, both, FeederState.Unknown));
        Assert.Equal(ErrorCode.PaperJam, Assert.Throws<BridgeException>(() => SourceSelector.Resolve(Source.Auto, both, FeederState.Jam)).Code);
        // Unlike Auto, an explicit Feeder request with an empty tray fails with FeederEmpty
        // instead of using the glass.
        Assert.Equal(ErrorCode.FeederEmpty, Assert.Throws<BridgeException>(() => SourceSelector.Resolve(Source.Feeder, both, FeederState.Empty)).Code);
        // Asking for two sides tips an Unknown feeder state toward the feeder.
        Assert.Equal(ResolvedSource.Feeder, SourceSelector.Resolve(Source.Auto, both, FeederState.Unknown, twoSided: true));
        // Two-sided output holds only when the feeder is the source that ran.
        Assert.True(SourceSelector.TwoSided(true, ResolvedSource.Feeder, both));
        Assert.False(SourceSelector.TwoSided(true, ResolvedSource.Flatbed, both));
        var glassOnly = new Capabilities(Flatbed: true, Feeder: false, Duplex: false);
        // A feeder request on a glass-only device still resolves to the flatbed.
        Assert.Equal(ResolvedSource.Flatbed, SourceSelector.Resolve(Source.Feeder, glassOnly, FeederState.Loaded));
    }

    [Fact]
    public void PageCareFollowsWhatRan()
    {
        var args = new ScanArgs("fake-net", Source.Auto, Preset.Batch, ColorMode.Color, Duplex: true, Straighten: true, SkipBlank: true);
        // Feeder with two sides keeps both requested flags on. The flatbed turns both off, and
        // driverPicksSource brings back only the first flag.
        Assert.Equal(new PageCare(true, true), PageCare.For(args, ResolvedSource.Feeder, twoSided: true));
        Assert.Equal(new PageCare(false, false), PageCare.For(args, ResolvedSource.Flatbed, twoSided: false));
        Assert.Equal(new PageCare(true, false), PageCare.For(args, ResolvedSource.Flatbed, twoSided: false, driverPicksSource: true));
        Assert.False(PageCare.None.Any);
    }

    [Fact]
    public void DeviceMergerShowsAPrinterOnce()
    {
        // Both eSCL entries are the same model and differ only by the address suffix, which the
        // merged name drops.
        var escl = new[] { new RawDevice("uuid-1", "Office MF 4820 (10.0.0.5)", "uuid-1"), new RawDevice("uuid-2", "Office MF 4820 (10.0.0.6)", "uuid-2") };
        var wia = new[] { new RawDevice("wia-1", "Office MF 4820 LAN"), new RawDevice("wia-2", "Megacorp MF4820 ImageClass Duplex Colour") };
        // TWAIN cuts its names at 32 characters.
        var twain = new[] { new RawDevice("tw-1", "Megacorp MF4820 ImageClass Duple"), new RawDevice("tw-2", "Other Scan 9000") };
        var numbers = ScannerNumbers.InMemory();
        // uuid-2 is registered first, so it holds number 1 and gets the plain name, and uuid-1
        // becomes "(2)".
        numbers.NumberOf("Office MF 4820", "uuid-2");
        var devices = DeviceMerger.Merge(escl, wia, twain, numbers);
        // The LAN WIA entry and tw-1 are dropped as repeats. The order stays eSCL, then WIA, then
        // TWAIN.
        Assert.Equal(["escl:uuid-1", "escl:uuid-2", "wia:wia-2", "twain:tw-2"], devices.Select(device => device.Id));
        Assert.Equal(["Office MF 4820 (2)", "Office MF 4820"], devices.Take(2).Select(device => device.Name));
        Assert.Equal("escl:uuid-1", devices[0].Key);

        // With no third field and no number store, numbering follows input order: the first entry
        // is plain and the second is "(2)".
        var keyless = DeviceMerger.Merge([new RawDevice("http://a/eSCL", "Desk MF 100 (10.0.0.7)"), new RawDevice("http://b/eSCL", "Desk MF 100 (10.0.0.8)")], []);
        Assert.Equal(["Desk MF 100", "Desk MF 100 (2)"], keyless.Select(device => device.Name));
    }

    [Fact]
    public void ScannerNumbersOutlastARunAndStartAgainFromABadFile()
    {
        // A unique folder keeps runs from reading each other's saved numbers.
        var folder = Path.Combine(Path.GetTempPath(), "numbers-" + Guid.NewGuid().ToString("N"));
        var numbers = ScannerNumbers.In(folder, TextWriter.Null);
        Assert.Equal(1, numbers.NumberOf("Office", "a"));
        // Names match without regard to case, so "office" continues the "Office" count and b gets
        // 2.
        Assert.Equal(2, numbers.NumberOf("office", "b"));
        numbers.Save();
        // After Save, a new instance reads the file back, and the key "B" finds b's number
        // regardless of case.
        Assert.Equal(2, ScannerNumbers.In(folder, TextWriter.Null).NumberOf("Office", "B"));

        File.WriteAllText(Path.Combine(folder, "scanner-numbers.json"), "{\"Office\":null}");
        // A null entry in the file counts as zero taken.
        Assert.Equal(0, ScannerNumbers.In(folder, TextWriter.Null).Taken("Office"));
        File.WriteAllText(Path.Combine(folder, "scanner-numbers.json"), "not json");
        var log = new StringWriter();
        // Text that is not JSON also gives zero, and a "start again" note goes to the log writer.
        Assert.Equal(0, ScannerNumbers.In(folder, log).Taken("Office"));
        Assert.Contains("start again", log.ToString());
    }

    [Fact]
    public void EsclAddressGivesTheUrlsToTry()
    {
        // With a scheme given, only that scheme is tried, and the port defaults to 80.
        Assert.Equal(["http://scanner:80/eSCL"], EsclAddress.Candidates("http://scanner").Select(EsclAddress.Text));
        // Port 443 without a scheme tries https first, while other ports such as 8080 try http
        // first, after trimming spaces.
        Assert.Equal(["https://10.0.0.5:443/eSCL", "http://10.0.0.5:443/eSCL"], EsclAddress.Candidates("10.0.0.5:443").Select(EsclAddress.Text));
        Assert.Equal(["http://scanner:8080/eSCL", "https://scanner:8080/eSCL"], EsclAddress.Candidates(" scanner:8080 ").Select(EsclAddress.Text));
        Assert.Equal(["https://10.0.0.5:443/eSCL", "http://10.0.0.5:80/eSCL", "http://10.0.0.5:8080/eSCL", "http://10.0.0.5:9096/eSCL"],
            EsclAddress.Candidates("010.0.0.05").Select(EsclAddress.Text));
        // Out-of-range octets, short addresses, other schemes and port 0 give no candidates.
        Assert.Empty(EsclAddress.Candidates("10.0.0.256"));
        Assert.Empty(EsclAddress.Candidates("10.0.0"));
        Assert.Empty(EsclAddress.Candidates("ftp://scanner"));
        Assert.Empty(EsclAddress.Candidates("scanner:0"));
    }

    [Fact]
    public void ErrorMapperNamesTheFailure()
    {
        Assert.Equal(ErrorCode.PaperJam, ErrorMapper.Map(new DevicePaperJamException()).Code);
        Assert.Equal(ErrorCode.NoDevice, ErrorMapper.Map(new DeviceOfflineException()).Code);
        Assert.Equal(ErrorCode.DeviceBusy, ErrorMapper.Map(new DeviceException()).Code);
        // The inner WiaException code decides the mapping, and an unrecognised inner exception
        // gives NeedsSetup.
        Assert.Equal(ErrorCode.FeederEmpty, ErrorMapper.Map(new ScanDriverUnknownException(new WiaException(0x8021_0003))).Code);
        Assert.Equal(ErrorCode.NeedsSetup, ErrorMapper.Map(new ScanDriverUnknownException(new IOException("?"))).Code);
        // Plain exceptions are classified by their TWAIN message text.
        Assert.Equal(ErrorCode.FeederEmpty, ErrorMapper.Map(new Exception("TWAIN error: NoMedia")).Code);
        Assert.Equal(ErrorCode.NeedsSetup, ErrorMapper.Map(new Exception("TWAIN session open error: 5")).Code);
        Assert.Equal(ErrorCode.DeviceBusy, ErrorMapper.Map(new Exception("TWAIN error: Busy")).Code);
        Assert.Equal(ErrorCode.NeedsSetup, ErrorMapper.Map(new WiaException(0x8004_0154)).Code);
        Assert.Equal(ErrorCode.DeviceBusy, ErrorMapper.Map(new WiaException(0x8021_0016)).Code);
        // A bare WIA code outside the ones listed here maps to Internal.
        Assert.Equal(ErrorCode.Internal, ErrorMapper.Map(new WiaException(0x8000_4005)).Code);
        Assert.Equal(ErrorCode.NeedsSetup, ErrorMapper.Map(new InvalidOperationException("the worker is gone")).Code);
        // Describe joins the outer type and message with the inner type and its code as eight
        // uppercase hex digits.
        Assert.Equal("ScanDriverUnknownException: x (WiaException 0x80210002)",
            ErrorMapper.Describe(new ScanDriverUnknownException("x", new WiaException(0x8021_0002))));
    }

    [Fact]
    public void FakeOptionsRefuseUnknownValues()
    {
        string[] names = ["ZALRIRIX_FAKE_FEEDER", "ZALRIRIX_FAKE_FAIL", "ZALRIRIX_FAKE_DUPLEX", "ZALRIRIX_FAKE_SHEETS"];
        try
        {
            Environment.SetEnvironmentVariable("ZALRIRIX_FAKE_FAIL", "protocol_timeout");
            Environment.SetEnvironmentVariable("ZALRIRIX_FAKE_SHEETS", "5");
            var options = FakeOptions.FromEnvironment();
            // Fail is read from its snake_case name, and an unset duplex variable reads as false.
            Assert.Equal((ErrorCode.ProtocolTimeout, 5, false), (options.Fail, options.Sheets, options.Duplex));
            Assert.True(FakeOptions.ForDemo().Duplex);
            // Each bad value is set alone and cleared again, so every Throws checks exactly one
            // variable.
            foreach (var (name, value) in new[] { ("ZALRIRIX_FAKE_FEEDER", "full"), ("ZALRIRIX_FAKE_DUPLEX", "on"), ("ZALRIRIX_FAKE_SHEETS", "-1") })
            {
                Environment.SetEnvironmentVariable(name, value);
                Assert.Throws<ArgumentException>(FakeOptions.FromEnvironment);
                Environment.SetEnvironmentVariable(name, null);
            }
        }
        finally
        {
            // Environment variables are process-wide, so clearing them here keeps other tests from
            // inheriting them.
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void TextLayerTurnsALineBack()
    {
        var words = new[] { new WordOnPage("Rechnung", 100, 100, 80, 20), new WordOnPage("gültig", 200, 100, 60, 24) };
        var flat = TextLayer.Place([new LineOnPage(words)], 2, 2, 1000, 1000, "de-DE");
        // At scale 2 the word box (100,100,80,20) doubles to (200,200,160,40), and "de-DE" becomes
        // the code "deu".
        Assert.Equal((200, 200, 160, 40), flat.Words[0].Bounds);
        Assert.Equal("deu", flat.Words[0].LanguageCode);
        // Line text joins its words with one space.
        Assert.Equal("Rechnung gültig", flat.Lines[0].Text);
        var turned = TextLayer.Place([new LineOnPage(words, 90)], 1, 1, 1000, 1000, "ja");
        // On a 1000 by 1000 page, a line turned 90 degrees moves the box (100,100,80,20) to
        // (850,130) and keeps its 80 by 20 size.
        Assert.Equal((850, 130, 80, 20), turned.Words[0].Bounds);
        Assert.Equal("jpn", turned.Words[0].LanguageCode);
    }

    [Fact]
    public void PageTurnerReadsTheTurnFromTheName()
    {
        // A name with no rN token gives a turn of 0.
        Assert.Equal((Path.Combine("s", "001.jpg"), 0), PageTurner.Side(Path.Combine("s", "001.jpg")));
        Assert.Equal((Path.Combine("s", "001.jpg"), 270), PageTurner.Side(Path.Combine("s", "001.r270.jpg")));
        // Only the last rN token is stripped and read, so an earlier ".r90" stays part of the
        // name.
        Assert.Equal((Path.Combine("s", "001.r90.jpg"), 90), PageTurner.Side(Path.Combine("s", "001.r90.r90.jpg")));
    }
}
