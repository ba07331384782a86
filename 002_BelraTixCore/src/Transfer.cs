using System.Net;

namespace BelraTix.Core;


// What goes on while a picture goes to the Space or downloads from it: how much, and for how long still.

public sealed record Transfer(Guid Id, long Sent, long Total, DateTimeOffset Started)
{
    public const long Big = 20_000_000;   // from here on the time left is shown, counted from the actual speed

    /// <summary>
    /// A Total of 0 or below gives 0. Sent above Total is capped at 1.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Sent / Total, 0, 1);
    public int Percent => (int)(Fraction * 100);

    public TimeSpan? Remaining(DateTimeOffset now)
    {
        double since = (now - Started).TotalSeconds;
        // Straight-line estimate. 10 s in, with 5 MB of 20 MB sent, gives 10 × 15 / 5 = 30 s left.
        // Null for the first 2 s and before anything is sent.
        return Sent <= 0 || since <= 2 ? null : TimeSpan.FromSeconds(since * (Total - Sent) / Sent);
    }

    // Minutes left, rounded up ("2 min", not "1 min 30 sec"). Under a minute: 0.
    public static int Minutes(TimeSpan left) => left.TotalSeconds >= 60 ? (int)Math.Ceiling(left.TotalMinutes) : 0;
}


// An upload with progress: the same content as when it is read into memory at once, in pieces under "Progress".

public sealed class ProgressContent(byte[] data, Action<long, long> progress, int chunk = 65536) : HttpContent
{
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => await SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancel)
    {
        long sent = 0;
        // The bar starts at 0 before any write. Empty data reports only (0, 0).
        progress(0, data.Length);
        while (sent < data.Length)
        {
            int size = (int)Math.Min(chunk, data.Length - sent);
            await stream.WriteAsync(data.AsMemory((int)sent, size), cancel);
            sent += size;
            progress(sent, data.Length);
        }
    }

    /// <summary>
    /// A known length lets HttpClient send Content-Length instead of a chunked body.
    /// </summary>
    protected override bool TryComputeLength(out long length) { length = data.Length; return true; }
}
