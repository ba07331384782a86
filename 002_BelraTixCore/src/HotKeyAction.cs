namespace BelraTix.Core;

// The four actions a global hot key can be bound to.
public enum HotKeyAction
{
    /// <summary>
    /// Numbering starts at 1, so a zero default names no action.
    /// </summary>
    Open = 1,
    CopyLatest = 2,
    Upload = 3,
    UploadClipboard = 4,
}
