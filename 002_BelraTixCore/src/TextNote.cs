using System.Globalization;

namespace BelraTix.Core;

/// <summary>
/// Text notes as files: a note's file name is made from its first words, and a file counts as a note by its
/// extension.
/// </summary>
public static class TextNote
{
    /// <summary>
    /// File name for a note: the first words of its first non-blank line (runs of whitespace made one space, and
    /// cut short at a word boundary past 40 text elements), made safe together with "Text {time}".
    /// </summary>
    public static string FileName(string text, DateTimeOffset? at = null)
    {
        // The first non-blank line, splitting on Unicode line and paragraph separators, NEL,
        // vertical tab and form feed as well as CR and LF. All-blank text gives "".
        var first = text.Split(['\r', '\n', '\u2028', '\u2029', '\u0085', '\u000B', '\u000C']).Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
        // A null separator splits on any whitespace, and rejoining with one space collapses runs
        // such as tabs and double spaces.
        var words = string.Join(' ', first.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var element = new StringInfo(words);
        // Counting text elements keeps an emoji or combining sequence whole. With no space in the
        // first 40, the cut falls at exactly 40 elements.
        if (element.LengthInTextElements > 40)
        {
            var head = element.SubstringByTextElements(0, 40);
            var word = head.LastIndexOf(' ');
            words = word < 0 ? head : head[..word];
        }
        var when = PhotoName.File(at ?? DateTimeOffset.Now);
        return FileNames.Safe(words, $"Text {when}") + ".txt";
    }

    /// <summary>Whether a file is a note: a text file (.txt or .text).</summary>
    public static bool IsText(string fileName)
    {
        // Case-insensitive, so "a.TXT" counts; no extension gives "" and false.
        var extension = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        return extension is "txt" or "text";
    }

    /// <summary>The text of a note, or nothing when it is blank.</summary>
    public static string? Usable(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
