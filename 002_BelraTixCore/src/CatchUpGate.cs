namespace BelraTix.Core;

/// <summary>
/// Remembers that a catch-up was asked for. A request made while a catch-up runs makes that one
/// look again, instead of being lost.
/// </summary>
public sealed class CatchUpGate
{
    private int _asked;

    /// <summary>Notes a request; several before the next look count as one.</summary>
    public void Ask() => Interlocked.Exchange(ref _asked, 1);

    /// <summary>Takes the request: true when one was waiting.</summary>
    public bool Take() => Interlocked.Exchange(ref _asked, 0) == 1;
}
