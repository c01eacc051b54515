/*
 * Exercises Exporter and PageTurner on the simulator's sample pages, each test in its own
 * temporary folder that is deleted afterwards. PDF export is checked for page count, creator,
 * progress calls and a smaller file when shrunk. A searchable export is checked for the recognized
 * words in each page's content stream. Four quarter turns are checked to swap the sides and to
 * come back to the first name.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using ZentaRio.Bridge;

namespace ZentaRio.Bridge.Tests;

public class ExportTests
{
    /// <summary>
    /// Two sample pictures used by both PDF tests; the same paths go into each export.
    /// </summary>
    private static readonly string[] TwoPages = [FakeBackend.SamplePage("1"), FakeBackend.SamplePage("2")];

    [Fact]
    public async Task APdfHoldsAPageForEachPictureAndIsSmallerShrunk()
    {
        var folder = Directory.CreateTempSubdirectory("export-");
        try
        {
            var exporter = new Exporter(folder.FullName, TextWriter.Null);
            var written = new List<(int, int)>();
            // The progress callback is called once per page with the done count and the total, so
            // two pages give (1, 2) then (2, 2).
            var full = await exporter.ExportAsync(
                new ExportArgs(TwoPages, ExportFormat.Pdf, Path.Combine(folder.FullName, "full.pdf"), Shrink: false),
                CancellationToken.None, (done, total) => written.Add((done, total)));
            var shrunk = await exporter.ExportAsync(
                new ExportArgs(TwoPages, ExportFormat.Pdf, Path.Combine(folder.FullName, "shrunk.pdf"), Shrink: true),
                CancellationToken.None);

            using var document = PdfReader.Open(full.Path, PdfDocumentOpenMode.Import);
            Assert.Equal(2, document.PageCount);
            Assert.Equal("ZentaRio", document.Info.Creator);
            Assert.Equal([(1, 2), (2, 2)], written);
            using var smaller = PdfReader.Open(shrunk.Path, PdfDocumentOpenMode.Import);
            Assert.Equal(2, smaller.PageCount);
            Assert.True(shrunk.Bytes < full.Bytes, $"{shrunk.Bytes} bytes shrunk, {full.Bytes} not");
            // Only the scratch folder's files are gone; the work folder holds the two PDFs alone.
            Assert.Equal(["full.pdf", "shrunk.pdf"], folder.GetFileSystemInfos().Select(entry => entry.Name).Order());
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task ASearchableExportHoldsTheRecognizedWordsAsText()
    {
        var folder = Directory.CreateTempSubdirectory("export-");
        try
        {
            var recognizer = new Reader();
            // The third argument supplies the recognizer; handing back the same instance lets the
            // test read afterwards what it was given.
            var exporter = new Exporter(folder.FullName, TextWriter.Null, () => recognizer);
            var result = await exporter.ExportAsync(
                new ExportArgs(TwoPages, ExportFormat.Pdf, Path.Combine(folder.FullName, "text.pdf"), Shrink: false,
                    Searchable: true), CancellationToken.None);

            using var document = PdfReader.Open(result.Path, PdfDocumentOpenMode.Import);
            foreach (PdfPage page in document.Pages)
            {
                // The content stream is taken unfiltered and decoded as Latin-1, so the PDF text
                // operator "(word) Tj" can be found as plain text.
                var content = Encoding.Latin1.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
                Assert.Contains("(Rechnung) Tj", content);
                Assert.Contains("(2024) Tj", content);
            }
            // The pages were brought down to the largest side the recognizer reads.
            Assert.Equal(2, recognizer.Sides.Count);
            Assert.All(recognizer.Sides, side => Assert.Equal(Reader.Largest, side));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task APageTurnedAQuarterSwapsItsSidesAndComesBackAfterFourTurns()
    {
        var folder = Directory.CreateTempSubdirectory("turn-");
        try
        {
            var scanned = Path.Combine(folder.FullName, "001.jpg");
            File.Copy(FakeBackend.SamplePage("1"), scanned);
            var images = ImageContextFactory.Create();
            (int, int) Sides(string path)
            {
                using var image = images.Load(path);
                return (image.Width, image.Height);
            }
            var (width, height) = Sides(scanned);
            var turner = new PageTurner(TextWriter.Null);

            var path = scanned;
            var turns = new List<string>();
            for (var turn = 0; turn < 4; turn++)
                turns.Add(path = await turner.TurnAsync(path, CancellationToken.None));

            Assert.Equal(["001.r90.jpg", "001.r180.jpg", "001.r270.jpg", "001.jpg"], turns.Select(Path.GetFileName));
            // A quarter or three-quarter turn swaps width and height; a half turn keeps them.
            Assert.Equal((height, width), Sides(turns[0]));
            Assert.Equal((width, height), Sides(turns[1]));
            Assert.Equal((height, width), Sides(turns[2]));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    /// <summary>Reads the same two words on every page, noting the longer side of each picture it is given.</summary>
    private sealed class Reader : ITextRecognizer
    {
        public const int Largest = 800;
        public List<int> Sides { get; } = [];
        public string Language => "de-DE";
        public int LargestSide => Largest;

        public IReadOnlyList<LineOnPage> Read(byte[] gray, int width, int height, CancellationToken ct)
        {
            // The lock keeps the list whole should pages be read in parallel; the longer side
            // shows what size each picture was scaled to.
            lock (Sides) Sides.Add(Math.Max(width, height));
            // One line of the same two words at fixed boxes, whatever picture is passed in.
            return [new([new("Rechnung", 80, 100, 160, 20), new("2024", 260, 100, 70, 20)])];
        }
    }
}
