namespace BelraTix.Core;

/// <summary>
/// The kinds of notice.
/// </summary>
public enum NoticeKind
{
    /// <summary>
    /// Photo is zero, and the implicit values follow declaration order.
    /// </summary>
    Photo,
    Video,
    File,
    Note,
}
