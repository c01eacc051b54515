using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaRio.Bridge
{
    // ---------------------------------------------------------------------
    // JSON source context (AOT-safe; every wire type is registered here)
    // ---------------------------------------------------------------------
    /// <summary>
    /// The JSON used on the wire, known at build time so Native AOT does not need reflection.
    /// Members are written in camel case, enums in lower case and error codes in screaming case.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        WriteIndented = false,
        Converters = new[] {
            typeof(LowerEnum<Connection>), typeof(LowerEnum<FeederState>), typeof(LowerEnum<Source>), typeof(LowerEnum<ResolvedSource>),
            typeof(LowerEnum<Preset>), typeof(LowerEnum<ColorMode>), typeof(LowerEnum<ExportFormat>), typeof(ScreamingEnum<ErrorCode>),
        }
    )]
    [JsonSerializable(typeof(Request))]
    [JsonSerializable(typeof(Device))]
    [JsonSerializable(typeof(ListArgs))]
    [JsonSerializable(typeof(DeviceArgs))]
    [JsonSerializable(typeof(AddressArgs))]
    [JsonSerializable(typeof(ScanArgs))]
    [JsonSerializable(typeof(ExportArgs))]
    [JsonSerializable(typeof(PageArgs))]
    [JsonSerializable(typeof(ErrorResponse))]
    [JsonSerializable(typeof(PageEvent))]
    [JsonSerializable(typeof(ProgressEvent))]
    [JsonSerializable(typeof(MailReply))]
    [JsonSerializable(typeof(Dictionary<string, List<string>>))]
    [JsonSerializable(typeof(OkResponse<IReadOnlyList<Device>>))]
    [JsonSerializable(typeof(OkResponse<Device>))]
    [JsonSerializable(typeof(OkResponse<Capabilities>))]
    [JsonSerializable(typeof(OkResponse<DeviceStatus>))]
    [JsonSerializable(typeof(OkResponse<ScanResult>))]
    [JsonSerializable(typeof(OkResponse<ExportResult>))]
    [JsonSerializable(typeof(OkResponse<PageResult>))]
    [JsonSerializable(typeof(OkResponse<Empty>))]
    public sealed partial class ProtocolJson : JsonSerializerContext { }
}
