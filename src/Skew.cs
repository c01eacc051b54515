using NAPS2.Images;

namespace ZentaRio.Bridge;

/// <summary>
///   How far a page leans off square, in degrees, or nothing at all when the
///   question isn't answerable.
/// </summary>
/// <remarks>
///   No edge needs to be there to find the lie.  The dark marks on the page are counted into
///   rows and columns at each trial turn, and the turn whose counts come out most uneven is the
///   one that lines the writing up with the paper.  A page with no clear answer comes back with
///   no answer at all, never a spin that merely sounded convincing.
/// </remarks>
public static class Skew
{
    /// <summary>
    ///   A lean beyond this is not reported - the page is left as it is.
    /// </summary>
    public const double MaxDegrees = 7.0;

    // Turns are tried out to eight degrees either way, in coarse steps first and then in finer
    // ones around the best of them.
    private const double SearchDegrees = 8.0;
    /// <summary>
    /// Thirty-three coarse turns from -8 to +8, then twenty-one fine ones spanning one coarse step
    /// either side of the best.
    /// </summary>
    private const double CoarseStep    = 0.5;
    private const double FineStep      = 0.05;

    // The most uneven turn has to stand this far above the median of all turns tried before
    // anything is said about the page at all.
    private const double StandsOut = 1.6;
    // The longest line at the chosen turn has to cover this share of the page's span.
    private const double LongLine = 0.3;
    // The spike has to come alone: the page isn't believed when another peak, at least this far
    // away, answers almost as well (see HasARival).
    private const double RivalApartDegrees = 1.5;
    /// <summary>
    /// A rival must rise at least 30% as far above the median as the best turn does; with
    /// 0.5-degree steps, 1.5 degrees apart means three indices away.
    /// </summary>
    private const double Rival = 0.3;

    // A page with fewer dark marks than this inside its border simply isn't questioned.
    private const int FewestMarks = 300;

    // Past this many marks only every few are counted.
    private const int MostMarks = 40_000;
    /// <summary>
    /// Marks this close to the edge are ignored, so the scan's own border and shadow don't count as
    /// writing.
    /// </summary>
    private const double BorderMm = 4.0;

    /// <summary>The page's lean; <c>null</c> when the page set square to its own box.</summary>
    public static double? AngleOf(PageGrid page)
    {
        // No paper brightness to compare against means no mark can be told from paper.
        if (page.Paper() is not { } paperBrightness) return null;

        // A mark must be darker than paper by twice a margin of at least 8: paper at 240 gives a
        // margin of 13 and a limit of 214.
        int paperLimit = paperBrightness - 2 * Math.Max(8, paperBrightness / 18);
        int border     = (int)Math.Ceiling(BorderMm / page.CellMm);
        var marks = new List<(float X, float Y)>();
        for (int y = border; y < page.Height - border; y++)
        for (int x = border; x < page.Width - border; x++)
        {
            if (page.Cells[y * page.Width + x] < paperLimit)
                marks.Add((x, y));
        }
        // Too few marks make every turn look alike, so the median test below would mean nothing.
        if (marks.Count < FewestMarks) return null;

        // Every mark the page has, not a random sample of them - a sample reads different
        // numbers every time it is rerun.  A very large scan is counted every few marks
        // instead, which is the same page counted slightly more roughly.
        int step = marks.Count / MostMarks + 1;
        // Each bin is one cell wide; twice the width plus height, offset by half, holds any turned
        // coordinate within eight degrees without going below zero or past the end.
        int[] rows    = new int[2 * (page.Width + page.Height)];
        int[] columns = new int[rows.Length];

        var turns = new List<double>();
        for (double turn = -SearchDegrees; turn <= SearchDegrees + 1e-9; turn += CoarseStep)
            turns.Add(turn);
        // The two arrays are reused by every call, so each Counts must be read out before the next
        // Count call clears them.
        var tried = turns.Select(angle => Count(marks, step, angle, rows, columns)).ToArray();

        // Whether the lines run across the page or down it is decided once, from the page:
        // whichever direction stands out more over all the turns tried.
        bool down = StandsOutBy(tried.Select(counts => counts.Unevenness(down: true)).ToArray()) >
                    StandsOutBy(tried.Select(counts => counts.Unevenness(down: false)).ToArray());
        double[] unevenness = tried.Select(counts => counts.Unevenness(down)).ToArray();

        // No turn standing out from the rest means the page has nothing worth asking about.
        if (StandsOutBy(unevenness) < StandsOut) return null;

        // The first of any equal maxima wins, so the result does not depend on tie order.
        int best = Array.IndexOf(unevenness, unevenness.Max());
        // A peak at either end may only be the slope of a larger one outside the range.
        if (best == 0 || best == turns.Count - 1)
        {
            // Its best turn runs off the end of the range asked about, which means the true
            // best turn is somewhere that range never looked - no answer rather than a wrong one.
            return null;
        }

        // Another turn, well apart from the best, peaking almost as high leaves the lean
        // unsettled.
        if (HasARival(unevenness, best)) return null;

        double angle = turns[best];
        var refined = tried[best];
        // The best coarse result is the start, and a fine turn takes over only when strictly more
        // uneven, so on a tie the earlier turn is kept.
        for (double fine = turns[best] - CoarseStep; fine <= turns[best] + CoarseStep + 1e-9; fine += FineStep)
        {
            var counts = Count(marks, step, fine, rows, columns);
            if (!(counts.Unevenness(down) <= refined.Unevenness(down)))
            {
                refined = counts;
                angle = fine;
            }
        }

        // A turn whose longest line is short has nothing to line up against, however evenly
        // it ends up falling.
        if (!down && refined.LongestAcross * step < LongLine * page.Width) return null;
        // Longest counts come from sampled marks, so they are scaled back by step before being
        // compared with the page's span.
        if (down && refined.LongestDown * step < LongLine * page.Height) return null;
        // The fine search can reach 8.5 degrees, past the coarse range, so the limit is checked
        // again here.
        if (Math.Abs(angle) > MaxDegrees) return null;
        // Rounded to hundredths so reruns on the same page report the same value.
        return Math.Round(angle, 2);

        static double StandsOutBy(double[] unevenness) =>
            unevenness.Max() / Math.Max(Median(unevenness), 1e-9);

        static bool HasARival(double[] unevenness, int best)
        {
            double baseline = Median(unevenness);
            double spike = unevenness[best] - baseline;
            int apart = (int)Math.Round(RivalApartDegrees / CoarseStep);
            // An end index counts as a peak when it is at least as high as its only neighbour.
            bool PeaksAt(int index) => (index == 0 || unevenness[index] >= unevenness[index - 1]) &&
                                       (index == unevenness.Length - 1 || unevenness[index] >= unevenness[index + 1]);
            for (int index = 0; index < unevenness.Length; index++)
            {
                if (Math.Abs(index - best) >= apart && unevenness[index] - baseline >= Rival * spike && PeaksAt(index))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    ///   The two measures of evenness every question asks about, from one turn
    ///   of the page - counted once so both a finer answer at the end and the
    ///   rival test look at the same page the same way.
    /// </summary>
    private readonly record struct Counts(double Across, double Down, int LongestAcross, int LongestDown)
    {
        public double Unevenness(bool down) => down ? Down : Across;
        public int Longest(bool down) => down ? LongestDown : LongestAcross;
    }

    private static Counts Count(List<(float X, float Y)> marks, int step, double degrees,
                                int[] rows, int[] columns)
    {
        float sin = (float)Math.Sin(degrees * Math.PI / 180);
        float cos = (float)Math.Cos(degrees * Math.PI / 180);
        // Shifting by half the array length keeps negative turned coordinates inside the array.
        float half = rows.Length / 2f;
        Array.Clear(rows);
        Array.Clear(columns);
        for (int index = 0; index < marks.Count; index += step)
        {
            var (x, y) = marks[index];
            // The float result is truncated toward zero; with the offset it is always positive, so
            // this acts as flooring.
            rows[(int)(y * cos - x * sin + half)]++;
            columns[(int)(x * cos + y * sin + half)]++;
        }
        long across = 0, down = 0;
        int longestAcross = 0, longestDown = 0;
        foreach (int count in rows)
        {
            // Summing squared counts rewards bins where marks pile up: lines that run along a bin
            // make the sum large. It is held in long so that squares of large counts cannot
            // overflow.
            across += (long)count * count;
            longestAcross = Math.Max(longestAcross, count);
        }
        foreach (int count in columns)
        {
            down += (long)count * count;
            longestDown = Math.Max(longestDown, count);
        }
        return new Counts(across, down, longestAcross, longestDown);
    }

    /// <summary>
    ///   The middle value - the upper of the two middle ones for an even count.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        double[] sorted = values.Order().ToArray();
        // With no values the index is out of range; callers always pass the 33 coarse results.
        return sorted[sorted.Length / 2];
    }
}
