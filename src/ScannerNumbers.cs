namespace ZentaRio.Bridge;

using System.Text.Json;

/// <summary>
/// The number each scanner of the same name was given, kept in a file so it stays the same
/// between runs. A file that cannot be read makes the numbering start again.
/// </summary>
public sealed class ScannerNumbers
{
    /// <summary>
    /// The file sits in the folder given to In; Save writes it there and In reads it back, so the
    /// numbers outlast a run.
    /// </summary>
    const string FileName = "scanner-numbers.json";
    readonly string? _path;
    readonly TextWriter _log;
    readonly Dictionary<string, List<string>> _keysByName;
    readonly Lock _gate = new();
    bool _changed;

    private ScannerNumbers(string? path, TextWriter log, Dictionary<string, List<string>> keysByName)
    {
        _path = path;
        _log = log;
        // Copying with a case-blind comparer makes names that differ only in case share one list,
        // whatever comparer the read file had.
        _keysByName = new(keysByName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A numbering that reaches no disk.</summary>
    public static ScannerNumbers InMemory() => new(null, TextWriter.Null, []);

    public static ScannerNumbers In(string folder, TextWriter log)
    {
        var path = Path.Combine(folder, FileName);
        try
        {
            // A file holding a null list or a null key is treated as unreadable, and the numbering
            // starts again empty.
            if (File.Exists(path) && JsonSerializer.Deserialize(File.ReadAllText(path), ProtocolJson.Default.DictionaryStringListString) is { } kept &&
                kept.Values.All(keys => keys is not null && keys.All(key => key is not null)))
                return new(path, log, kept);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            log.WriteLine($"the numbers of the scanners cannot be read, they start again: {ErrorMapper.Describe(ex)}");
        }
        return new(path, log, []);
    }

    /// <summary>The number this key has been given for the name, or the next free one.</summary>
    public int NumberOf(string name, string key)
    {
        lock (_gate)
        {
            if (!_keysByName.TryGetValue(name, out var keys))
                _keysByName[name] = keys = [];
            // A key's number is its place in the list plus one, so the first scanner of a name
            // gets 1 and the third gets 3; keys never leave the list, so a number never moves.
            if (keys.FindIndex(known => string.Equals(known, key, StringComparison.OrdinalIgnoreCase)) is var found and >= 0)
                return found + 1;
            keys.Add(key);
            // Only a new key marks the numbers as changed, so asking again for a known key leaves
            // Save with nothing to write.
            _changed = true;
            return keys.Count;
        }
    }

    /// <summary>How many scanners of this name have been numbered.</summary>
    public int Taken(string name)
    {
        lock (_gate) return _keysByName.TryGetValue(name, out var keys) ? keys.Count : 0;
    }

    /// <summary>Writes the numbers to a staging file that replaces the old one, or nothing when nothing changed.</summary>
    public void Save()
    {
        lock (_gate)
        {
            if (!_changed || _path is null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Writing whole to a staging file first, then moving it over, means the file is
                // never left half written.
                var staging = _path + ".tmp";
                File.WriteAllText(staging, JsonSerializer.Serialize(_keysByName, ProtocolJson.Default.DictionaryStringListString));
                File.Move(staging, _path, overwrite: true);
                // On failure the flag stays set, so a later Save tries again.
                _changed = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.WriteLine($"the numbers of the scanners cannot be written: {ErrorMapper.Describe(ex)}");
            }
        }
    }
}
