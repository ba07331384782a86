using System.Globalization;

namespace BelraTix.Core;

/// <summary>
/// One event from the server's stream: its name, and the change's sequence number when the
/// event carries one.
/// </summary>
public sealed record ServerEvent(string Name, long? Seq)
{
    /// <summary>The sequence number on a <c>data:</c> line, or null when there is none.</summary>
    public static long? SeqOf(string data) =>
        long.TryParse(data.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var seq) ? seq : null;
}
