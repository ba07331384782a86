namespace BelraTix.Core;


// One combination of keys: any mix of the four modifiers with a function key (F1-F24).

public sealed record HotKey(int Modifiers, int Key, string Name)
{
    /// <summary>
    /// Bit flags, combined with |. Ctrl+Alt is 0x0003.
    /// </summary>
    public const int Alt = 0x0001, Control = 0x0002, Shift = 0x0004, Windows = 0x0008;
    /// <summary>
    /// F1 to F24 are the consecutive codes 0x70 to 0x87.
    /// </summary>
    const int F1 = 0x70, F24 = 0x87;

    /// <summary>
    /// Name is ignored, so the same keys shown under another layout's name still count as the same.
    /// </summary>
    public bool Same(HotKey? other) => other is not null && other.Modifiers == Modifiers && other.Key == Key;

    public static bool IsFunctionKey(int key) => key >= F1 && key <= F24;
    /// <summary>
    /// Shift on its own does not count as a modifier. Shift+A is refused, Shift+F5 and a bare F5
    /// are allowed. Key 0 is never allowed.
    /// </summary>
    public static bool IsAllowed(int modifiers, int key) => key > 0
        && ((modifiers & (Control | Alt | Windows)) != 0 || IsFunctionKey(key));

    public bool Allowed => IsAllowed(Modifiers, Key);

    // "Ctrl+Alt+F8". The name of the key comes from Windows at its keyboard layout.
    public string Display(string? keyName = null, string shift = "Shift") => Prefix(Modifiers, shift) + (keyName ?? Name);

    public static string Prefix(int modifiers, string shift = "Shift") =>
        (((modifiers & Control) != 0) ? "Ctrl+" : "")
        + (((modifiers & Alt) != 0) ? "Alt+" : "")
        + (((modifiers & Shift) != 0) ? shift + "+" : "")
        + (((modifiers & Windows) != 0) ? "Win+" : "");

    public override string ToString() => Display();
}


// What each shortcut means, and which combination it has. Kept only when it differs from the standard.

public static class Shortcuts
{
    /// <summary>
    /// UsedBy reports the first clash in this order.
    /// </summary>
    public static readonly HotKeyAction[] All =
    [
        HotKeyAction.Open, HotKeyAction.CopyLatest, HotKeyAction.Upload, HotKeyAction.UploadClipboard,
    ];

    public static HotKey Standard(HotKeyAction action) => action switch
    {
        HotKeyAction.Open => new(HotKey.Control | HotKey.Alt, 0x53, "S"),
        HotKeyAction.CopyLatest => new(HotKey.Control | HotKey.Alt, 0x43, "C"),
        HotKeyAction.Upload => new(HotKey.Control | HotKey.Alt, 0x55, "U"),
        _ => new(HotKey.Control | HotKey.Alt, 0x56, "V"),
    };

    // "UploadClipboard", not a number: renumbering must not lose a combination someone chose.
    static string Key(HotKeyAction action) => action.ToString();

    public static HotKey Get(Settings settings, HotKeyAction action)
    {
        // A stored combination that is no longer allowed falls back to the standard one rather
        // than being used.
        lock (settings.Sync) return settings.HotKeys.TryGetValue(Key(action), out var keys) && keys.Allowed ? keys : Standard(action);
    }

    // The action that already has this combination, when it is not this one. So settings never gives two actions the same keys.

    public static HotKeyAction? UsedBy(Settings settings, HotKey keys, HotKeyAction action) =>
        All.Where(other => other != action && Get(settings, other).Same(keys)).Cast<HotKeyAction?>().FirstOrDefault();

    /// <summary>
    /// Passing null or the standard combination removes the entry. This does not write the file:
    /// the caller calls Save.
    /// </summary>
    public static void Put(Settings settings, HotKeyAction action, HotKey? keys)
    {
        lock (settings.Sync)
            if (keys is null || keys.Same(Standard(action))) settings.HotKeys.Remove(Key(action));
            else settings.HotKeys[Key(action)] = keys;
    }
}
