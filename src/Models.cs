using System.Text.Json.Serialization;

namespace ZentaRio.Bridge;

/// <summary>
/// The LowerEnum converters ProtocolJson registers write each member's camel-case name as the wire
/// string, so renaming a member changes the protocol. The lowercase names are what clients send and receive.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Transport>))]
public enum Transport { WIA, TWAIN, SANE, ESCL }

[JsonConverter(typeof(JsonStringEnumConverter<Source>))]
public enum Source { Auto, Flatbed, Feeder }

[JsonConverter(typeof(JsonStringEnumConverter<Preset>))]
public enum Preset { Single, Batch }

[JsonConverter(typeof(JsonStringEnumConverter<ColorMode>))]
public enum ColorMode { Color, Gray, Bw }

[JsonConverter(typeof(JsonStringEnumConverter<FeederState>))]
public enum FeederState { Empty, Loaded, Unknown, Jam }

[JsonConverter(typeof(JsonStringEnumConverter<ExportFormat>))]
public enum ExportFormat { Pdf, Jpg, Png, Tiff }

/// <summary>
/// Unlike Source, this has no auto, because a result reports the source that was actually used.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ResolvedSource>))]
public enum ResolvedSource { Flatbed, Feeder }

/// <summary>How a device is reached.</summary>
public enum Connection { Network, Usb }

/// <summary>
/// Why a request failed; on the wire in screaming snake case (<c>NO_DEVICE</c>) through ScreamingEnum.
/// </summary>
public enum ErrorCode
{
    Internal, DeviceBusy, NoDevice, PaperJam, FeederEmpty, NeedsSetup, Cancelled, NoPages, SaveFailed,
    MailUnavailable, ProtocolTimeout
}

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
