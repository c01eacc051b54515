using System.Net;
using System.Text.RegularExpressions;

namespace ZentaRio.Bridge;

/// <summary>
/// Decides which devices to offer: eSCL first, WIA only for queues with no eSCL
/// twin, TWAIN only for drivers whose printer isn't listed yet. Split out so
/// the two-ids-one-printer decision isn't buried in timing and network I/O.
/// </summary>
public static partial class DeviceMerger
{
    private const int MinimumMakerLength = 2;
    private const int TwainNameLength = 32;
    private const int MinimumModelLength = 6;

    private static readonly HashSet<string> DriverWords = new()
    {
        "tw", "twain", "wia", "ds", "lan", "wlan", "wifi", "usb", "net", "network",
        "wsd", "series", "scanner", "driver",
    };

    public static IReadOnlyList<Device> Merge(
        IEnumerable<RawDevice> escl, IEnumerable<RawDevice> wia, ScannerNumbers? numbers = null) =>
        Merge(escl, wia, [], numbers);

    /// <summary>
    /// A printer listed on all three stacks is, to naps2, three unrelated
    /// devices. eSCL and WIA merge by the printer's name (the WIA name minus
    /// " LAN"); TWAIN merges by model name, allowing for its truncation at
    /// 32 characters.
    /// </summary>
    public static IReadOnlyList<Device> Merge(
        IEnumerable<RawDevice> escl, IEnumerable<RawDevice> wia, IEnumerable<RawDevice> twain,
        ScannerNumbers? numbers = null)
    {
        numbers ??= ScannerNumbers.InMemory();
        // Sorting by name and then key (or id) fixes the order in which keyless devices get their
        // numbers, so the same set of devices is numbered the same way on every run.
        List<RawDevice> esclDevices = Distinct(escl).OrderBy(device => WithoutAddress(device.Name), StringComparer.OrdinalIgnoreCase).ThenBy(device => device.Key ?? device.Id, StringComparer.OrdinalIgnoreCase).ToList();
        var numberOf = new Dictionary<RawDevice, int>(ReferenceEqualityComparer.Instance);
        foreach (RawDevice device in esclDevices.Where(device => device.Key != null))
        {
            // Devices with a key keep the number stored for that key, so a given printer keeps its
            // name across runs.
            numberOf[device] = numbers.NumberOf(WithoutAddress(device.Name), device.Key);
        }

        var taken = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (RawDevice device in esclDevices.Where(device => device.Key == null))
        {
            string name = WithoutAddress(device.Name);
            // Keyless devices count on from the numbers already taken for the name. For example,
            // if Taken returns 2, the first keyless device gets 3 and the next one 4.
            int number = taken.GetValueOrDefault(name, numbers.Taken(name)) + 1;
            numberOf[device] = taken[name] = number;
        }

        var devices = new List<Device>();
        var listedKeys = new HashSet<string>(); // Printers already offered by eSCL.

        foreach (RawDevice device in esclDevices)
        {
            string model = WithoutAddress(device.Name);
            int number = numberOf[device];
            // Number 1 shows the bare model name; later ones get a suffix such as "Model (2)".
            devices.Add(new Device("escl:" + device.Id, number == 1 ? model : $"{model} ({number})", Connection.Network, false, device.Key == null ? null : "escl:" + device.Key));
            // MatchKey drops bracketed text, so the address does not affect matching. An empty key
            // is never recorded, so unnamed devices never absorb a WIA device.
            string key = MatchKey(device.Name);
            if (key.Length > 0)
            {
                listedKeys.Add(key);
            }
        }

        var wiaDevices = Distinct(wia).ToList();
        foreach (RawDevice device in wiaDevices)
        {
            string key = MatchKey(WithoutLan(device.Name));
            // A WIA device with an empty key cannot be matched and is always offered.
            if (key.Length == 0 || !listedKeys.Contains(key))
            {
                devices.Add(new Device("wia:" + device.Id, device.Name, Connection.Usb, false));
            }
        }

        // This uses raw names of every eSCL and WIA device, including WIA devices that were
        // skipped, so a TWAIN driver also matches a hidden WIA twin.
        var namesListed = esclDevices.Concat(wiaDevices).Select(device => device.Name).ToList();
        List<string> modelKeysListed = namesListed.Select(ModelKey).Where(key => key.Length > 0).ToList();

        // A TWAIN driver whose printer is already listed by eSCL or WIA is
        // skipped; only the remaining drivers are offered.
        var namesOffered = devices.Select(device => device.Name).ToList();
        foreach (RawDevice device in Distinct(twain))
        {
            if (modelKeysListed.Any(other => IsTwainNameOf(device.Name, other)))
            {
                continue;
            }

            if (namesListed.Any(other => NamesEveryWordOf(device.Name, other)))
            {
                continue; // A listed scanner already names the driver's every word — this is its twin speaking.
            }

            if (IsDriverOfTheOnlyScannerOfItsMaker(device.Name, namesOffered))
            {
                continue;
            }

            devices.Add(new Device("twain:" + device.Id, device.Name, Connection.Usb, false));
        }

        return devices;
    }

    /// <summary>
    /// True when every model word of a listed name — long enough and holding
    /// a digit — also appears among the TWAIN name's model words.
    /// </summary>
    internal static bool NamesEveryWordOf(string twainName, string otherName)
    {
        string[] words = ModelWords(otherName);
        // A listed model needs at least six characters and a digit. A vague name such as "Pro"
        // would otherwise swallow unrelated drivers.
        if (string.Concat(words).Length < MinimumModelLength || !words.Any(word => word.Any(char.IsDigit)))
        {
            return false;
        }

        var twain = ModelWords(twainName).ToHashSet(StringComparer.Ordinal);
        return words.All(twain.Contains);
    }

    /// <summary>
    /// A TWAIN name without any digit names only its maker; it belongs to a
    /// listed device when exactly one listed device comes from that maker.
    /// </summary>
    internal static bool IsDriverOfTheOnlyScannerOfItsMaker(string twainName, IReadOnlyList<string> listed)
    {
        string[] words = ModelWords(twainName);
        if (words.Length == 0 || words.Any(word => word.Any(char.IsDigit)))
        {
            return false;
        }

        string maker = MakerOf(words);
        // With two listed devices from the same maker, there is no way to tell which one a
        // digitless driver belongs to, so it stays.
        return maker.Length >= MinimumMakerLength && listed.Count(name => MakerOf(ModelWords(name)) == maker) == 1;
    }

    private static string MakerOf(string[] modelWords)
    {
        string maker = modelWords.FirstOrDefault() ?? "";
        return maker == "hewlett" ? "hp" : maker; // "Hewlett-Packard" and "HP" are one maker.
    }

    private static string[] ModelWords(string name) => Words(name).Where(word => !DriverWords.Contains(word)).ToArray();

    internal static bool IsTwainNameOf(string twainName, string otherKey)
    {
        string key = ModelKey(twainName);
        if (key.Length == 0 || otherKey.Length == 0)
        {
            return false;
        }

        if (key == otherKey)
        {
            return true;
        }

        (string longer, string shorter) = key.Length >= otherKey.Length ? (key, otherKey) : (otherKey, key);
        // Suffix and prefix matching on short or digitless keys would tie unrelated models
        // together.
        if (shorter.Length < MinimumModelLength || !shorter.Any(char.IsDigit))
        {
            return false; // Too vague or too different to say.
        }

        // For example, "canonmf4400" ends with "mf4400".
        if (longer.EndsWith(shorter, StringComparison.Ordinal))
        {
            return true; // One name is the full name, the other the model behind a vendor prefix.
        }

        // TWAIN's name is cut off at 32 characters, model included — but only
        // once the name is that long. Short names are not cut off.
        if (twainName.Trim().Length < TwainNameLength)
        {
            return false;
        }

        // The last word may be cut mid-word, so it is dropped and the rest must prefix the other
        // key.
        string[] words = Words(twainName).ToArray();
        string truncatedModel = string.Concat(words.Take(words.Length - 1).Where(word => !DriverWords.Contains(word)));
        return truncatedModel.Length >= MinimumModelLength && truncatedModel.Any(char.IsDigit) && otherKey.StartsWith(truncatedModel, StringComparison.Ordinal);
    }

    internal static string ModelKey(string name) => string.Concat(Words(name).Where(word => !DriverWords.Contains(word)));

    /// <summary>
    /// An unclosed parenthesis or bracket runs to the end and is removed too, because truncation
    /// can cut off its closing sign.
    /// </summary>
    private static IEnumerable<string> Words(string name) =>
        NotLetterOrDigit().Split(ParenthesesAlsoOpen().Replace(name, " ").ToLowerInvariant()).Where(word => word.Length > 0);

    /// <summary>
    /// Drops devices reported more than once: by the same id, or by the same
    /// name carrying an address.
    /// </summary>
    private static IEnumerable<RawDevice> Distinct(IEnumerable<RawDevice> devices)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var withAddress = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RawDevice device in devices)
        {
            // A repeated id is the same report again and is dropped, whatever its name.
            if (!ids.Add(device.Id))
            {
                continue;
            }

            // A twin already carrying its address is the same device reported
            // again, not the same printer over again.
            if (WithoutAddress(device.Name) != device.Name && !withAddress.Add(device.Name))
            {
                continue;
            }

            yield return device;
        }
    }

    private static string MatchKey(string name) => ParenthesesAndSpaces().Replace(name, "").ToLowerInvariant();

    /// <summary>
    /// WIA names a network scanner like its eSCL twin, just with " LAN"
    /// appended; this strips that suffix.
    /// </summary>
    internal static string WithoutLan(string wiaName)
    {
        string name = wiaName.TrimEnd();
        // Without the suffix, the name is returned untrimmed.
        return name.EndsWith(" LAN", StringComparison.OrdinalIgnoreCase) ? name[..^" LAN".Length] : wiaName;
    }

    /// <summary>
    /// Only a bare address in parentheses after the model is stripped, as
    /// on the eSCL devices; any other parenthesis is part of the printer.
    /// </summary>
    private static string WithoutAddress(string esclName)
    {
        Match match = ModelAndAddress().Match(esclName);
        return match is { Success: true } && IsAddress(match.Groups["address"].Value)
            ? match.Groups["model"].Value
            : esclName;
    }

    private static bool IsAddress(string text) =>
        IPAddress.TryParse(text, out IPAddress? parsed) && (text.Contains(':') || text == parsed.ToString());

    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]|\s")]
    private static partial Regex ParenthesesAndSpaces();

    [GeneratedRegex(@"\([^)]*(\)|$)|\[[^\]]*(\]|$)")]
    private static partial Regex ParenthesesAlsoOpen();

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NotLetterOrDigit();

    /// <summary>
    /// The model must end in a non-space character, and the address may not contain parentheses.
    /// Only a final parenthesis group is considered.
    /// </summary>
    [GeneratedRegex(@"^(?<model>.*\S)\s*\((?<address>[^()]*)\)$")]
    private static partial Regex ModelAndAddress();
}
