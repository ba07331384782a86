using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelraTix.Core;

namespace BelraTix.Windows;

// The desktop widget: the newest items of one space, drawn as the panel draws them, on a small
// card that sits on the desktop. A click opens the item in the panel. Which space, its size and
// where it was left are kept in the personal settings.
public sealed class DesktopWidget : Window
{
    private readonly Spaces _spaces;
    private readonly PanelWindow _panel;
    private readonly TextBlock _title = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly UniformGrid _tiles = new() { VerticalAlignment = VerticalAlignment.Top };
    private readonly TextBlock _empty = new() { Text = L.T("Nothing Here"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _body = new();

    public event Action? HideRequested;

    public DesktopWidget(Spaces spaces, PanelWindow panel)
    {
        _spaces = spaces;
        _panel = panel;
        // Borderless and clear round the card; not above other windows and not in the taskbar.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = false;

        // Put back where it was left; never dragged, it keeps to the top right of the desktop
        // whatever its size.
        var settings = spaces.Personal.Settings;
        Left = settings.WidgetLeft ?? SystemParameters.WorkArea.Right - 24;
        Top = settings.WidgetTop ?? SystemParameters.WorkArea.Top + 24;
        SizeChanged += (_, _) =>
        {
            if (_spaces.Personal.Settings.WidgetLeft is null) Left = SystemParameters.WorkArea.Right - ActualWidth - 24;
        };

        // Dragged by any bare part of the card (tiles and buttons take their own clicks).
        MouseLeftButtonDown += (_, _) =>
        {
            var (left, top) = (Left, Top);
            DragMove();
            if (Left != left || Top != top)
                _spaces.Personal.SetPreference(s => { s.WidgetLeft = Left; s.WidgetTop = Top; });
        };

        // The title opens the same menu as a right click: which space, and the size.
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 0) };
        titleRow.Children.Add(_title);
        var chevron = new Glyph { Kind = "chevdown", Size = 12, Margin = new Thickness(4, 1, 0, 0) };
        chevron.SetResourceReference(Glyph.InkProperty, "TextSecondary");
        titleRow.Children.Add(chevron);
        var title = Plain(titleRow);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.Click += (_, _) =>
        {
            var menu = Menu();
            menu.PlacementTarget = title;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        var close = new Glyph { Kind = "xmark", Size = 12 };
        close.SetResourceReference(Glyph.InkProperty, "TextSecondary");
        var hide = Plain(close);
        hide.Width = hide.Height = 24;
        hide.ToolTip = L.T("Hide");
        hide.Click += (_, _) => HideRequested?.Invoke();
        var header = new DockPanel { Height = 30, Margin = new Thickness(0, 4, 0, 2) };
        DockPanel.SetDock(hide, Dock.Right);
        header.Children.Add(hide);
        header.Children.Add(title);

        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondary");
        _body.Children.Add(_tiles);
        _body.Children.Add(_empty);
        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(_body);
        var card = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(6, 0, 6, 6), Child = stack };
        card.SetResourceReference(Border.BackgroundProperty, "Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Rim");
        Content = card;

        // Drawn again when the space it shows changes, and when a space comes or goes (a space
        // that is gone falls back to the personal one).
        foreach (var engine in spaces.All) Follow(engine);
        spaces.EngineAdded += Follow;
        spaces.Changed += Redraw;
    }

    // The chosen space, or the personal one when none is chosen or it is gone.
    private SyncEngine Shown => _spaces.Workspaces.FirstOrDefault(e =>
        e.Workspace?.SpaceId.ToString() == _spaces.Personal.Settings.WidgetSpace) ?? _spaces.Personal;

    private void Follow(SyncEngine engine) => engine.Changed += () => { if (engine == Shown) Redraw(); };

    private void Redraw() { if (IsVisible) Render(); }

    public void Render()
    {
        var engine = Shown;
        var large = _spaces.Personal.Settings.WidgetSize == "large";
        // Small holds the newest four, large the newest nine at the panel's own tile size.
        var columns = large ? 3 : 2;
        var side = large ? 98.0 : 72.0;
        _title.Text = engine.IsWorkspace ? engine.Name : L.T("Personal");
        var all = engine.Photos;
        var kindNumbers = FileKinds.Numbers(all);
        var photos = all.Take(columns * columns).ToList();
        _tiles.Columns = columns;
        _tiles.Children.Clear();
        foreach (var photo in photos) _tiles.Children.Add(Tile(engine, photo, side, kindNumbers.GetValueOrDefault(photo.Id)));
        _empty.Visibility = photos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _body.Width = columns * (side + 8);
        _body.MinHeight = side + 8;
        ContextMenu = Menu();
    }

    // A thumbnail, or the panel's own file card, in the panel's rounded tile.
    private Button Tile(SyncEngine engine, LocalPhoto photo, double side, int number)
    {
        UIElement content = !photo.IsFile
            ? new Image { Source = PanelWindow.Thumb(photo.ThumbPath, 200), Stretch = Stretch.UniformToFill }
            : _panel.FileTile(photo, number, side);
        var radius = side * 0.14;
        var tile = new Button
        {
            Style = (Style)FindResource("BaseButton"), Margin = new Thickness(4), Width = side, Height = side,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
            ToolTip = photo.DisplayName ?? L.When(photo.CreatedAt),
            Content = new Border
            {
                CornerRadius = new CornerRadius(radius), Background = (Brush)FindResource("Glass"), Child = content,
                Clip = new RectangleGeometry(new Rect(0, 0, side, side), radius, radius),
            },
        };
        tile.Click += (_, _) => _panel.OpenItem(engine, photo.Id);
        return tile;
    }

    private ContextMenu Menu()
    {
        var (shown, large) = (Shown, _spaces.Personal.Settings.WidgetSize == "large");
        var menu = new ContextMenu();
        MenuItem item(string header, string glyph, bool chosen, Action<Settings> change)
        {
            var mark = new Glyph { Kind = chosen ? "check" : glyph, Size = 16 };
            if (chosen) mark.SetResourceReference(Glyph.InkProperty, "Accent");
            var row = new MenuItem { Header = header, Icon = mark };
            // Saved in the personal settings, and drawn again at once.
            row.Click += (_, _) => { _spaces.Personal.SetPreference(change); Render(); };
            return row;
        }
        menu.Items.Add(item(L.T("Personal"), "person", shown == _spaces.Personal, s => s.WidgetSpace = null));
        foreach (var workspace in _spaces.Workspaces)
            menu.Items.Add(item(workspace.Name, "people", shown == workspace, s => s.WidgetSpace = workspace.Workspace!.SpaceId.ToString()));
        menu.Items.Add(new Separator());
        menu.Items.Add(item(L.T("Small"), "photo", !large, s => s.WidgetSize = "small"));
        menu.Items.Add(item(L.T("Large"), "panel", large, s => s.WidgetSize = "large"));
        return menu;
    }

    // A header button in the panel's plain style, with its rounded hover.
    private Button Plain(UIElement content)
    {
        var button = new Button { Style = (Style)FindResource("PlainButton"), Padding = new Thickness(0), Content = content };
        button.Resources[typeof(Border)] = new Style(typeof(Border)) { Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(8)) } };
        return button;
    }
}
