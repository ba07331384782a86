namespace BelraTix.Core;

// LibraryFolder.cs — the library's sub-folder for each kind of item.

public static class LibraryFolder
{
    private static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "heic", "heif", "gif", "bmp", "tif", "tiff", "webp",
    };

    /// <summary>"Photos" for pictures, "Videos" for videos, and "Files" for everything else.</summary>
    public static string For(string fileName) =>
        Pictures.Contains(Path.GetExtension(fileName).TrimStart('.')) ? "Photos"
        : FileKinds.Of(fileName) == FileKind.Video ? "Videos"
        : "Files";
}
