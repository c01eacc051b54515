namespace ZentaRio.Bridge;

/// <summary>
/// Picks where pages are taken from. Automatic takes the feeder when paper is loaded in it or it
/// is jammed, or when two sides are wanted from a machine that can turn sheets but cannot tell
/// what is in its feeder, and the glass otherwise. A jammed or empty feeder is refused.
/// </summary>
public static class SourceSelector
{
    public static ResolvedSource Resolve(Source requested, Capabilities caps, FeederState feeder, bool twoSided = false)
    {
        // A machine without a feeder always takes the glass, whatever was requested and even when
        // a feeder state is reported.
        if (!caps.Feeder) return ResolvedSource.Flatbed;
        var wantsFeeder = requested == Source.Feeder || (requested == Source.Auto && feeder is FeederState.Loaded or FeederState.Jam);
        // With an unknown feeder state, only a two-sided request on a machine that can turn sheets
        // sends Auto to the feeder.
        var pickFeeder = wantsFeeder || (requested == Source.Auto && twoSided && caps.Duplex && feeder == FeederState.Unknown);
        if (caps.Flatbed && !pickFeeder) return ResolvedSource.Flatbed;
        // This is reached only when the feeder was picked or there is no glass, so a jam or empty
        // feeder is refused here.
        switch (feeder)
        {
            case FeederState.Jam:
                throw new BridgeException(ErrorCode.PaperJam, "paper jam in the feeder");
            case FeederState.Empty:
                throw new BridgeException(ErrorCode.FeederEmpty, "the feeder is empty");
            default:
                return ResolvedSource.Feeder;
        }
    }

    /// <summary>
    /// Whether a request for two sides stays two-sided: only the feeder of a machine that can
    /// turn sheets takes both sides.
    /// </summary>
    public static bool TwoSided(bool requested, ResolvedSource source, Capabilities caps) =>
        requested && source == ResolvedSource.Feeder && caps.Duplex;
}
