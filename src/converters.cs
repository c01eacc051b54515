using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaRio.Bridge;

/// <summary>
///   Reads and writes enum values as the camelCase strings the wire protocol uses
///   (<c>glass</c>, <c>useAvailable</c>) instead of the .NET member names.
/// </summary>
public sealed class LowerEnum<T> : JsonStringEnumConverter<T> where T : struct, Enum
{
    /// <summary>
    /// Numbers are refused, so only named values are accepted.
    /// </summary>
    public LowerEnum() : base(JsonNamingPolicy.CamelCase, allowIntegerValues: false) { }
}

/// <summary>Same, but for the screaming snake_case the API sends (<c>USE_AVAILABLE</c>).</summary>
public sealed class ScreamingEnum<T> : JsonStringEnumConverter<T> where T : struct, Enum
{
    public ScreamingEnum() : base(JsonNamingPolicy.SnakeCaseUpper, allowIntegerValues: false) { }
}
