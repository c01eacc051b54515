using System.Globalization;

namespace ZentaRio.Bridge;

/// <summary>
/// Turns the one line the launcher's address box takes into the eSCL URLs to try,
/// first to answer first.
///
/// A full http or https URL is taken as typed, gaining the /eSCL path when it has
/// none. A host with a port gives that port; a bare host gives a fixed list of ports.
/// Dotted IPv4 addresses are normalised, and anything that is neither an IPv4 address
/// nor a host name gives no candidates.
/// </summary>
public static class EsclAddress
{
    public static IReadOnlyList<Uri> Candidates(string typed)
    {
        string text = typed.Trim();
        if (text.Length == 0 || text.Any(char.IsWhiteSpace))
            return [];

        if (text.Contains("://", StringComparison.Ordinal))
            return Uri.TryCreate(text, UriKind.Absolute, out Uri uri)
                && uri.Scheme is "http" or "https"
                ? [ uri.AbsolutePath.Trim('/').Length == 0 ? new UriBuilder(uri) { Path = Path }.Uri : uri ]
                : [];

        string host = text;
        int? port = null;
        int colon = text.LastIndexOf(':');
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            host = text[..colon];
            if (!int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture,
                    out int typedPort) || typedPort is < 1 or > 65535)
                return [];
            port = typedPort;
        }

        if (host.All(c => char.IsAsciiDigit(c) || c == '.'))
        {
            string[] octets = host.Split('.');
            if (octets.Length != 4 || octets.Any(part => part.Length is > 3 or 0 ||
                    int.Parse(part, CultureInfo.InvariantCulture) > 255))
                return [];
            host = string.Join('.', octets.Select(part => int.Parse(part, CultureInfo.InvariantCulture)));
        }

        if (Uri.CheckHostName(host) is not (UriHostNameType.IPv4 or UriHostNameType.Dns))
            return [];

        return port switch
        {
            443 => [ Of("https", host, 443), Of("http", host, 443) ],
            { } typedPort => [ Of("http", host, typedPort), Of("https", host, typedPort) ],
            null => [ Of("https", host, 443), Of("http", host, 80), Of("http", host, 8080), Of("http", host, 9096) ]
        };
    }

    /// <summary>Scheme, host, port and path of an address, for logs and reports.</summary>
    public static string Text(Uri address) =>
        $"{address.Scheme}://{address.Host}:{address.Port}{address.AbsolutePath}";

    private static Uri Of(string scheme, string host, int port) =>
        new($"{scheme}://{host}:{port}{Path}");

    private const string Path = "/eSCL";
}
