using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace ZentaRio.Bridge.Tests;

/// <summary>
/// A Dispatcher joined as Program.cs joins it, fed request lines one at a time; its input stays open
/// until the test closes it, so running requests are not cut short by the end of the input.
/// </summary>
internal sealed class ProtocolSession
{
    private readonly BlockingCollection<string> _input = new();
    private readonly LineWriter _output = new();
    private readonly Task<int> _run;

    /// <param name="options">The simulated scanner's options, where no other backend is given.</param>
    /// <param name="backend">The backend over the session's log; by default the simulated scanner.</param>
    public ProtocolSession(FakeOptions? options = null, TimeSpan? progressAfter = null, Func<TextWriter, IScanBackend>? backend = null)
    {
        Directory.CreateDirectory(SessionDir);
        Log = TextWriter.Synchronized(_written);
        var scanner = backend?.Invoke(Log) ?? new FakeBackend(options ?? new FakeOptions(PageDelayMs: 20), Log);
        var dispatcher = new Dispatcher(scanner, new QueueReader(_input), _output, Log, SessionDir, null, progressAfter);
        _run = Task.Run(dispatcher.RunAsync);
    }

    public string SessionDir { get; } = Path.Combine(Path.GetTempPath(), "bridge-test-" + Guid.NewGuid().ToString("N"));

    private readonly StringWriter _written = new();

    public TextWriter Log { get; }

    /// <summary>What was logged so far; the synchronized writer locks on itself.</summary>
    public string LogText { get { lock (Log) return _written.ToString(); } }

    public void Send(string line) => _input.Add(line);

    /// <summary>Sends a request and waits for its answer.</summary>
    public Task<JsonElement> AskAsync(int id, string cmd, string? args = null)
    {
        Send(args is null ? $$"""{"id":{{id}},"cmd":"{{cmd}}"}""" : $$"""{"id":{{id}},"cmd":"{{cmd}}","args":{{args}}}""");
        return AnswerAsync(id);
    }

    /// <summary>The answer (not an event) to the request of this id.</summary>
    public async Task<JsonElement> AnswerAsync(int id)
    {
        for (var waited = 0; waited < 30_000; waited += 10)
        {
            if (Lines().FirstOrDefault(line => line.GetProperty("id").GetInt32() == id && line.TryGetProperty("ok", out _))
                is { ValueKind: JsonValueKind.Object } answer)
                return answer;
            await Task.Delay(10);
        }
        throw new TimeoutException($"no answer to request {id}");
    }

    public List<JsonElement> Events(int id, string name) =>
        Lines().Where(line => line.GetProperty("id").GetInt32() == id && line.TryGetProperty("event", out var kind) && kind.GetString() == name).ToList();

    public List<JsonElement> Lines() => _output.Lines().Select(line => JsonDocument.Parse(line).RootElement).ToList();

    /// <summary>Closes the input and gives the program's exit code.</summary>
    public Task<int> CloseAsync()
    {
        _input.CompleteAdding();
        return _run;
    }

    private sealed class QueueReader(BlockingCollection<string> lines) : TextReader
    {
        public override string? ReadLine() => lines.TryTake(out var line, Timeout.Infinite) ? line : null;
    }

    private sealed class LineWriter : TextWriter
    {
        private readonly StringBuilder _text = new();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value) { lock (_text) _text.Append(value); }

        public override void Write(string? value) { lock (_text) _text.Append(value); }

        public List<string> Lines()
        {
            lock (_text)
                return _text.ToString().Split('\n').SkipLast(1).ToList();
        }
    }
}
