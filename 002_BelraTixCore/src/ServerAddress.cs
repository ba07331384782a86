namespace BelraTix.Core;

/// <summary>
/// What the server settings accept. Always https, except plain http to a loopback address —
/// photos ride bearer tokens, so a plaintext address would put them on the wire in the clear.
/// </summary>
public static class ServerAddress
{
    /// <summary>
    /// Loopback is the only exception to https. A host must be present, so absolute URIs without
    /// one are refused.
    /// </summary>
    public static bool IsAllowed(Uri url)
        => url.IsAbsoluteUri && !string.IsNullOrEmpty(url.Host) &&
           (url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback));

    /// <summary>
    /// Relative or unparsable text fails the same way as a disallowed scheme, with one message.
    /// </summary>
    public static Uri Parse(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var url) || !IsAllowed(url))
            throw new FormatException("Server must use https.");
        return url;
    }

    /// <summary>
    /// Only hosts are compared, ignoring case, so scheme, port and path never make two addresses
    /// differ. The legacy host counts as the current one.
    /// </summary>
    public static bool SameServer(Uri a, Uri b)
        => string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);

    const string LegacyHost = "relay-legacy.example";
    const string Host = "relay.example";

    /// <summary>
    /// The relay's older address is an alias of the current one, so both count as the same server.
    /// </summary>
    static string Canonical(Uri url)
        => string.Equals(url.Host, LegacyHost, StringComparison.OrdinalIgnoreCase) ? Host : url.Host;
}
