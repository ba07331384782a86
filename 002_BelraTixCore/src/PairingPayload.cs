using System.Security.Cryptography;
using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// Everything a second device needs to join a space, as an opaque code handed to it.
/// Because the code carries the key, the server can't decrypt a single photo.
/// </summary>
public sealed record PairingPayload(Uri Server, Guid SpaceId, string Secret, byte[] Key)
{
    public static string RandomSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public string Code()
    {
        var json = JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["i"] = SpaceId.ToString().ToUpperInvariant(),
            ["k"] = Convert.ToBase64String(Key),
            ["p"] = Secret,
            ["s"] = Server.ToString().TrimEnd('/'),
            ["v"] = 1,
        });
        return "belratix://pair?d=" + Base64Url(System.Text.Encoding.UTF8.GetBytes(json));
    }

    public static PairingPayload Parse(string code)
    {
        try
        {
            var url = new Uri(code);
            if (url.Scheme != "belratix" || url.Host != "pair") throw new FormatException();
            // First throws when no d parameter exists, which lands in the catch below; splitting
            // on the first '=' only keeps any later '=' inside the value.
            var d = url.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).First(p => p[0] == "d")[1];
            using var doc = JsonDocument.Parse(FromBase64Url(d));
            var r = doc.RootElement;
            var payload = new PairingPayload(
                ServerAddress.Parse(r.GetProperty("s").GetString()!),
                Guid.Parse(r.GetProperty("i").GetString()!),
                r.GetProperty("p").GetString()!,
                Convert.FromBase64String(r.GetProperty("k").GetString()!));
            if (r.GetProperty("v").GetInt32() != 1 || payload.Key.Length != 32) throw new FormatException();
            return payload;
        }
        catch (Exception ex) when (ex is not SyncException)
        {
            // Any failure other than SyncException, such as a FormatException from a rejected
            // server address, becomes this one message.
            throw new SyncException("That isn't a BelraTix pairing code.");
        }
    }

    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static byte[] FromBase64Url(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url drops: a 43-character string gets one '=', and a
        // 44-character one gets none.
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }
}
