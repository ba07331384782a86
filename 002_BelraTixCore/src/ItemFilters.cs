namespace BelraTix.Core;


public static class ItemFilters
{
    // The filters are exclusive: a PNG is a Photo, not a File, so one picture falls under exactly one tile.
    public static bool Matches(this ItemFilter filter, LocalPhoto item)
    {
        // DisplayName decides the kind. PhotoPath is used only when it is null. Only files can be
        // videos.
        bool video = item.IsFile && FileKinds.Of(item.DisplayName ?? item.PhotoPath) is FileKind.Video;
        return filter switch
        {
            ItemFilter.Photos => !item.IsFile,
            ItemFilter.Videos => video,
            ItemFilter.Files => item.IsFile && !video,
            _ => true,
        };
    }
}
