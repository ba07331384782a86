namespace BelraTix.Core;

/// <summary>A whole-item change, carrying only public metadata.</summary>
public sealed record LibraryChange(
    int Seq, Guid PhotoId, Guid DeviceId, ChangeKind Kind,
    DateTimeOffset? TakenAt, bool Available, bool? Archived, ItemKind? ItemKind = null);

/// <summary>
/// Public fields of a change being recorded: which row it is about and whether
/// the delta carries the row's body or only removes it. The relay learns a
/// state change; it never sees the body.
/// </summary>
public sealed record OutgoingChange(Guid PhotoId, ChangeKind Kind);
