using System.Text.Json.Serialization;

namespace ZentaRio.Bridge;

/// <summary>
/// The JSON converter on each enum writes the member name as the wire string, so renaming a member
/// changes the protocol. The lowercase names are what clients send and receive.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DeviceType>))]
public enum DeviceType { WIA, TWAIN, SANE, ESCL }

[JsonConverter(typeof(JsonStringEnumConverter<Source>))]
public enum Source { auto, flatbed, feeder }

[JsonConverter(typeof(JsonStringEnumConverter<Preset>))]
public enum Preset { single, batch }

[JsonConverter(typeof(JsonStringEnumConverter<ColorMode>))]
public enum ColorMode { color, gray, bw }

[JsonConverter(typeof(JsonStringEnumConverter<FeederState>))]
public enum FeederState { empty, loaded, unknown }

[JsonConverter(typeof(JsonStringEnumConverter<ExportFormat>))]
public enum ExportFormat { Pdf, Jpeg, Png, Tiff }

/// <summary>
/// Unlike Source, this has no auto, because a result reports the source that was actually used.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ResolvedSource>))]
public enum ResolvedSource { flatbed, feeder }

public record Device(string id, string name, string address, DeviceType type);

public sealed record Capabilities(bool Flatbed, bool Feeder, bool Duplex);

public sealed record DeviceStatus(FeederState Feeder);

/// <summary>
/// A null Addresses list is allowed and is the default when the field is omitted.
/// </summary>
public sealed record ListArgs(IReadOnlyList<string>? Addresses = null);
public sealed record AddressArgs(string Address);
public sealed record DeviceArgs(string DeviceId);

public sealed record ScanArgs(
    string DeviceId,
    Source Source,
    Preset Preset,
    ColorMode Color,
    bool Duplex = false,
    bool Straighten = false,
    bool SkipBlank = false);

/// <summary>
/// BlankPages stays null unless blank pages are reported.
/// </summary>
public sealed record ScanResult(
    IReadOnlyList<string> Pages,
    ResolvedSource SourceUsed,
    FeederState FeederState,
    IReadOnlyList<string>? BlankPages = null);

public sealed record ExportArgs(
    IReadOnlyList<string> Pages,
    ExportFormat Format,
    string TargetPath,
    bool Shrink,
    bool Searchable = false);
