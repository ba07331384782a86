namespace BelraTix.Core;

// FileKinds.cs — a file's kind from its extension, and how the panel draws each kind.

public static class FileKinds
{
    private static readonly Dictionary<string, FileKind> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pdf"] = FileKind.Pdf,
        ["doc"] = FileKind.Word, ["docx"] = FileKind.Word, ["odt"] = FileKind.Word, ["rtf"] = FileKind.Word, ["pages"] = FileKind.Word,
        ["xls"] = FileKind.Spreadsheet, ["xlsx"] = FileKind.Spreadsheet, ["ods"] = FileKind.Spreadsheet, ["csv"] = FileKind.Spreadsheet, ["numbers"] = FileKind.Spreadsheet,
        ["mp4"] = FileKind.Video, ["mov"] = FileKind.Video, ["m4v"] = FileKind.Video, ["avi"] = FileKind.Video, ["mkv"] = FileKind.Video,
        ["webm"] = FileKind.Video, ["wmv"] = FileKind.Video, ["3gp"] = FileKind.Video,
        ["md"] = FileKind.Markdown, ["markdown"] = FileKind.Markdown,
    };

    public static FileKind Of(string fileName) =>
        Extensions.GetValueOrDefault(Path.GetExtension(fileName).TrimStart('.'), FileKind.Other);

    /// <summary>The name shown under a file tile's extension: the name without it.</summary>
    public static string DisplayName(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return stem.Length > 0 ? stem : fileName;
    }

    /// <summary>
    /// The number that tells apart files whose tiles read the same (the extension's first five capitals):
    /// the oldest has none (0), the next 2, then 3. Ids missing from the result have no number.
    /// </summary>
    public static IReadOnlyDictionary<Guid, int> Numbers(IEnumerable<LocalPhoto> photos)
    {
        var numbers = new Dictionary<Guid, int>();
        var files = photos.Where(p => p.IsFile).OrderBy(p => p.CreatedAt);
        foreach (var same in files.GroupBy(p => Abbreviation(p.DisplayName ?? "")))
        {
            var n = 1;
            foreach (var file in same.Skip(1))
            {
                numbers[file.Id] = ++n;
            }
        }
        return numbers;
    }

    private static string Abbreviation(string fileName)
    {
        var extension = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
        return extension.Length <= 5 ? extension : extension[..5];
    }

    /// <summary>The file card's colours, top left to bottom right.</summary>
    public static ((byte R, byte G, byte B) Start, (byte R, byte G, byte B) End) Gradient(FileKind kind) => kind switch
    {
        FileKind.Pdf => ((240, 82, 72), (196, 32, 40)),
        FileKind.Word => ((70, 140, 240), (30, 84, 190)),
        FileKind.Spreadsheet => ((52, 186, 110), (18, 128, 70)),
        FileKind.Video => ((150, 100, 240), (96, 52, 196)),
        FileKind.Markdown => ((255, 214, 90), (246, 176, 40)),
        _ => ((150, 156, 168), (100, 106, 118)),
    };

    /// <summary>Whether the card's text is white; the yellow card takes dark text.</summary>
    public static bool LightText(FileKind kind) => kind != FileKind.Markdown;
}
