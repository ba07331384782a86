namespace BelraTix.Core;

// Local rows (content.md: the file is the history; the database indexes it). Shared with host UI.
public sealed record LocalPhoto(
    Guid Id, DateTimeOffset CreatedAt, string PhotoPath, string ThumbPath, bool Archived,
    bool FileMissing, bool IsFile = false, string? DisplayName = null, Guid? Sender = null,
    bool Unmarked = false)
{
    // Received files always ask to open; your own wait on the name (RiskyFiles): their dangerous
    // kinds ask, the core's applications ride there too (a notarized build always merely warns,
    // and a macOS application is the listed dangerous kind besides — ides.md). Sent things are
    // yours and don't ask.
    public bool NeedsOpenConfirmation => 
           IsFile 
        && (Sender != null 
            || (Unmarked && RiskyFiles.IsRisky(DisplayName ?? PhotoPath)));
}
