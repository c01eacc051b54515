namespace ZentaRio.Bridge;

/// <summary>
///   What a job asks done to the pages it brings in - straightening their lean and leaving a
///   two-sided document's blank leaves out.
/// </summary>
public sealed record PageCare(bool Straighten, bool LeaveOutBlank)
{
    /// <summary>
    /// When false, no file is read at all.
    /// </summary>
    public bool Any => Straighten || LeaveOutBlank;

    /// <summary>
    ///   The care a job's own answers ask for, given what actually ran.
    /// </summary>
    /// <remarks>
    ///   Straightening runs only on feeder scans, or where the driver picks the source itself.
    ///   Blank pages are left out only of two-sided scans.
    /// </remarks>
    public static PageCare For(ScanArgs args, ResolvedSource source, bool twoSided,
                               bool driverPicksSource = false)
        => new(Straighten:    args.Straighten && (source == ResolvedSource.Feeder || driverPicksSource),
               LeaveOutBlank: args.SkipBlank && twoSided);

    /// <summary>
    /// Both asks are false.
    /// </summary>
    public static readonly PageCare None = new(default, default);
}
