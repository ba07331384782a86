using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// Files as they travel: the manifest (the file's name) rides in the thumbnail's place and the
/// content in the photo's, both sealed under the item's id, so either side opens what the other
/// sealed. Also the limits on what may be sent.
/// </summary>
public static class FileTransfer
{
    /// <summary>Files can be up to 50 MB.</summary>
    private const long FileLimit = 50L * 1024 * 1024;

    /// <summary>Videos can be up to 80 MB.</summary>
    private const long VideoLimit = 80L * 1024 * 1024;

    /// <summary>Videos can be up to 1 minute.</summary>
    private static readonly TimeSpan VideoLength = TimeSpan.FromMinutes(1);

    /// <summary>What the manifest tells about the file.</summary>
    public sealed record Manifest(string Name);

    public static bool IsVideo(string fileName) => FileKinds.Of(fileName) == FileKind.Video;

    /// <summary>The size past which a file is refused.</summary>
    public static long Limit(string fileName) => IsVideo(fileName) ? VideoLimit : FileLimit;

    /// <summary>Whether a video runs too long to send; an unknown length doesn't count.</summary>
    public static bool TooLong(TimeSpan? length) => length > VideoLength;

    /// <summary>
    /// The size that fits within 1080p (1920 by 1080, either way round), keeping the shape.
    /// Smaller videos keep their size; a missing size gives zeros.
    /// </summary>
    public static (uint Width, uint Height) Fit1080(uint width, uint height)
    {
        if (width == 0 || height == 0)
        {
            return (0, 0);
        }
        var scale = Math.Min(1.0, Math.Min(1920.0 / Math.Max(width, height), 1080.0 / Math.Min(width, height)));
        if (scale >= 1.0)
        {
            return (width, height);
        }
        // Encoders want even sides.
        return ((uint)(width * scale) & ~1u, (uint)(height * scale) & ~1u);
    }

    /// <summary>Seals a file for sending: the manifest, then the content.</summary>
    public static (byte[] Manifest, byte[] Content) Seal(PhotoCipher cipher, string name, byte[] content, Guid id)
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Manifest(name), Json.Options);
        return (cipher.Seal(manifest, id, PhotoKind.Thumb), cipher.Seal(content, id, PhotoKind.Photo));
    }

    /// <summary>Opens a received file: what its manifest says, and its content.</summary>
    public static (Manifest File, byte[] Content) Open(PhotoCipher cipher, byte[] manifest, byte[] blob, Guid id)
    {
        var clear = cipher.Open(manifest, id, PhotoKind.Thumb);
        Manifest? file;
        try { file = JsonSerializer.Deserialize<Manifest>(clear, Json.Options); }
        catch (JsonException) { file = null; }
        if (file?.Name is null)
        {
            throw new SyncException("Malformed file.");
        }
        return (file, cipher.Open(blob, id, PhotoKind.Photo));
    }
}
