namespace BelraTix.Core;

// Storage.cs — whole-file writes that a crash can't leave half done.

public static class Storage
{
    /// <summary>
    /// Writes beside the file, then moves the copy over it: a reader sees the old file or the new one, never a part.
    /// Each write has a copy of its own, so two writers of one file never share one; the last move wins.
    /// </summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(data);
            // On disk before the move, so the move never points at unwritten bytes.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }
}
