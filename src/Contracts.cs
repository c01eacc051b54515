/*
 * Defines the JSON shapes of bridge messages: a request with an id, a command name and optional
 * raw arguments, and replies and events that carry that id back. Each reply and event record
 * orders its properties so the id is written first, then a fixed ok flag or event name, then the
 * payload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZentaRio.Bridge;

public sealed record ExportResult(string Path, long Bytes);

public sealed record PageArgs(string Path);
public sealed record PageResult(string Path);
public sealed record Empty();

public sealed record ErrorInfo(ErrorCode Code, string Detail);

public sealed class BridgeException : Exception
{
	public ErrorCode Code { get; }

	/// <summary>
	/// The detail text becomes the exception message.
	/// </summary>
	public BridgeException(ErrorCode code, string detail) : base(detail) => Code = code;
}

/// <summary>
/// Args is kept as an unparsed JsonElement and is null when absent.
/// </summary>
public sealed record Request(int Id, string Cmd, JsonElement? Args = null);

public sealed record OkResponse<T>([property: JsonPropertyOrder(0)] int Id, [property: JsonPropertyOrder(2)] T Data)
{
	[JsonPropertyOrder(1)]
	public bool Ok => true;
}

public sealed record ErrorResponse([property: JsonPropertyOrder(0)] int Id, [property: JsonPropertyOrder(2)] ErrorInfo Error)
{
	[JsonPropertyOrder(1)]
	public bool Ok => false;
}

/// <summary>
/// Blank is left out of the output while it holds its default of false.
/// </summary>
public sealed record PageEvent([property: JsonPropertyOrder(0)] int Id, [property: JsonPropertyOrder(2)] int Index, [property: JsonPropertyOrder(3)] string Path, [property: JsonPropertyOrder(4)][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Blank = false)
{
	[JsonPropertyOrder(1)]
	public string Event => "page";
}

public sealed record ProgressEvent([property: JsonPropertyOrder(0)] int Id, [property: JsonPropertyOrder(2)] int Done, [property: JsonPropertyOrder(3)] int Total)
{
	[JsonPropertyOrder(1)]
	public string Event => "progress";
}
