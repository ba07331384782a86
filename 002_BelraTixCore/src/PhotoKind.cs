namespace BelraTix.Core;

/// <summary>
/// Whether an image is the full photo or its thumbnail.
/// </summary>
public enum PhotoKind
{
    /// <summary>
    /// Photo is zero, so a default PhotoKind means the full photo.
    /// </summary>
    Photo,
    Thumb,
}
