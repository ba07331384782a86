/*
 * Runs the Space switcher under the window title, the modal sheets for creating, joining and
 * renaming, and the workspace pages. Clicking the title builds a menu card. Its rows change the
 * active Space through _spaces.Select, and its tiles open sheets. OpenSheet clears the sheet area,
 * calls one Build method, then blurs and disables Pages until CloseSheet undoes it. Each Build
 * method calls SheetFrame for the shared layout and gets back a SheetParts whose Action button
 * runs the sheet's confirm delegate under the _busy flag. RenderSpacePage keeps its last build in
 * _builtSpacePage, and the rename sheets clear that field so the next Render rebuilds the page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelraTix.Core;

namespace BelraTix.Windows;

// Workspaces: the title switcher, new / join sheets, and the workspace pages that live inside the panel.
public partial class PanelWindow
{
    // The dropdown under the title: every Space, with Create / Join.
    void SpaceTitle_Click(object sender, RoutedEventArgs e)
    {
        // The title works as a toggle: if this menu is already open, a click only closes it and
        // builds nothing.
        if (_openMenu == "space") { CloseMenus(); return; }
        var menu = MenuCard(250, 20, new Thickness(6));
        menu.HorizontalAlignment = HorizontalAlignment.Center;
        menu.VerticalAlignment = VerticalAlignment.Top;
        // The 52-pixel top margin puts the card below the title, and origin (0.5, 0) anchors
        // render transforms at the card's top centre.
        menu.Margin = new Thickness(0, 52, 0, 0);
        menu.RenderTransformOrigin = new Point(0.5, 0);
        var stack = new StackPanel();
        // The Personal row always comes first, followed by one row per workspace in the order
        // _spaces.Workspaces gives them.
        stack.Children.Add(SpaceRow("person", L.T("Personal"), _spaces.Personal));
        foreach (var workspace in _spaces.Workspaces)
            stack.Children.Add(SpaceRow("people", workspace.Name, workspace));
        stack.Children.Add(new System.Windows.Shapes.Rectangle { Height = 1, Fill = (Brush)FindResource("Hairline"), Margin = new Thickness(8, 4, 8, 4) });
        var tiles = new UniformGrid { Columns = 2 };
        // Each tile closes the menu before opening its sheet, so the menu card does not stay open
        // under the sheet.
        tiles.Children.Add(MenuTile("plus", L.T("Create"), () => { CloseMenus(); OpenSheet(Sheet.Create); }, new Thickness(0, 0, 3, 0)));
        tiles.Children.Add(MenuTile("link", L.T("Join"), () => { CloseMenus(); OpenSheet(Sheet.Join); }, new Thickness(3, 0, 0, 0)));
        stack.Children.Add(tiles);
        menu.Child = stack;
        // The key "space" is the value the toggle check at the top of this method compares
        // against.
        OpenMenu(menu, "space"); Spin(SpaceChevron, 180);
    }

    // One row of the Space switcher; the current one gets the selected fill and a check mark (opening it again changes nothing).
    Button SpaceRow(string glyph, string title, SyncEngine engine)
    {
        // A row counts as current when its engine is the one held in _engine; this flag is
        // captured once, when the row is built.
        var current = engine == _engine;
        var row = new Button { Style = (Style)FindResource("PlainButton"), Padding = new Thickness(0), Margin = new Thickness(0, 1, 0, 1) };
        row.Resources[typeof(Border)] = new Style(typeof(Border)) { Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(10)) } };
        // An alpha of 23 out of 255 gives a white tint of about 9% behind the selected row.
        if (current) row.Background = new SolidColorBrush(Color.FromArgb(23, 255, 255, 255));
        var grid = new DockPanel { Margin = new Thickness(10, 0, 10, 0), Height = 34 };
        grid.Children.Add(new Glyph { Kind = glyph, Size = 17, Width = 22, Ink = (Brush)FindResource("TextSecondary") });
        if (current)
        {
            var check = new Glyph { Kind = "check", Size = 14, Weight = 2.6, Ink = (Brush)FindResource("Accent") };
            // The check docks right and is added before the title, so the title, as the last
            // child, fills the space that is left and gets trimmed with an ellipsis instead of
            // pushing the check out.
            DockPanel.SetDock(check, Dock.Right);
            grid.Children.Add(check);
        }
        grid.Children.Add(new TextBlock { Text = title, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        row.Content = grid;
        // Clicking the current row only closes the menu; any other row also switches the
        // selection.
        row.Click += (_, _) => { CloseMenus(); if (!current) _spaces.Select(engine); };
        return row;
    }

    // A create / join tile.
    Button MenuTile(string glyph, string title, Action action, Thickness margin)
    {
        // An alpha of 13 gives the tile a faint white fill of about 5%.
        var button = new Button { Style = (Style)FindResource("PlainButton"), Padding = new Thickness(0), Margin = margin, Background = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)) };
        button.Resources[typeof(Border)] = new Style(typeof(Border)) { Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(10)) } };
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Height = 34 };
        content.Children.Add(new Glyph { Kind = glyph, Size = 17, Ink = (Brush)FindResource("TextSecondary") });
        content.Children.Add(new TextBlock { Text = title, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        button.Content = content;
        button.Click += (_, _) => action();
        return button;
    }

    void JoinWorkspace_Click(object sender, RoutedEventArgs e) => OpenSheet(Sheet.Join);

    void CreateWorkspace_Click(object sender, RoutedEventArgs e) => OpenSheet(Sheet.Create);

    // Back out of the workspace pages: from Add people or a Device code back up to that workspace, from the workspace back to Settings.
    void SpaceBack_Click(object sender, RoutedEventArgs e)
    {
        // Going back works on two levels: Invite and DeviceCode return to the workspace page, and
        // every other page returns to Settings.
        if (_page is Page.Invite or Page.DeviceCode) { GoTo(Page.Workspace); return; }
        // Leaving for Settings forgets which workspace Settings had open.
        _settingsWorkspace = null; GoTo(Page.Settings);
    }

    // A link to join arrived: open the join sheet with it filled in.
    public void OpenLink(string link)
    {
        _pendingLink = link;
        OpenSheet(Sheet.Join);
    }

    void OpenSheet(Sheet sheet)
    {
        // The link is saved around ClosePopups and put back afterwards, so a link set by OpenLink
        // still reaches BuildJoin.
        var link = _pendingLink;
        ClosePopups();
        _pendingLink = link;
        // If a Confirm page is showing, it is dropped and Home is rendered behind the new sheet.
        if (_page == Page.Confirm) { _confirm = null; _page = Page.Home; Render(); }
        _sheet = sheet;
        // Resetting _busy keeps a flag left over from an earlier sheet from blocking this sheet's
        // action.
        _busy = false;
        // The old content must go, because SheetFrame appends its children to SheetContent.
        SheetContent.Children.Clear();
        switch (sheet)
        {
            case Sheet.Create: BuildCreate(); break;
            case Sheet.Join: BuildJoin(); break;
            case Sheet.Rename: BuildRename(); break;
            case Sheet.RenamePerson: BuildRenamePerson(); break;
        }
        SheetLayer.Visibility = Visibility.Visible;
        // The blur and the disabled Pages keep the page behind the sheet from being used until
        // CloseSheet removes both.
        Pages.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 10 };
        Pages.IsEnabled = false;
        Pop(SheetCard);
    }

    void CloseSheet()
    {
        _sheet = Sheet.None;
        // A link that was never used is dropped, so a later join sheet does not open prefilled
        // with it.
        _pendingLink = null;
        SheetLayer.Visibility = Visibility.Collapsed;
        Pages.Effect = null;
        Pages.IsEnabled = true;
        Focus();
    }

    void SheetBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => CloseSheet();

    // Title, one explanation line, a message, and Cancel / action buttons; the caller fills the middle.
    SheetParts SheetFrame(string title, string note, string? noteGlyph, string action, Func<Task> confirm)
    {
        var head = new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var glyph = new TextBlock { Style = (Style)FindResource("Icon"), Text = noteGlyph ?? "", FontSize = 12, Foreground = (Brush)FindResource("TextSecondary"), Margin = new Thickness(0, 0, 6, 0) };
        var text = new TextBlock { Text = note, FontSize = 13, Foreground = (Brush)FindResource("TextSecondary"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 16) };
        line.Children.Add(glyph);
        line.Children.Add(text);
        // The icon is hidden when noteGlyph is null, and the whole note line is hidden when note
        // is empty, as it is for Rename.
        Shown(glyph, noteGlyph != null);
        Shown(line, note.Length > 0);
        var fields = new StackPanel();
        var error = new TextBlock { Foreground = (Brush)FindResource("Red"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        // The action shows a spinner while the confirmation is running; a second press in that time does nothing.
        var label = new ContentControl { Content = action };
        // The action starts disabled; the rename sheets enable it from the cleaned length of the
        // name. IsDefault lets Enter press it.
        var go = new Button { Style = (Style)FindResource("SheetAccentButton"), Content = label, IsDefault = true, Margin = new Thickness(5, 0, 0, 0), IsEnabled = false };
        go.Click += async (_, _) =>
        {
            // This guard stops a second run while confirm is still being awaited, and stops runs
            // while the button is disabled.
            if (_busy || !go.IsEnabled) return;
            _busy = true;
            label.Content = new Spinner();
            // An error left from an earlier attempt is hidden before each new try.
            error.Visibility = Visibility.Collapsed;
            // The finally block clears _busy and brings back the label even when confirm throws.
            try { await confirm(); }
            finally { _busy = false; label.Content = action; }
        };
        var buttons = new UniformGrid { Columns = 2, Margin = new Thickness(0, 16, 0, 0) };
        // IsCancel lets Escape close the sheet just as a click on Cancel does.
        var cancel = new Button { Style = (Style)FindResource("SheetButton"), Content = L.T("Cancel"), IsCancel = true, Margin = new Thickness(0, 0, 5, 0) };
        cancel.Click += (_, _) => CloseSheet();
        buttons.Children.Add(cancel);
        buttons.Children.Add(go);
        // The children are added in a fixed order: title, note line, fields, error, buttons.
        foreach (UIElement child in new UIElement[] { head, line, fields, error, buttons })
            SheetContent.Children.Add(child);
        return new SheetParts { Title = head, Note = text, NoteIcon = glyph, Error = error, Action = go, ActionLabel = label, Fields = fields };
    }

    // A failure line on the sheet, in words.
    static void ShowError(SheetParts parts, string text)
    {
        // Makes the error line visible; the next press of the action hides it again.
        parts.Error.Text = L.Message(text);
        parts.Error.Visibility = Visibility.Visible;
    }

    // A lighter field than the app's full-size one: a rounded well with an optional paste target.
    TextBox PanelField(StackPanel fields, string prompt, string value, bool paste = false)
    {
        // The box itself is transparent and borderless, so the Border built below draws the
        // rounded well.
        TextBox box = new() { Text = value, FontSize = 14, Foreground = Ink, CaretBrush = Ink, Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(box, prompt);
        TextBlock placeholder = new() { Text = prompt, FontSize = 14, Foreground = (Brush)FindResource("TextTertiary"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0), IsHitTestVisible = false };
        // Hidden, rather than Collapsed, keeps the placeholder's layout space; it shows only while
        // the box is empty.
        box.TextChanged += (_, _) => placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        // This sets the starting state, since a prefilled value does not raise TextChanged here.
        placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        DockPanel row = new() { Margin = new Thickness(14, 0, 14, 0) };
        if (paste)
        {
            Button paster = new() { Style = (Style)FindResource("PlainButton"), Padding = new Thickness(0), ToolTip = L.T("Paste") };
            paster.Content = new TextBlock { Text = L.T("Paste"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Accent"), Margin = new Thickness(6, 3, 0, 3) };
            // Paste trims the clipboard text. When the clipboard holds no text, the box keeps what
            // it had but still takes focus.
            paster.Click += (_, _) => { if (Clipboard.ContainsText()) box.Text = Clipboard.GetText().Trim(); box.Focus(); };
            DockPanel.SetDock(paster, Dock.Right);
            row.Children.Add(paster);
        }
        // The placeholder sits under the box in the same grid cell, and because it is not hit-test
        // visible, clicks pass through to the box.
        row.Children.Add(new Grid { Children = { placeholder, box } });
        // The well is a 44-pixel rounded border with about 18% black fill (alpha 46) and an edge
        // of about 12% white (alpha 31).
        Border border = new() { Height = 44, CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)), BorderBrush = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)), BorderThickness = new Thickness(1), Child = row, Margin = new Thickness(0, 0, 0, 10), Cursor = System.Windows.Input.Cursors.IBeam };
        // A click anywhere in the well, including its padding, moves focus into the box.
        border.MouseLeftButtonDown += (_, _) => box.Focus();
        box.GotKeyboardFocus += (_, _) => border.BorderBrush = (Brush)FindResource("Accent");
        // On losing focus, the edge goes back to the same 12% white it started with.
        box.LostKeyboardFocus += (_, _) => border.BorderBrush = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
        fields.Children.Add(border);
        return box;
    }

    // A name trimmed and cut to 64 characters.
    static string Clean(string? text) => (text ?? "").Trim().Length <= 64 ? (text ?? "").Trim() : (text ?? "").Trim()[..64];

    // Create a workspace: a name, and your name for it when it's your account's first one.
    void BuildCreate()
    {
        // The create itself and the sheet's checks run in bn (it closes onto the new Space's
        // invite page); this builds its frame and fields.
        var sheet = new bn { qk = this };
        // The frame is built before the fields exist, and _sheetParts keeps it for the rest of the
        // window.
        SheetParts parts = SheetFrame(L.T("New Workspace"), L.T("End-to-end encrypted"), "\uE72E", L.T("Create"), sheet.ql);
        TextBox? name = null, member = null;
        _sheetParts = parts;
        name = PanelField(parts.Fields, L.T("Workspace Name"), "");
        // A "Your Name" field appears only when _spaces.KnownName is null, prefilled with
        // _spaces.MemberName; otherwise member stays null.
        if (_spaces.KnownName == null)
            member = PanelField(parts.Fields, L.T("Your Name"), _spaces.MemberName);
        (sheet.parts, sheet.name, sheet.member) = (parts, name, member);
        name.TextChanged += sheet.qn;
        // This handler is attached only when the member field was created.
        if (member != null)
            member.TextChanged += sheet.qo;
        sheet.qm();
        // BeginInvoke queues the call on the dispatcher, so it runs after this build has finished.
        Dispatcher.BeginInvoke((Func<bool>)sheet.qp);
    }

    // Type a link or a code here to join a workspace.
    void BuildJoin()
    {
        // Parsing, the checks and the join itself run in bo; this builds its frame and fields.
        var sheet = new bo { qq = this };
        SheetParts parts = null!;
        TextBox? link = null, member = null;
        FrameworkElement memberField = null!;
        bool askName = false;
        parts = SheetFrame(L.T("Join Workspace"), L.T("End-to-end encrypted"), "\uE72E", L.T("Join"), sheet.qv);
        _sheetParts = parts;
        // The link field is prefilled from a pending link, which is then cleared so it is used
        // only once.
        link = PanelField(parts.Fields, L.T("Link or 6-Digit Code"), _pendingLink ?? "", paste: true);
        _pendingLink = null;
        // Unlike Create, Join always builds the "Your Name" field and passes askName along
        // separately.
        member = PanelField(parts.Fields, L.T("Your Name"), _spaces.MemberName);
        // Index 1 is the border of the "Your Name" field, because the link field was added to
        // Fields first.
        memberField = (FrameworkElement)((Panel)parts.Fields).Children[1];
        askName = _spaces.KnownName == null;
        (sheet.link, sheet.member, sheet.parts, sheet.memberField, sheet.askName) = (link, member, parts, memberField, askName);
        link.TextChanged += sheet.qx;
        member.TextChanged += sheet.qy;
        sheet.qw();
        Dispatcher.BeginInvoke((Func<bool>)sheet.qz);
    }

    // Rename a space, in its own sheet like Create a workspace, with a box that already holds its name.
    void BuildRename()
    {
        // The engine is captured when the sheet is built, so Save renames that Space even if
        // SpaceEngine changes in the meantime.
        var engine = SpaceEngine;
        TextBox? name = null;
        var parts = SheetFrame(L.T("Rename Workspace"), "", null, L.T("Save"), async () =>
        {
            var workspace = Clean(name!.Text);
            // The sheet closes before the await, so a failure is reported through _workspaceError
            // on the page, not on the sheet.
            CloseSheet();
            try { await _spaces.Rename(engine, workspace); _workspaceError = null; }
            catch { _workspaceError = L.T("Couldn't rename it."); }
            // Setting _builtSpacePage to null makes the next RenderSpacePage rebuild instead of
            // reusing its last build.
            _builtSpacePage = null;
            Render();
        });
        _sheetParts = parts;
        name = PanelField(parts.Fields, L.T("Name"), engine.Name);
        // Save is enabled only while the cleaned name is not empty; for example, "   " cleans to
        // "" and disables it.
        name.TextChanged += (_, _) => parts.Action.IsEnabled = Clean(name.Text).Length > 0;
        parts.Action.IsEnabled = Clean(name.Text).Length > 0;
        // Focus and select-all are deferred until after the build, so typing replaces the old
        // name.
        Dispatcher.BeginInvoke(new Action(() => { name.Focus(); name.SelectAll(); }));
    }

    // Your name for an account you've joined its workspaces with.
    void BuildRenamePerson()
    {
        var engine = SpaceEngine;
        TextBox? name = null;
        var parts = SheetFrame(L.T("Your Name"), L.T("Everyone in your workspaces sees this name."), null, L.T("Save"), async () =>
        {
            var person = Clean(name!.Text);
            CloseSheet();
            // A name with no account behind it is the one used from the next join, not on any server.
            if (_spaces.KnownName == null) { _spaces.MemberName = person; _builtSpacePage = null; Render(); return; }
            try { await _spaces.RenameAccount(person); _workspaceError = null; }
            catch { _workspaceError = L.T("Couldn't rename it."); ShowToast(_workspaceError, false); }
            _builtSpacePage = null;
            Render();
        });
        _sheetParts = parts;
        // The prefill uses the first of these that is not null: _spaces.KnownName, the engine's
        // own member name, then _spaces.MemberName.
        name = PanelField(parts.Fields, L.T("Name"), _spaces.KnownName ?? engine.Info?.Me?.Name ?? _spaces.MemberName);
        name.TextChanged += (_, _) => parts.Action.IsEnabled = Clean(name.Text).Length > 0;
        parts.Action.IsEnabled = Clean(name.Text).Length > 0;
        Dispatcher.BeginInvoke(new Action(() => { name.Focus(); name.SelectAll(); }));
    }

    // The workspace page is rebuilt each time; the invite and device code pages only when the page or the engine changed.
    void RenderSpacePage()
    {
        var engine = SpaceEngine;
        // The Workspace page never returns here. Invite or DeviceCode returns early only when both
        // the page and the engine match the last build: Invite on engine A twice builds once,
        // while Invite on engine B builds again.
        if (_page != Page.Workspace && _builtSpacePage is { } done && done.Item1 == _page && done.Item2 == engine) return;
        _builtSpacePage = (_page, engine);
        SpaceList.Children.Clear();
        switch (_page)
        {
            case Page.Invite: BuildInvite(engine); break;
            case Page.DeviceCode: BuildDeviceCode(engine); break;
            default: BuildWorkspace(engine); break;
        }
    }

    // A QR code on a white tile; the spinner until it's drawn.
    UIElement QrCard(string? code, double size)
    {
        // The margin is 9% of the tile size; a 200-pixel tile gives an 18-pixel white border
        // around the code.
        var image = new Image { Margin = new Thickness(size * 0.09) };
        // Nearest-neighbour scaling keeps the code's square modules sharp, with no blurred edges,
        // when the bitmap is resized.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        if (code != null) image.Source = QrBitmap(code);
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(28), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Direction = 270, Opacity = 0.16 },
            Child = code != null ? (UIElement)image : new Spinner { Width = 20, Height = 20 } };
    }

    // A short note under something.
    TextBlock Caption(string text, string brush = "TextSecondary", double size = 13) => new()
        { Text = text, FontSize = size, Foreground = (Brush)FindResource(brush), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
}
