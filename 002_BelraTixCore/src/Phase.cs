namespace BelraTix.Core;

/// <summary>
/// What the app is showing: starting up, pairing, or ready.
/// </summary>
public enum Phase
{
    /// <summary>
    /// Starting is value zero, so an unset Phase reads as Starting.
    /// </summary>
    Starting,
    Pairing,
    Ready,
}
