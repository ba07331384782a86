using ImageMagick;

namespace BelraTix.Core;

// ImageTools.cs — pictures read and written with Magick.NET.

public static class ImageTools
{
    // Raster pictures only: Magick also reads documents and text, which are files here.
    private static readonly HashSet<MagickFormat> Pictures =
    [
        MagickFormat.Jpeg, MagickFormat.Jpg, MagickFormat.Png, MagickFormat.Gif, MagickFormat.Bmp, MagickFormat.Bmp3,
        MagickFormat.Tiff, MagickFormat.Tif, MagickFormat.WebP, MagickFormat.Heic, MagickFormat.Heif, MagickFormat.Avif,
    ];

    private const uint ThumbnailSide = 400;

    /// <summary>Whether the bytes are a picture the library can keep as a photo.</summary>
    public static bool IsImage(byte[] blob)
    {
        if (blob.Length == 0) return false;
        try
        {
            return Pictures.Contains(new MagickImageInfo(blob).Format);
        }
        catch (MagickException)
        {
            return false;
        }
    }

    /// <summary>A small JPEG of the picture, upright, at most 400 pixels on its longer side.</summary>
    public static byte[] Thumbnail(byte[] blob) => Jpeg(blob, ThumbnailSide, 80);

    /// <summary>The picture as an upright JPEG, shrunk to fit <paramref name="maxSide"/> when larger.</summary>
    public static byte[] Jpeg(byte[] blob, uint maxSide, uint quality)
    {
        using var image = new MagickImage(blob);
        image.AutoOrient();
        if (image.Width > maxSide || image.Height > maxSide)
        {
            image.Resize(new MagickGeometry(maxSide, maxSide));
        }
        return Write(image, quality);
    }

    /// <summary>The picture as an upright JPEG at its full size, for saving to disk.</summary>
    public static byte[] JpegForSaving(byte[] blob, uint quality)
    {
        using var image = new MagickImage(blob);
        image.AutoOrient();
        return Write(image, quality);
    }

    private static byte[] Write(MagickImage image, uint quality)
    {
        image.Format = MagickFormat.Jpeg;
        image.Quality = quality;
        return image.ToByteArray();
    }
}
