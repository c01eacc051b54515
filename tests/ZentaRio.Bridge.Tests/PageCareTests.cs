/*
 * Checks page care on scans: a two-sided feeder scan with straightening and blank skipping, and
 * the blank and skew detectors run on each sample picture.
 */
namespace ZentaRio.Bridge.Tests;

public class PageCareTests
{
    [Fact]
    public async Task ATwoSidedFeederScanStraightensTheCrookedFrontsAndLeavesTheBlankBacksOut()
    {
        var session = new ProtocolSession(new FakeOptions(Duplex: true, PageDelayMs: 1));
        var data = (await session.AskAsync(1, "scan", """{"deviceId":"fake-net","source":"feeder","preset":"batch","color":"color","duplex":true,"straighten":true,"skipBlank":true}"""))
            .GetProperty("data");
        string[] Names(string list) =>
            data.GetProperty(list).EnumerateArray().Select(page => Path.GetFileName(page.GetString()!)).ToArray();
        // Of the six sides, the second and sixth are blank and listed apart; the rest keep their
        // scan numbers.
        Assert.Equal(["001.jpg", "003.jpg", "004.jpg", "005.jpg"], Names("pages"));
        Assert.Equal(["002.jpg", "006.jpg"], Names("blankPages"));

        // Only the crooked fronts were turned, each with its scan kept beside it.
        var pages = data.GetProperty("pages").EnumerateArray().Select(page => page.GetString()!).ToArray();
        // Pages 1 and 5 have their as-scanned copy beside them; pages 3 and 4 were straight enough
        // and have none.
        Assert.Equal([true, false, false, true], pages.Select(page => File.Exists(PageCleaner.AsScanned(page))));
        var said = session.LogText;
        // The decimal separator follows the culture, so the pattern takes a point or a comma.
        Assert.Matches(@"scan 1: page 1 was crooked and is turned 2[.,]\d degrees to the left", said);
        Assert.Matches(@"scan 1: page 5 was crooked and is turned 2[.,]\d degrees to the right", said);
        Assert.Contains("scan 1: page 2 is blank and left out", said);
    }

    [Fact]
    public void OnlyTheBlankSampleIsBlankAndOnlyTheCrookedSamplesLean()
    {
        var images = ImageContextFactory.Create();
        var found = new[] { "1", "1-crooked", "2", "2-back", "3-crooked", "blank" }.ToDictionary(name => name, name =>
        {
            using var image = images.Load(FakeBackend.SamplePage(name));
            // PageGrid.Of may give null; every sample here is expected to give a grid.
            var grid = PageGrid.Of(image)!;
            return (Blank: BlankPage.IsBlank(grid), Lean: Skew.AngleOf(grid));
        });

        Assert.Equal(["blank"], found.Where(page => page.Value.Blank).Select(page => page.Key));
        // Turned 2.5 degrees one way and 2.2 the other when they were made.
        Assert.InRange(found["1-crooked"].Lean!.Value, 2.2, 2.8);
        Assert.InRange(found["3-crooked"].Lean!.Value, -2.5, -1.9);
        foreach (var square in new[] { "1", "2", "2-back" })
            Assert.True(Math.Abs(found[square].Lean ?? 0) < PageCleaner.StraightEnoughDegrees, square);
    }
}
