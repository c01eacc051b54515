using System;
using System.Collections.Generic;
using System.Linq;

namespace ZentaRio.Bridge;

/// A scan reduced to a grid of cell tones, read by <see cref="BlankPage" />.
public sealed record PageGrid(byte[] Cells, int Width, int Height, double CellMm)
{
    // A cell is about a hundredth of an inch square. Its tone is the mean,
    // over its pixels, of each pixel's darkest colour channel.
    private const double CellsPerInch = 100d;

    // A scan with an implausible resolution, or one wider than any sheet
    // at its stated resolution, is taken to be A4 wide.
    private const double A4WidthInches = 8.27;
    private const double WidestSheetInches = 12.5;

    /// The scan's grid, or nothing for one too small to tell marks apart.
    public static PageGrid? Of(NAPS2.Images.IMemoryImage image)
    {
        var resolution = image.HorizontalResolution;
        // A 2480-pixel-wide scan with an out-of-range resolution is read as 2480 / 8.27, about 300
        // dpi.
        var dpi = resolution >= 50 && resolution <= 4800 &&
            image.Width / resolution <= WidestSheetInches
            ? resolution
            : image.Width / A4WidthInches;
        // Pixels per cell side, never below 1. At 300 dpi this is 3, so each cell averages 9
        // pixels; at 100 dpi or less each cell is a single pixel.
        var cell = Math.Max(1, (int)Math.Round(dpi / CellsPerInch));
        var width = image.Width / cell;
        var height = image.Height / cell;
        if (width < 32 || height < 32) return null;
        using var data = image.Lock(NAPS2.Images.LockMode.ReadOnly, out var raw);
        var perPixel = raw.bytesPerPixel;
        // Only whole-byte grey, RGB or RGBA pixels are read. Any other layout gives no grid, just
        // as a scan that is too small does.
        if (raw.bitsPerPixel != perPixel * 8 || perPixel is not (1 or 3 or 4)) return null;
        var cells = new byte[width * height];
        var row = new byte[raw.stride];
        var sum = new int[width];
        var red = raw.rOff;
        var green = raw.gOff;
        var blue = raw.bOff;
        var inCell = cell * cell;
        for (var cellRow = 0; cellRow < height; cellRow++)
        {
            // Sums are built up over the cell's pixel lines and must start from zero for each new
            // row of cells.
            Array.Clear(sum);
            for (var line = 0; line < cell; line++)
            {
                var y = cellRow * cell + line;
                System.Runtime.InteropServices.Marshal.Copy(
                    raw.safePtr + (raw.invertY ? raw.h - 1 - y : y) * raw.stride,
                    row, 0, row.Length);
                var start = 0;
                for (var column = 0; column < width; column++)
                {
                    var darkest = 0;
                    for (var x = start; x < start + cell * perPixel; x += perPixel)
                        darkest += perPixel == 1
                            ? row[x]
                            : Math.Min(row[x + red], Math.Min(row[x + green], row[x + blue]));
                    // Pixels beyond width × cell on a line, and lines beyond height × cell, are
                    // never read. The right and bottom remainders are dropped.
                    start += cell * perPixel;
                    sum[column] += darkest;
                }
            }
            var rowStart = cellRow * width;
            for (var column = 0; column < width; column++)
            {
                // Integer division rounds the mean tone down.
                var light = sum[column] / inCell;
                // Tones are turned so that higher always means lighter, whichever colour space the
                // scan uses.
                cells[rowStart + column] = (byte)(raw.invertColorSpace ? 255 - light : light);
            }
        }
        // Cell size in millimetres, taken from the dpi actually used. At 300 dpi with 3-pixel
        // cells this is 25.4 × 3 / 300 = 0.254 mm, and every millimetre limit below is divided by
        // it.
        return new PageGrid(cells, width, height, 25.4 * cell / dpi);
    }

    /// The tone that more than half of the cells reach or fall below - the
    /// paper's, as the scan is mostly paper - or nothing where that tone
    /// is too dark to be paper.
    public int? Paper()
    {
        var counts = new int[256];
        foreach (var cell in Cells) counts[cell]++;
        var half = Cells.Length / 2;
        for (int tone = 0, seen = 0; tone < 256; tone++)
        {
            seen += counts[tone];
            // This is the median tone. If it is below 128 the page is mostly dark, so it has no
            // paper tone and is not blank.
            if (seen > half) return tone >= 128 ? tone : null;
        }
        return null;
    }
}

/// Whether a scan's page is empty apart from dust specks and the pairs of
/// punched holes along an edge.
public static class BlankPage
{
    // How far below the paper's tone a cell must read to count as dark:
    // an eighteenth of the paper's tone, and at least 8 levels.
    private const int PaperPerMarkStep = 18;

    // A speck: of at most three cells, and no wider or higher than this.
    private const double SpeckMm = 0.8;
    private const int SpeckCells = 3;

    // This many specks within neighbouring patches make a mark.
    private const int SpecksInPatch = 5;
    private const double PatchMm = 8d;

    // More specks than a blank page holds.
    private const int TooManySpecks = 80;

    // The band along the page's edges.
    private const double EdgeMm = 15d;

    // A punched hole's size, how far out of round it may be, and how far
    // its centre lies from the nearest edge.
    private const double HoleMinMm = 3.5;
    private const double HoleMaxMm = 9d;
    private const double HoleOutOfRoundMm = 2.5;
    private const double HoleFromEdgeMinMm = 5d;
    private const double HoleFromEdgeMaxMm = 20d;

    // Two holes of a pair lie this far apart, within this slack.
    private const double HolePairMm = 80d;
    private const double HolePairSlackMm = 4d;

    public static bool IsBlank(PageGrid page)
    {
        if (page.Paper() is not { } paper) return false;
        // For paper at 240 the step is max(8, 13) = 13, so cells below 227 are dark. For paper at
        // 130 the step is max(8, 7) = 8.
        var darkest = paper - Math.Max(8, paper / PaperPerMarkStep);
        // At 0.254 mm cells, 15 mm rounds up to 60 cells.
        var edge = (int)Math.Ceiling(EdgeMm / page.CellMm);
        var groups = Groups(page, darkest, edge);
        var specks = new List<Group>();
        var marks = new List<Group>();
        foreach (var group in groups)
        {
            // A group touching the border and kept within the edge band is
            // the scan's edge, unless it encloses lighter cells.
            if (group.AtBorder && !group.Inside &&
                !HasLightInside(page, group, Math.Min(darkest, (group.Tone + paper) / 2), edge))
                continue;
            var small = group.Cells <= SpeckCells &&
                Math.Max(group.Wide, group.High) * page.CellMm <= SpeckMm;
            (small ? specks : marks).Add(group);
        }
        var holes = Holes(marks, page);
        // Marks may only be punched holes: any other mark means the page
        // is not blank.
        if (marks.Count > 0 && marks.Count > holes.Count) return false;
        if (specks.Count > TooManySpecks) return false;
        // Scattered specks pass, but five or more within a 2×2 block of patches make a mark.
        return !LieCloseTogether(specks, page);
    }

    private sealed record Group(
        int Cells, int Left, int Top, int Right, int Bottom,
        bool AtBorder, bool Inside, int Tone)
    {
        public int Wide => Right - Left + 1;
        public int High => Bottom - Top + 1;
        /// <summary>
        /// This is the midpoint of the cells' outer edges, in cell units. Cells 10 to 13 give 12,
        /// not 11.5.
        /// </summary>
        public double CentreX => (Left + Right + 1) / 2d;
        public double CentreY => (Top + Bottom + 1) / 2d;
    }

    private static List<Group> Groups(PageGrid page, int darkest, int edge)
    {
        var width = page.Width;
        var height = page.Height;
        var cells = page.Cells;
        var seen = new bool[cells.Length];
        var open = new Stack<int>();
        var groups = new List<Group>();
        for (var start = 0; start < cells.Length; start++)
        {
            // Each dark cell joins exactly one group. The seen flag stops it from being counted
            // again.
            if (seen[start] || cells[start] >= darkest) continue;
            var count = 0;
            var left = width;
            var top = height;
            var right = -1;
            var bottom = -1;
            var border = false;
            var inside = false;
            // The group's mean tone.
            long tone = 0;
            seen[start] = true;
            open.Push(start);
            while (open.Count > 0)
            {
                var at = open.Pop();
                var x = at % width;
                var y = at / width;
                count++;
                tone += cells[at];
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
                border |= x == 0 || y == 0 || x == width - 1 || y == height - 1;
                inside |= x >= edge && y >= edge && x < width - edge && y < height - edge;
                // Neighbours include diagonals, so marks that touch only at corners form one
                // group.
                for (var yy = Math.Max(0, y - 1); yy <= Math.Min(height - 1, y + 1); yy++)
                {
                    for (var xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++)
                    {
                        var neighbour = yy * width + xx;
                        if (!seen[neighbour] && cells[neighbour] < darkest)
                        {
                            seen[neighbour] = true;
                            open.Push(neighbour);
                        }
                    }
                }
            }
            // The mean tone is truncated toward zero.
            groups.Add(new Group(
                count, left, top, right, bottom, border, inside, (int)(tone / count)));
        }
        return groups;
    }

    private static List<Group> Holes(List<Group> marks, PageGrid page)
    {
        // Of a hole's size, near enough round, and with its centre within
        // the hole's distance of the nearest edge.
        var shaped = new List<(Group One, int Side, double Offset, double Centre)>();
        foreach (var one in marks)
        {
            var wide = one.Wide * page.CellMm;
            var high = one.High * page.CellMm;
            if (wide < HoleMinMm || wide > HoleMaxMm ||
                high < HoleMinMm || high > HoleMaxMm ||
                Math.Abs(wide - high) > HoleOutOfRoundMm)
                continue;
            double across = one.CentreX * page.CellMm, down = one.CentreY * page.CellMm;
            var sides = new[]
            {
                across,
                page.Width * page.CellMm - across,
                down,
                page.Height * page.CellMm - down,
            };
            // If two edges are equally near, the first in the order left, right, top, bottom is
            // chosen.
            var side = Array.IndexOf(sides, sides.Min());
            if (sides[side] < HoleFromEdgeMinMm || sides[side] > HoleFromEdgeMaxMm) continue;
            // For the left and right edges the pair's spacing is measured down the page. For the
            // top and bottom edges it is measured across.
            shaped.Add((one, side, sides[side], side < 2 ? down : across));
        }
        // A hole needs its partner: along the same edge, at the same
        // distance from it, and apart by the gap the pair is punched to.
        var holes = new List<Group>();
        // A pair is found from both of its holes, so each hole is added once. A hole that fits two
        // partners is still added only once.
        foreach (var one in shaped)
            if (shaped.Any(other =>
                    other.One != one.One && other.Side == one.Side &&
                        Math.Abs(Math.Abs(other.Centre - one.Centre) - HolePairMm) <= HolePairSlackMm &&
                        Math.Abs(other.Offset - one.Offset) <= HolePairSlackMm))
                holes.Add(one.One);
        return holes;
    }

    // Whether light cells, more than a speck of them, lie enclosed within
    // the group's bounds, clear of the page's border and of its inner area.
    private static bool HasLightInside(PageGrid page, Group group, int light, int edge)
    {
        var width = page.Width;
        var height = page.Height;
        var cells = page.Cells;
        var left = Math.Max(0, group.Left - 1);
        var top = Math.Max(0, group.Top - 1);
        // The scanned box is one cell wider than the group on every side, clipped to the page.
        // This lets light cells just outside the group be reached.
        var span = Math.Min(width - 1, group.Right + 1) - left + 1;
        var depth = Math.Min(height - 1, group.Bottom + 1) - top + 1;
        var seen = new bool[span * depth];
        var open = new Stack<(int, int)>();

        void Follow(int x, int y)
        {
            if (x < left || y < top || x >= left + span || y >= top + depth) return;
            if (seen[(y - top) * span + (x - left)] || cells[y * width + x] < light) return;
            seen[(y - top) * span + (x - left)] = true;
            open.Push((x, y));
        }

        for (var y0 = top; y0 < top + depth; y0++)
        {
            for (var x0 = left; x0 < left + span; x0++)
            {
                if (seen[(y0 - top) * span + (x0 - left)] || cells[y0 * width + x0] < light)
                    continue;
                var count = 0;
                var enclosed = true;
                seen[(y0 - top) * span + (x0 - left)] = true;
                open.Push((x0, y0));
                while (open.Count > 0)
                {
                    var (x, y) = open.Pop();
                    count++;
                    // A light region that reaches outside the group's own bounds is not enclosed.
                    var outside = x < group.Left || x > group.Right || y < group.Top || y > group.Bottom;
                    var border = x == 0 || y == 0 || x == width - 1 || y == height - 1;
                    var held = x >= edge && y >= edge && x < width - edge && y < height - edge;
                    enclosed &= !outside && !border && !held;
                    // Cells in the inner area end the fill there and already rule out enclosure.
                    // The fill does not spread into them.
                    if (held) continue;
                    Follow(x - 1, y);
                    Follow(x + 1, y);
                    Follow(x, y - 1);
                    Follow(x, y + 1);
                }
                // Enclosed light areas of three cells or fewer count as noise, not a hole in the
                // group.
                if (enclosed && count > SpeckCells) return true;
            }
        }
        return false;
    }

    // Whether enough specks crowd into a square of neighbouring patches to
    // make a mark rather than scattered dust.
    private static bool LieCloseTogether(List<Group> specks, PageGrid page)
    {
        // At 0.254 mm cells, an 8 mm patch is 31 cells.
        var patch = Math.Max(1, (int)Math.Round(PatchMm / page.CellMm));
        // The extra patch in each direction covers the partial patch at the right and bottom.
        var across = page.Width / patch + 1;
        var down = page.Height / patch + 1;
        var counts = new int[across * down];
        foreach (var speck in specks)
            counts[speck.Top / patch * across + speck.Left / patch]++;
        for (var row = 0; row < down; row++)
            for (var column = 0; column < across; column++)
            {
                // Each patch is counted with its right, lower and lower-right neighbours, so a
                // cluster split across patch lines is still found.
                int count = counts[row * across + column];
                if (column + 1 < across) count += counts[row * across + column + 1];
                if (row + 1 < down) count += counts[(row + 1) * across + column];
                if (column + 1 < across && row + 1 < down)
                    count += counts[(row + 1) * across + column + 1];
                if (count >= SpecksInPatch) return true;
            }
        return false;
    }
}
