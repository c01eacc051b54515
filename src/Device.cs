using System.Text.Json.Serialization;

namespace ZentaRio.Bridge;

/// <summary>A device that can be scanned with.</summary>
public sealed record Device(
    string  Id,
    string  Name,
    Connection Connection,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsDefault = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Key = null);
