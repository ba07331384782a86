using System.Globalization;
using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// One event from the server's stream: its name, and the change's sequence number when the
/// event carries one.
/// </summary>
public sealed record ServerEvent(string Name, long? Seq)
{
    /// <summary>
    /// The sequence number on a <c>data:</c> line: a bare number, or a small JSON object with
    /// <c>seq</c>. Null when there is none.
    /// </summary>
    public static long? SeqOf(string data)
    {
        var text = data.Trim();
        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
        {
            return seq;
        }
        // Anything that isn't an object with a numeric seq gives null.
        try
        {
            return JsonSerializer.Deserialize<Data>(text, Json.Options)?.Seq;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record Data(long? Seq);
}
