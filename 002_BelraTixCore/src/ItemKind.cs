using System.Text.Json.Serialization;

namespace BelraTix.Core;

// ItemKind.cs — the two rails a library item belongs to: photos in one rail,
// everything else in another.

/// <summary>
/// Which of the two rails an item belongs to.
/// </summary>
public enum ItemKind
{
    /// <summary>
    /// Photo is zero, so an unset ItemKind falls in the photo rail.
    /// </summary>
    Photo,
    File,
}
