using BelraTix.Core;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BelraTix.Windows;

/// Whole-desktop shortcuts. They act wherever the user is typing, so the user
/// decides what they are: on this is the single default toggle, but every
/// action has one of its own.
internal sealed class GlobalHotKeys : IDisposable
{
    private const int WmHotKey = 0x0312;
    private const int TrialId = 99;

    private const int ModAlt = 1;
    private const int ModControl = 2;
    private const int ModShift = 4;
    private const int ModWin = 8;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint key, uint scan, byte[] state, [Out] char[] text, int size, uint flags, nint layout);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    /// Registered without repeat, so holding a shortcut does not fire once per tick.
    private const uint NoRepeat = 0x4000;

    private readonly Settings _settings;
    private readonly HwndSource _window;
    private readonly HashSet<HotKeyAction> _registered = [];
    private bool _paused;

    public event Action<HotKeyAction>? Pressed;
    /// Raised whenever the bindings or the power change, so the window shows it.
    public event Action? Changed;

    public GlobalHotKeys(Settings settings)
    {
        _settings = settings;
        _window = new HwndSource(new HwndSourceParameters("BelraTix.HotKeys")
        {
            ParentWindow = new IntPtr(-3),
            WindowStyle = 0,
            Width = 0,
            Height = 0
        });
        _window.AddHook(Hook);
        Update();
    }

    /// On is the one extra toggle. It is independent of the sync being paused,
    /// so a user can keep syncing while the shortcuts are out of the way.
    public bool On => _settings.ShortcutsOn;

    public HotKey Keys(HotKeyAction action) => Shortcuts.Get(_settings, action);

    /// The text a tooltip or menu shows, spelled with the key as this keyboard
    /// draws it rather than as this build at one US key code happened to.
    public string Text(HotKeyAction action) => Describe(Keys(action));

    public static string Describe(HotKey keys) =>
        keys.Display(KeyName(keys.Key) ?? keys.Name, L.T("Shift"));

    private nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmHotKey) return 0;
        var id = wParam.ToInt32();
        if (!Enum.IsDefined(typeof(HotKeyAction), id)) return 0;
        handled = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(() => Pressed?.Invoke((HotKeyAction)id));
        return 0;
    }

    public void Update()
    {
        foreach (var id in _registered)
            UnregisterHotKey(_window.Handle, (int)id);
        _registered.Clear();

        if (On && !_paused)
            // One can already be held by another program. The one in the menu
            // still works, so a taken shortcut never stops saving.
            foreach (var id in Shortcuts.All)
            {
                var keys = Keys(id);
                // Keys this layout types a character with stay the typist's, standard ones too.
                if (TypesText(keys)) continue;
                if (RegisterHotKey(_window.Handle, (int)id,
                    (uint)keys.Modifiers | NoRepeat, (uint)keys.Key))
                    _registered.Add(id);
            }

        Changed?.Invoke();
    }

    /// Reserves the keys while the user is choosing new ones.
    public void Pause()
    {
        if (_paused) return;
        _paused = true;
        Update();
    }

    public void Resume()
    {
        if (!_paused) return;
        _paused = false;
        Update();
    }

    public void SetOn(bool on) { _settings.ShortcutsOn = on; _settings.Save(); Update(); }

    /// Returns false when the keys are not allowed or another program holds them,
    /// and then nothing has changed.
    public bool Set(HotKeyAction action, HotKey keys)
    {
        if (keys.Same(Keys(action))) return true;
        if (!keys.Allowed) return false;
        // One key only does one thing, or pressing it would have to pick.
        if (Shortcuts.UsedBy(_settings, keys, action) is not null) return false;
        // Modifier+Shift+Q would queue every change under the user's cursor,
        // and Ctrl+A would block marking every photo when the search has
        // focus. Those keys stay free. Ctrl+Shift+key is reserved as a whole,
        // so the holder of the modifiers chooses their own key.
        if (TypesText(keys)) return false;

        var previous = Keys(action);
        Shortcuts.Put(_settings, action, keys);

        if (On && !_paused)
        {
            // What was just chosen is what the preview shows. If another
            // program holds those keys, the choice goes back with the balloon,
            // so the key says the shortcut is not working.
            Update();
            if (_registered.Contains(action)) { _settings.Save(); return true; }
            Shortcuts.Put(_settings, action, previous);
            Update();
            return false;
        }

        // A preview with nothing registered: registering and releasing lets
        // the keys be judged against everything else at once, without this
        // program then holding them.
        if (!RegisterHotKey(_window.Handle, TrialId,
            (uint)keys.Modifiers | NoRepeat, (uint)keys.Key))
        {
            Shortcuts.Put(_settings, action, previous);
            return false;
        }
        UnregisterHotKey(_window.Handle, TrialId);
        _settings.Save();
        Changed?.Invoke();
        return true;
    }

    public void Reset(HotKeyAction action)
    {
        // Standard keys another action has taken meanwhile stay with it: one key does one thing.
        if (Shortcuts.UsedBy(_settings, Shortcuts.Standard(action), action) is not null) return;
        Shortcuts.Put(_settings, action, null);
        _settings.Save();
        if (_paused) { Changed?.Invoke(); return; }
        Update();
    }

    /// Control+Alt is how those keyboards type a character, so a shortcut on it
    /// would fire while the user is typing and also type. Letters and numbers
    /// are what they type, and need that modifier reserved outright: Ctrl+Alt+Q
    /// opens "\" because the layout means that same pair.
    /// The curly brackets too, which need Ctrl+Alt+Shift on ordinary keyboards.
    private static bool TypesText(HotKey keys)
    {
        if ((keys.Modifiers & (ModControl | ModAlt)) != (ModControl | ModAlt))
            return false;
        if ((keys.Modifiers & ModWin) != 0) return false;
        try
        {
            var layout = GetKeyboardLayout(0);
            var state = new byte[256];
            state[0x11] = state[0x12] = state[0xA2] = state[0xA5] = 0x80;
            if ((keys.Modifiers & ModShift) != 0) state[0x10] = state[0xA0] = 0x80;
            var text = new char[8];
            var wrote = ToUnicodeEx((uint)keys.Key,
                MapVirtualKeyEx((uint)keys.Key, 0, layout), state, text, text.Length, 0x4, layout);
            // A dead key or an empty key reads as a character too. The Korean
            // set opens a broken "/" on Ctrl+Alt+Q and nothing on Ctrl+Alt+W.
            return wrote < 0 || wrote > 0 && !char.IsControl(text[0]);
        }
        catch
        {
            return false;
        }
    }

    public static string? KeyName(int key)
    {
        // What the key's own caps say wins over the key name, since caps
        // lock is what gets pressed.
        if (key is >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39)
            return ((char)key).ToString();
        if (key is >= 0x70 and <= 0x87) return "F" + (key - 0x6F);
        if (key is >= 0x60 and <= 0x69) return "Num " + (key - 0x60);
        var named = key switch
        {
            0x20 => L.T("Space"),
            0x0D => L.T("Enter"),
            0x09 => L.T("Tab"),
            0x08 => L.T("Backspace"),
            0x2E => L.T("Del"),
            0x2D => L.T("Ins"),
            0x24 => L.T("Home"),
            0x23 => L.T("End"),
            0x21 => L.T("PgUp"),
            0x22 => L.T("PgDn"),
            0x25 => "←",
            0x27 => "→",
            0x26 => "↑",
            0x28 => "↓",
            0x13 => L.T("Pause"),
            0x2C => L.T("PrtSc"),
            0x6A => "Num *",
            0x6B => "Num +",
            0x6D => "Num -",
            0x6E => "Num .",
            0x6F => "Num /",
            _ => null
        };
        if (named is not null) return named;
        // The key's own cap, uppercased. Invalid scan code 0 makes it blank
        // for keys with no symbol, which leaves the key name as the fallback.
        try
        {
            var caps = (char)(MapVirtualKeyEx((uint)key, 2, GetKeyboardLayout(0)) & 0x7FFF);
            if (caps > ' ') return char.ToUpper(caps).ToString();
        }
        catch
        {
            // Fall through to the key name.
        }
        return null;
    }

    /// The keys a user pressed while choosing a shortcut. A modifier on its own
    /// is not a shortcut, so it gives nothing until a key is pressed with it.
    public static HotKey? FromKeyPress(System.Windows.Input.KeyEventArgs e)
    {
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            _ => e.Key
        };
        if (key is Key.None or Key.LWin or Key.RWin or (>= Key.LeftShift and <= Key.RightAlt)
            or Key.System or Key.DeadCharProcessed)
            return null;
        var code = KeyInterop.VirtualKeyFromKey(key);
        if (code == 0) return null;
        return new HotKey(Held(), code, KeyName(code) ?? key.ToString());
    }

    /// The modifiers held right now, as RegisterHotKey spells them.
    public static int Held()
    {
        var held = Keyboard.Modifiers;
        var modifiers = 0;
        if (held.HasFlag(ModifierKeys.Control)) modifiers |= ModControl;
        if (held.HasFlag(ModifierKeys.Alt)) modifiers |= ModAlt;
        if (held.HasFlag(ModifierKeys.Shift)) modifiers |= ModShift;
        if (held.HasFlag(ModifierKeys.Windows)) modifiers |= ModWin;
        return modifiers;
    }

    public void Dispose()
    {
        foreach (var id in _registered)
            UnregisterHotKey(_window.Handle, (int)id);
        _registered.Clear();
        _window.Dispose();
    }
}
