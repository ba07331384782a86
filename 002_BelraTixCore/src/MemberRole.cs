namespace BelraTix.Core;

/// <summary>
/// A member's role in a space.
/// </summary>
public enum MemberRole
{
    /// <summary>
    /// Owner is zero, so a default MemberRole reads as Owner.
    /// </summary>
    Owner,
    Member,
}
