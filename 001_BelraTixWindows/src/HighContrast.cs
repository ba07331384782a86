using System;
using System.Windows;
using System.Windows.Media;

namespace BelraTix.Windows;

// Under Windows high contrast the palette resources are replaced by SystemColors brushes,
// which already carry the user's high-contrast choice. The map is re-applied whenever
// SystemParameters.HighContrast flips, so no restart is needed.
internal static class HighContrast
{
    public static bool On => SystemParameters.HighContrast;

    /// <summary>
    /// Each call adds another handler that is never removed, so this is meant to run once per
    /// application.
    /// </summary>
    public static void Follow(Application app, Action changed)
    {
        Apply(app.Resources);
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            // This event is raised for every SystemParameters property, so anything else is
            // ignored.
            if (e.PropertyName != nameof(SystemParameters.HighContrast)) return;
            // The resources are updated on the app's dispatcher. changed runs only after the new
            // map is in place, so listeners read the new brushes.
            app.Dispatcher.BeginInvoke(new Action(() => { Apply(app.Resources); changed(); }));
        };
    }

    // Every palette key that has to move together under high contrast.
    private static readonly string[] Keys =
    [
        "Text", "TextSecondary", "TextTertiary", "Accent", "AccentSoft", "AccentFill", "Destructive", "Red", "Green", "Orange",
        "Glass", "GlassHover", "GlassPressed", "GlassEdge", "Hairline", "Group", "OverPhoto", "Rim", "Card", "ToastBack", "ViewerBack", "Backdrop", "MenuBack", "FocusRing"
    ];

    private static void Apply(ResourceDictionary resources)
    {
        // Remove-then-rebuild so turning the setting off restores the precise palette instead
        // of leaving SystemColors stragglers where only some keys were selected.
        foreach (var key in Keys) resources.Remove(key);
        // With the setting off, removing the keys is all that is needed. Lookups then fall through
        // to wherever the palette is otherwise defined.
        if (!On) return;
        var text = SystemColors.WindowTextBrush;
        var window = SystemColors.WindowBrush;
        var highlight = SystemColors.HighlightBrush;
        // Every key gets a brush. Keys not named below, including Red, Green and Orange, take the
        // window text colour, so those lose their hue under high contrast.
        foreach (var key in Keys)
            resources[key] = key switch
            {
                "TextTertiary" => (Brush)SystemColors.GrayTextBrush,
                // Accent marks land on the frame: the focus line and the accent itself.
                "Accent" or "FocusRing" => highlight,
                // Surfaces take the window's own color.
                "Glass" or "GlassHover" or "GlassPressed" or "AccentSoft" or "AccentFill"
                or "Card" or "Group" or "Destructive" or "OverPhoto" or "ToastBack" or "ViewerBack"
                or "Backdrop" or "MenuBack" => window,
                "GlassEdge" or "Hairline" or "Rim" => text,
                _ => text
            };
    }
}
