namespace BelraTix.Core;

// ItemFilter.cs — the media filter as data.

/// <summary>
/// The filter's four states: everything, or one media slice.
/// </summary>
public enum ItemFilter
{
    /// <summary>
    /// All is zero, so a default filter shows everything.
    /// </summary>
    All,
    Photos,
    Videos,
    Files,
}
