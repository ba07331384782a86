namespace BelraTix.Core;

/// <summary>
/// What a change in the space's change log did to an item.
/// </summary>
public enum ChangeKind
{
    /// <summary>
    /// Add is zero, so a default ChangeKind reads as Add.
    /// </summary>
    Add,
    Delete,
    Archive,
    Unarchive,
}
