using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace BelraTix.Windows;

// The tray icon's right-click menu: a WPF context menu at the pointer, in the panel's palette
// (App.xaml's menu styles), each item with its glyph and its shortcut.
internal sealed class TrayMenu
{
    public sealed record Item(string Glyph, string Text, string? Accelerator, Action? Action)
    {
        public static Item Separator { get; } = new("", "", null, null);
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    private readonly ContextMenu _menu = new() { Placement = PlacementMode.MousePoint };

    public TrayMenu()
    {
        // A menu opened from the tray belongs to no foreground window, and then a click
        // elsewhere doesn't close it. Its own popup is brought forward for that.
        _menu.Opened += (_, _) =>
        {
            if (PresentationSource.FromVisual(_menu) is HwndSource source) SetForegroundWindow(source.Handle);
        };
    }

    public void Open(IReadOnlyList<Item> items)
    {
        _menu.Items.Clear();
        foreach (var item in items)
        {
            if (ReferenceEquals(item, Item.Separator))
            {
                _menu.Items.Add(new Separator());
                continue;
            }
            var entry = new MenuItem
            {
                Header = item.Text,
                InputGestureText = item.Accelerator ?? "",
                Icon = new Glyph { Kind = item.Glyph, Size = 16 },
            };
            var action = item.Action;
            entry.Click += (_, _) => action?.Invoke();
            _menu.Items.Add(entry);
        }
        _menu.IsOpen = true;
    }
}
