using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// A link that invites someone to a workspace: the server it was made on, the workspace's id and name, a secret
/// and the content key, as JSON in base64url after "/join#" on the server's address, or in the "d" parameter of
/// a belratix://join link.
/// </summary>
public sealed record WorkspaceInvite(Uri Server, Guid SpaceId, string Secret, byte[] Key, string Name)
{
    /// <summary>
    /// The shareable link for the workspace: the server's address, "/join#" and the encoded invite.
    /// </summary>
    public string Link => Server.ToString().TrimEnd('/') + "/join#" + Encoded;

    /// <summary>Whether a code looks like an invite link, without reading it.</summary>
    public static bool Matches(string code) => code.Contains("/join#") || code.Trim().StartsWith("belratix://join", StringComparison.Ordinal);

    /// <summary>Reads a code back, from a pasted link or from the belratix://join scheme.</summary>
    public static WorkspaceInvite Parse(string code)
    {
        try
        {
            var text = code.Trim();
            var payload = text;
            var link = text.IndexOf("/join#", StringComparison.Ordinal);
            if (link >= 0) payload = text[(link + "/join#".Length)..];
            else if (text.StartsWith("belratix://join", StringComparison.Ordinal)) payload = new Uri(text).Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).First(p => p[0] == "d")[1];
            // Unescaping undoes percent-encoding added when a link is pasted or forwarded.
            using var document = JsonDocument.Parse(PairingPayload.FromBase64Url(Uri.UnescapeDataString(payload)));
            var root = document.RootElement;
            var invite = new WorkspaceInvite(ServerAddress.Parse(root.GetProperty("s").GetString()!), Guid.Parse(root.GetProperty("i").GetString()!), root.GetProperty("p").GetString()!, Convert.FromBase64String(root.GetProperty("k").GetString()!), root.GetProperty("n").GetString()!);
            // Version 1 and a 32-byte key only. Missing fields, wrong types or bad base64 throw
            // earlier and end up here too.
            if (root.GetProperty("v").GetInt32() != 1 || invite.Key.Length != 32) throw new FormatException();
            return invite;
        }
        catch (Exception ex) when (ex is not SyncException) { throw new SyncException("That isn't a BelraTix invite link."); }
    }

    /// <summary>
    /// Ordinal-sorted keys put the fields in the fixed order i, k, n, p, s, v, so one invite always
    /// encodes to the same text. Relaxed escaping writes non-ASCII names as they are.
    /// </summary>
    private string Encoded => PairingPayload.Base64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["i"] = SpaceId.ToString().ToUpperInvariant(),
        ["k"] = Convert.ToBase64String(Key),
        ["n"] = Name,
        ["p"] = Secret,
        ["s"] = Server.ToString().TrimEnd('/'),
        ["v"] = 1
    }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
}

/// <summary>
/// A six-digit join code and the server it belongs to, shared as a link that ends in "/join#" and the code.
/// </summary>
public sealed record ShortInvite(string Code, Uri Server)
{
    /// <summary>
    /// {0} is the board's name, {1} the code and {2} the link. ShareText's default repeats this
    /// text.
    /// </summary>
    public const string ShareFormat = "Join {0} on BelraTix, or type the code {1} in the app. {2}";

    /// <summary>The default server's address.</summary>
    public static readonly Uri DefaultServer = new("https://api.sharedboard.example");

    /// <summary>
    /// Links for the default server point at the site, not at the API host.
    /// </summary>
    private static readonly Uri Site = new("https://sharedboard.example");

    /// <summary>
    /// These hosts stand for the default server only over https.
    /// </summary>
    private static readonly string[] OurHosts = ["sharedboard.example", "www.sharedboard.example", "api.sharedboard.example"];

    /// <summary>The full link for this code.</summary>
    public string Link => LinkFor(Server, Code);

    /// <summary>The link for a short code: <see cref="LinkBase"/>, "/join#" and the code.</summary>
    public static string LinkFor(Uri server, string code) => LinkBase(server) + "/join#" + code;

    /// <summary>Where a join link starts: the site's address for a code from the default server, the server's own address otherwise.</summary>
    public static string LinkBase(Uri server) => ServerAddress.SameServer(server, DefaultServer) ? Site.GetLeftPart(UriPartial.Authority) : server.GetLeftPart(UriPartial.Authority);

    /// <summary>The text to share: the board's name, the code and the link.</summary>
    public static string ShareText(string space, string code, Uri server, string format = "Join {0} on BelraTix, or type the code {1} in the app. {2}") => string.Format(System.Globalization.CultureInfo.InvariantCulture, format, space, code, LinkFor(server, code));

    /// <summary>A code out of any text holding a join link: the six digits after "/join#" (spaces or hyphens between them allowed), with the server the link names, or the default server for its own hosts and the belratix scheme. Null when the text holds none.</summary>
    public static ShortInvite? TryParse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Every "/join#" is tried, case-insensitively, so an earlier link without a code doesn't
        // hide a later one.
        for (var at = text.IndexOf("/join#", StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf("/join#", at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var code = DigitsAt(text, at + "/join#".Length);
            if (code is null) continue;
            var from = at;
            while (from > 0 && !char.IsWhiteSpace(text[from - 1]) && text[from - 1] is not ('"' or '\'' or '(' or '<' or '[')) from--;
            var start = text[from..at];
            if (start.Length == 0 || start.Equals("belratix:/", StringComparison.OrdinalIgnoreCase)) return new(code, DefaultServer);
            if (!Uri.TryCreate(start + "/", UriKind.Absolute, out var address) || address!.AbsolutePath != "/" || address.Query.Length > 0) continue;
            if (OurHosts.Contains(address.Host, StringComparer.OrdinalIgnoreCase) && address.Scheme == Uri.UriSchemeHttps) return new(code, DefaultServer);
            // The server keeps scheme, host and port only.
            if (ServerAddress.IsAllowed(address)) return new(code, new(address.GetLeftPart(UriPartial.Authority)));
        }
        return null;
    }

    /// <summary>Six digits: "741852", or "741 852" and "741-852" the same code. Other characters end the code, five digits do not make one, and a letter or digit right after the sixth digit spoils it.</summary>
    private static string? DigitsAt(string text, int from)
    {
        var digits = new System.Text.StringBuilder();
        var at = from;
        while (at < text.Length && digits.Length < 6)
        {
            var character = text[at];
            if (character is >= '0' and <= '9') digits.Append(character);
            else if (character is ' ' or '-' && digits.Length > 0) { }
            else break;
            at++;
        }
        // "1234567" and "123456a" are rejected, as is anything under six digits.
        return digits.Length != 6 || at < text.Length && char.IsLetterOrDigit(text[at]) ? null : digits.ToString();
    }
}

/// <summary>
/// A code that pairs another device with a workspace: the same fields as an invite, marked as a device code,
/// as <b>belratix://pair?d=</b> followed by the encoded fields.
/// </summary>
public sealed record WorkspaceDeviceCode(Uri Server, Guid SpaceId, string Secret, byte[] Key, string Name)
{
    public string Code()
    {
        var fields = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["i"] = SpaceId.ToString().ToUpperInvariant(),
            ["k"] = Convert.ToBase64String(Key),
            ["n"] = Name,
            ["p"] = Secret,
            ["s"] = Server.ToString().TrimEnd('/'),
            ["v"] = 1,
            ["w"] = 1
        };
        return "belratix://pair?d=" + PairingPayload.Base64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(fields, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
    }

    public static WorkspaceDeviceCode? TryParse(string code)
    {
        try
        {
            // Text that isn't a URI throws here and gives null.
            var uri = new Uri(code.Trim());
            if (uri.Scheme != "belratix" || uri.Host != "pair") return null;
            using var document = JsonDocument.Parse(PairingPayload.FromBase64Url(uri.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).First(p => p[0] == "d")[1]));
            var root = document.RootElement;
            // "v" isn't checked here, unlike invites.
            if (!root.TryGetProperty("w", out var kind) || kind.GetInt32() != 1) return null;
            var exchange = new WorkspaceDeviceCode(ServerAddress.Parse(root.GetProperty("s").GetString()!), Guid.Parse(root.GetProperty("i").GetString()!), root.GetProperty("p").GetString()!, Convert.FromBase64String(root.GetProperty("k").GetString()!), root.GetProperty("n").GetString()!);
            // Any failure gives null instead of throwing, unlike WorkspaceInvite.Parse.
            return exchange.Key.Length == 32 ? exchange : null;
        }
        catch { return null; }
    }
}
