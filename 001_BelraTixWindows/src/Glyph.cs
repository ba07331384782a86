/*
 * Draws one named symbol from a fixed table of path strings as a scalable, self-coloring icon. The
 * Viewbox holds a 24×24 Canvas with a fill Path underneath a stroke Path; setting Kind looks the
 * name up and parses its strings into the two paths' geometries, and setting Ink paints both paths
 * with the same brush. Ink follows the "Text" resource by default, so swapping that resource, as
 * the high-contrast map does, recolors every glyph without touching Kind. Size and Weight only
 * rescale the box and thicken the stroke; an unknown name renders nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelraTix.Windows;

// Vector glyphs drawn from path data on a 24-unit canvas (stroke weight 1.7; a glyph that
// needs a solid part carries it as a separate fill path).
public sealed class Glyph : Viewbox
{
    /// <summary>
    /// Lets callers check a name before using it, because setting Kind to a name not in the table
    /// does not fail but leaves the glyph blank.
    /// </summary>
    public static bool Has(string name) => Shapes.ContainsKey(name);

    // Key = symbol name, Item1 = stroke path data, Item2 = fill path or null.
    private static readonly Dictionary<string, (string? Stroke, string? Fill)> Shapes = new()
    {
        ["plus"] = ("M12 5 V19 M5 12 H19", null),
        ["folder"] = ("M3.5 7.5 A1.8 1.8 0 0 1 5.3 5.7 H9.4 L11.4 7.7 H18.7 A1.8 1.8 0 0 1 20.5 9.5 V17.2 A1.8 1.8 0 0 1 18.7 19 H5.3 A1.8 1.8 0 0 1 3.5 17.2 Z M3.5 10.2 H20.5", null),
        ["share"] = ("M12 3.5 V14.5 M8.3 7.2 L12 3.5 L15.7 7.2 M9 10 H7.3 A1.8 1.8 0 0 0 5.5 11.8 V18.7 A1.8 1.8 0 0 0 7.3 20.5 H16.7 A1.8 1.8 0 0 0 18.5 18.7 V11.8 A1.8 1.8 0 0 0 16.7 10 H15", null),
        ["copy"] = ("M8.5 7 V5.3 A1.8 1.8 0 0 1 10.3 3.5 H18.7 A1.8 1.8 0 0 1 20.5 5.3 V14.7 A1.8 1.8 0 0 1 18.7 16.5 H17 M5.3 7.5 H13.7 A1.8 1.8 0 0 1 15.5 9.3 V18.7 A1.8 1.8 0 0 1 13.7 20.5 H5.3 A1.8 1.8 0 0 1 3.5 18.7 V9.3 A1.8 1.8 0 0 1 5.3 7.5 Z", null),
        ["trash"] = ("M4 6.5 H20 M9.3 6.5 V4.9 A1.2 1.2 0 0 1 10.5 3.7 H13.5 A1.2 1.2 0 0 1 14.7 4.9 V6.5 M6 6.5 L7 18.9 A1.9 1.9 0 0 0 8.9 20.6 H15.1 A1.9 1.9 0 0 0 17 18.9 L18 6.5 M10 10.5 V16.6 M14 10.5 V16.6", null),
        ["gear"] = ("M19.38 10.19 L21.87 10.41 L21.87 13.59 L19.38 13.81 L18.50 15.94 L20.11 17.85 L17.85 20.11 L15.94 18.50 L13.81 19.38 L13.59 21.87 L10.41 21.87 L10.19 19.38 L8.06 18.50 L6.15 20.11 L3.89 17.85 L5.50 15.94 L4.62 13.81 L2.13 13.59 L2.13 10.41 L4.62 10.19 L5.50 8.06 L3.89 6.15 L6.15 3.89 L8.06 5.50 L10.19 4.62 L10.41 2.13 L13.59 2.13 L13.81 4.62 L15.94 5.50 L17.85 3.89 L20.11 6.15 L18.50 8.06 Z M15.2 12 A3.2 3.2 0 1 1 8.8 12 A3.2 3.2 0 1 1 15.2 12 Z", null),
        ["openout"] = ("M11.2 7.2 H7.2 A3.2 3.2 0 0 0 4 10.4 V16.8 A3.2 3.2 0 0 0 7.2 20 H13.6 A3.2 3.2 0 0 0 16.8 16.8 V12.8 M10.1 13.9 L20 4 M13.3 4 H20 V10.7", null),
        ["photo"] = ("M5.3 4.5 H18.7 A1.8 1.8 0 0 1 20.5 6.3 V17.7 A1.8 1.8 0 0 1 18.7 19.5 H5.3 A1.8 1.8 0 0 1 3.5 17.7 V6.3 A1.8 1.8 0 0 1 5.3 4.5 Z M3.8 16.5 L8.6 11.7 L12.5 15.6 L15 13.1 L20.2 18.3 M17.2 8.9 A1.5 1.5 0 1 1 14.2 8.9 A1.5 1.5 0 1 1 17.2 8.9 Z", null),
        ["checkcircle"] = ("M20.5 12 A8.5 8.5 0 1 1 3.5 12 A8.5 8.5 0 1 1 20.5 12 Z M8.3 12.3 L10.9 14.9 L15.9 9.4", null),
        ["check"] = ("M5 12.6 L9.6 17.2 L19 7.2", null),
        ["xmark"] = ("M6.5 6.5 L17.5 17.5 M17.5 6.5 L6.5 17.5", null),
        ["clipboard"] = ("M9 4.8 H7.3 A1.8 1.8 0 0 0 5.5 6.6 V18.7 A1.8 1.8 0 0 0 7.3 20.5 H16.7 A1.8 1.8 0 0 0 18.5 18.7 V6.6 A1.8 1.8 0 0 0 16.7 4.8 H15 M10 3.5 H14 A1 1 0 0 1 15 4.5 V5.5 A1 1 0 0 1 14 6.5 H10 A1 1 0 0 1 9 5.5 V4.5 A1 1 0 0 1 10 3.5 Z M9 11 H15 M9 14.5 H15", null),
        ["lock"] = ("M7.8 10.5 V7.8 A4.2 4.2 0 0 1 16.2 7.8 V10.5", "M6.6 10.5 H17.4 A1.6 1.6 0 0 1 19 12.1 V18.9 A1.6 1.6 0 0 1 17.4 20.5 H6.6 A1.6 1.6 0 0 1 5 18.9 V12.1 A1.6 1.6 0 0 1 6.6 10.5 Z"),
        ["iphone"] = ("M8.8 2.8 H15.2 A2.3 2.3 0 0 1 17.5 5.1 V18.9 A2.3 2.3 0 0 1 15.2 21.2 H8.8 A2.3 2.3 0 0 1 6.5 18.9 V5.1 A2.3 2.3 0 0 1 8.8 2.8 Z M10.6 5.2 H13.4", null),
        ["phonewaves"] = ("M10 5.5 H14 A1.8 1.8 0 0 1 15.8 7.3 V16.7 A1.8 1.8 0 0 1 14 18.5 H10 A1.8 1.8 0 0 1 8.2 16.7 V7.3 A1.8 1.8 0 0 1 10 5.5 Z M11.2 7.6 H12.8 M5.6 9 A5 5 0 0 0 5.6 15 M3 7 A8 8 0 0 0 3 17 M18.4 9 A5 5 0 0 1 18.4 15 M21 7 A8 8 0 0 1 21 17", null),
        ["warn"] = ("M12 3.8 L21 19.5 H3 Z M12 9.5 V13.8 M12 16.6 V16.7", null),
        ["chevdown"] = ("M7 9.5 L12 14.5 L17 9.5", null),
        ["chevleft"] = ("M14.5 6 L8.5 12 L14.5 18", null),
        ["chevright"] = ("M9.5 6 L15.5 12 L9.5 18", null),
        ["person"] = ("M15.6 8 A3.6 3.6 0 1 1 8.4 8 A3.6 3.6 0 1 1 15.6 8 Z M4.8 20 A7.2 6 0 0 1 19.2 20", null),
        ["people"] = ("M13 8.2 A3.2 3.2 0 1 1 6.6 8.2 A3.2 3.2 0 1 1 13 8.2 Z M3.3 19.5 A6.5 5.4 0 0 1 16.3 19.5 M15.2 5.2 A3 3 0 0 1 15.6 11.1 M17.6 14.2 A5.6 5.2 0 0 1 21 19.2", null),
        ["link"] = ("M10 14 A3.6 3.6 0 0 0 15.1 14 L18.4 10.7 A3.6 3.6 0 0 0 13.3 5.6 L12 6.9 M14 10 A3.6 3.6 0 0 0 8.9 10 L5.6 13.3 A3.6 3.6 0 0 0 10.7 18.4 L12 17.1", null),
        ["calendar"] = ("M5.8 5.5 H18.2 A1.8 1.8 0 0 1 20 7.3 V18.7 A1.8 1.8 0 0 1 18.2 20.5 H5.8 A1.8 1.8 0 0 1 4 18.7 V7.3 A1.8 1.8 0 0 1 5.8 5.5 Z M4 9.8 H20 M8.5 3.5 V7 M15.5 3.5 V7", null),
        ["infinity"] = ("M12 12 C10 8.5 5.5 8.5 5.5 12 C5.5 15.5 10 15.5 12 12 C14 8.5 18.5 8.5 18.5 12 C18.5 15.5 14 15.5 12 12 Z", null),
        ["updown"] = ("M8.5 9.5 L12 6 L15.5 9.5 M8.5 14.5 L12 18 L15.5 14.5", null),
        ["clock"] = ("M20.5 12 A8.5 8.5 0 1 1 3.5 12 A8.5 8.5 0 1 1 20.5 12 Z M12 7 V12 L15.2 14", null),
        ["bell"] = ("M6.5 16.5 V11 A5.5 5.5 0 0 1 17.5 11 V16.5 L19 18 H5 Z M10 20.5 H14", null),
        ["power"] = ("M12 3.5 V11 M7.4 6.3 A7.5 7.5 0 1 0 16.6 6.3", null),
        ["info"] = ("M20.5 12 A8.5 8.5 0 1 1 3.5 12 A8.5 8.5 0 1 1 20.5 12 Z M12 11 V16.5 M12 7.8 V7.9", null),
        ["mail"] = ("M5.3 5.5 H18.7 A1.8 1.8 0 0 1 20.5 7.3 V16.7 A1.8 1.8 0 0 1 18.7 18.5 H5.3 A1.8 1.8 0 0 1 3.5 16.7 V7.3 A1.8 1.8 0 0 1 5.3 5.5 Z M4 7 L12 12.8 L20 7", null),
        ["globe"] = ("M20.5 12 A8.5 8.5 0 1 1 3.5 12 A8.5 8.5 0 1 1 20.5 12 Z M3.5 12 H20.5 M12 3.5 C8.8 6.5 8.8 17.5 12 20.5 M12 3.5 C15.2 6.5 15.2 17.5 12 20.5", null),
        ["pencil"] = ("M14.5 5.5 L18.5 9.5 M5 19 L5.6 15.6 L15.8 5.4 A1.6 1.6 0 0 1 18.1 5.4 L18.6 5.9 A1.6 1.6 0 0 1 18.6 8.2 L8.4 18.4 Z", null),
        ["exit"] = ("M13.5 4 H7.3 A1.8 1.8 0 0 0 5.5 5.8 V18.2 A1.8 1.8 0 0 0 7.3 20 H13.5 M10.5 12 H20.5 M17 8.5 L20.5 12 L17 15.5", null),
        ["shield"] = ("M12 3.5 L19 6.2 V11.5 C19 15.8 16 19 12 20.5 C8 19 5 15.8 5 11.5 V6.2 Z", null),
        ["qr"] = ("M4 4 H10 V10 H4 Z M14 4 H20 V10 H14 Z M4 14 H10 V20 H4 Z M14 14 H16.5 V16.5 M20 14 V20 H17 M14 19.5 V20", null),
        ["camera"] = ("M8.6 6.5 L9.8 4.5 H14.2 L15.4 6.5 H18.7 A1.8 1.8 0 0 1 20.5 8.3 V17.7 A1.8 1.8 0 0 1 18.7 19.5 H5.3 A1.8 1.8 0 0 1 3.5 17.7 V8.3 A1.8 1.8 0 0 1 5.3 6.5 Z M15.4 12.8 A3.4 3.4 0 1 1 8.6 12.8 A3.4 3.4 0 1 1 15.4 12.8 Z", null),
        ["keyboard"] = ("M4.8 6 H19.2 A1.8 1.8 0 0 1 21 7.8 V16.2 A1.8 1.8 0 0 1 19.2 18 H4.8 A1.8 1.8 0 0 1 3 16.2 V7.8 A1.8 1.8 0 0 1 4.8 6 Z M7 9.6 V9.7 M10.3 9.6 V9.7 M13.7 9.6 V9.7 M17 9.6 V9.7 M7 12.5 V12.6 M10.3 12.5 V12.6 M13.7 12.5 V12.6 M17 12.5 V12.6 M8.5 15.2 H15.5", null),
        ["upload"] = ("M13.5 3.5 H7.3 A1.8 1.8 0 0 0 5.5 5.3 V18.7 A1.8 1.8 0 0 0 7.3 20.5 H16.7 A1.8 1.8 0 0 0 18.5 18.7 V8.5 Z M13.5 3.5 V8.5 H18.5 M12 17.5 V11.5 M9.5 14 L12 11.5 L14.5 14", null),
        ["panel"] = ("M5.3 4.5 H18.7 A1.8 1.8 0 0 1 20.5 6.3 V17.7 A1.8 1.8 0 0 1 18.7 19.5 H5.3 A1.8 1.8 0 0 1 3.5 17.7 V6.3 A1.8 1.8 0 0 1 5.3 4.5 Z M3.5 8.5 H20.5 M12 17 V11.5 M9.5 14 L12 11.5 L14.5 14", null),
        ["filter"] = ("M4.5 7.5 H19.5 M7.5 12 H16.5 M10.5 16.5 H13.5", null),
        ["filtercircle"] = ("M20.5 12 A8.5 8.5 0 1 1 3.5 12 A8.5 8.5 0 1 1 20.5 12 Z M7.6 9.4 H16.4 M9.4 12.4 H14.6 M11 15.4 H13", null),
        ["download"] = ("M12 3.5 V14 M8 10 L12 14 L16 10 M5 16.5 V18.7 A1.8 1.8 0 0 0 6.8 20.5 H17.2 A1.8 1.8 0 0 0 19 18.7 V16.5", null)
    };

    /// <summary>
    /// The change callback redraws on every new Kind. It does not run for the "" default, so a
    /// fresh glyph shows nothing until Kind is assigned.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Glyph),
            new PropertyMetadata("", (d, _) => ((Glyph)d).Draw()));

    /// <summary>
    /// The white default only applies if the constructor's resource reference to "Text" cannot be
    /// resolved; each change repaints both paths.
    /// </summary>
    public static readonly DependencyProperty InkProperty =
        DependencyProperty.Register(nameof(Ink), typeof(Brush), typeof(Glyph),
            new PropertyMetadata(Brushes.White, (d, _) => ((Glyph)d).Paint()));

    /// <summary>
    /// Outline part of the symbol, sized by Weight; Data is null when the name is unknown.
    /// </summary>
    private readonly Path _stroke;
    /// <summary>
    /// Solid part of the symbol; Data stays null for every table entry whose second item is null.
    /// </summary>
    private readonly Path _fill;

    /// <summary>
    /// Builds the fixed visual tree once; later changes to Kind and Ink only swap geometry and
    /// brushes on these same two paths.
    /// </summary>
    public Glyph()
    {
        // Round caps and joins keep short segments visible as dots; several table entries draw a
        // dot as a 0.1-unit line.
        _stroke = new Path { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        _fill = new Path();
        // Uniform stretch scales the 24-unit canvas to the smaller of Width and Height while
        // keeping its aspect.
        Stretch = Stretch.Uniform;
        // Hit testing is off, so clicks fall through to whatever control hosts the glyph.
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        // The Canvas needs an explicit 24×24 size because a Canvas measures as zero on its own,
        // which would give the Viewbox nothing to scale.
        var canvas = new Canvas { Width = 24, Height = 24 };
        // Fill is added before stroke so the outline is drawn on top of any solid area.
        canvas.Children.Add(_fill);
        canvas.Children.Add(_stroke);
        Child = canvas;
        // Follows the "Text" palette brush by resource reference, so it moves with palette swaps.
        SetResourceReference(InkProperty, "Text");
        // At the default 18 units the scale is 18/24 = 0.75, so a 1.7 stroke renders at about 1.28
        // device-independent units.
        Width = Height = 18;
        _stroke.StrokeThickness = 1.7;
        // Paints explicitly so both paths hold a brush even when the resource reference did not
        // raise the Ink callback.
        Paint();
    }

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Ink { get => (Brush)GetValue(InkProperty); set => SetValue(InkProperty, value); }
    /// <summary>
    /// Setting Size keeps the box square; the getter reports Width only.
    /// </summary>
    public double Size { get => Width; set => Width = Height = value; }
    /// <summary>
    /// Thickness is in canvas units, so the rendered width also scales with Size/24.
    /// </summary>
    public double Weight { get => _stroke.StrokeThickness; set => _stroke.StrokeThickness = value; }

    private void Draw()
    {
        // Null Kind becomes "" because dictionary lookups reject a null key; a miss leaves shape
        // as the default (null, null) tuple, which clears both paths below.
        Shapes.TryGetValue(Kind ?? "", out var shape);
        // Path strings are parsed again on each Kind change rather than cached as geometries.
        _stroke.Data = shape.Stroke is null ? null : Geometry.Parse(shape.Stroke);
        // Only "lock" supplies a fill, giving it a solid body under a stroked shackle.
        _fill.Data = shape.Fill is null ? null : Geometry.Parse(shape.Fill);
    }

    private void Paint()
    {
        // Stroke and fill share the single Ink brush, so a glyph is always one color.
        _stroke.Stroke = Ink;
        _fill.Fill = Ink;
    }
}
