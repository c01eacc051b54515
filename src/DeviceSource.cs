namespace ZentaRio.Bridge;

/// <summary>
/// Where devices are discovered from: a named source with its transport,
/// the time its search may take, and the search that finds its devices.
/// </summary>
public sealed record DeviceSource(
    string Name,
    Transport Transport,
    TimeSpan Timeout,
    Func<CancellationToken, Task<IReadOnlyList<RawDevice>>> Find);
