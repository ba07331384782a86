namespace BelraTix.Core;

// FileKind.cs — grouping by filename extension.

/// <summary>
/// The library's grouping by extension.
/// </summary>
public enum FileKind
{
    /// <summary>
    /// Members have no explicit values, so inserting one renumbers those after it.
    /// </summary>
    Pdf,
    Word,
    Spreadsheet,
    Video,
    Markdown,
    Other,
}
