/*
 * Extends a partial panel window with several interaction pieces: a polling loop that notices when
 * pairing has added a phone or device, a mode for picking several photos and files, clipboard,
 * share and delete actions over one or many items, and pop-up menu cards. Grid clicks go through
 * OnCellClick, which either opens or closes the single photo or adds to and removes from the
 * `_multi` set. RenderMulti draws that set, and the multi-item actions read it back through
 * Picked. Menus are built as cards, placed by OpenMenuAt, shown in MenuLayer by OpenMenu after
 * every other popup closes, and torn down by CloseMenus.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using BelraTix.Core;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace BelraTix.Windows;

public partial class PanelWindow
{
    /// <summary>
    /// Builds a borderless button with a semibold text label, in the "Red" brush when red is set
    /// and in Ink otherwise. Padding is zeroed so the label's own margin sets the spacing, and the
    /// action runs on every click.
    /// </summary>
    private Button Plain(string text, Action action, bool red = false)
    {
        var button = new Button { Style = (Style)FindResource("PlainButton"), Padding = new Thickness() };
        button.Content = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 4, 6, 4), Foreground = red ? (Brush)FindResource("Red") : Ink };
        button.Click += (_, _) => action();
        return button;
    }

    // --- Live pairing ------------------------------------------------------

    // The panel finds out that pairing went through by asking until the count grows.

    private void StartPolling(int count)
    {
        // The count at the start is kept as a baseline, and Poll moves on only once the refreshed
        // count exceeds it. For example, starting with 2 phones, the page changes when a refresh
        // reports 3.
        _pollStart = count;
        _poll.Start();
    }

    /// <summary>
    /// Each tick refreshes only the list that belongs to the current page. The page is checked
    /// again after the await because the user may have navigated during the refresh, and a late
    /// result must not pull them to another page. Polling stops when the window is hidden or on any
    /// other page.
    /// </summary>
    private async Task Poll()
    {
        if (!IsVisible) { _poll.Stop(); return; }
        if (_page == Page.AddPhone)
        {
            await _spaces.Personal.RefreshPhones();
            if (_page == Page.AddPhone && _spaces.Personal.Phones.Count > _pollStart) GoTo(Page.Settings);
        }
        else if (_page == Page.DeviceCode)
        {
            var engine = SpaceEngine;
            await engine.RefreshInfo();
            // If Info or Me is null the null-conditional gives null, and comparing null with `>`
            // is false, so the page does not change.
            if (_page == Page.DeviceCode && engine.Info?.Me?.Devices.Count > _pollStart) GoTo(Page.Workspace);
        }
        else _poll.Stop();
    }

    // --- Selecting several photos ------------------------------------------

    private List<LocalPhoto> Picked => Visible.Where(p => _multi.Contains(p.Id)).ToList();

    /// <summary>
    /// Clears earlier picks. With seed set, the photo open in the viewer becomes the first pick.
    /// The anchor is taken from the open photo even without a seed, so a later Shift-click can
    /// range from it.
    /// </summary>
    private void BeginSelecting(bool seed)
    {
        _selecting = true;
        _multi.Clear();
        if (seed && Selected is { } s) _multi.Add(s.Id);
        _anchorId = Selected?.Id;
    }

    // Finishing with a single photo picked leaves that one open in the viewer.
    private void EndSelecting()
    {
        // Exactly one pick becomes the open photo. With zero or several picks, the previous single
        // selection is left as it was.
        if (_multi.Count == 1) { _selectedId = _multi.First(); _deselected = false; }
        _selecting = false;
        _multi.Clear();
    }


    private void OnCellClick(LocalPhoto photo, List<LocalPhoto> photos)
    {
        // The viewer covers the grid, so a click while it is up is the release that ends the
        // double-click which opened it.
        if (ViewerShown) return;
        var mods = Keyboard.Modifiers;
        // Shift or Control turns a plain click into a pick, entering the mode when it is not
        // already on.
        var extend = mods.HasFlag(ModifierKeys.Shift) || mods.HasFlag(ModifierKeys.Control);
        if (!_selecting && !extend)
        {
            // Clicking the open photo puts the viewer away rather than entering a mode.
            if (Selected?.Id == photo.Id) _deselected = true;
            else { _selectedId = photo.Id; _deselected = false; }
            RenderHome();
            return;
        }
        if (!_selecting) BeginSelecting(true);
        // A click picks a photo up or puts it down; Shift picks up the whole stretch between
        // this photo and the one picked last, the way Explorer and Finder do.
        var anchor = _anchorId is Guid id ? photos.FindIndex(p => p.Id == id) : -1;
        var index = photos.FindIndex(p => p.Id == photo.Id);
        // A Shift range only adds and never removes. For example, with the anchor at index 2 and a
        // click at index 5, indexes 2 through 5 are added. Otherwise the click toggles: when Add
        // reports the id is already present, it is removed.
        if (mods.HasFlag(ModifierKeys.Shift) && anchor >= 0 && index >= 0)
            for (var i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) _multi.Add(photos[i].Id);
        else if (!_multi.Add(photo.Id)) _multi.Remove(photo.Id);
        // The anchor moves to every clicked photo, so the next Shift range is measured from here.
        _anchorId = photo.Id;
        // Putting down the last pick leaves the mode by itself.
        if (_multi.Count == 0) _selecting = false;
        RenderHome();
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // Unlike a modifier click, the Select button enters the mode with nothing picked.
        BeginSelecting(false);
        RenderHome();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        EndSelecting();
        RenderHome();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on the Home page with something visible, and adds to any existing picks rather
        // than replacing them.
        if (_page != Page.Home || Visible.Count == 0) return;
        if (!_selecting) BeginSelecting(false);
        foreach (var photo in Visible) _multi.Add(photo.Id);
        RenderHome();
    }

    // The first three of the selection, fanned out seven degrees to either side.

    private void RenderMulti(List<LocalPhoto> visible)
    {
        // Picks are taken in grid order, not in the order they were clicked.
        var picked = visible.Where(p => _multi.Contains(p.Id)).ToList();
        MultiStack.Children.Clear();
        // Reverse adds the first pick last, so it draws on top of the panel. Index 0 stays
        // straight and centered, index 1 tilts -7° and shifts 26 left, and index 2 tilts 7° and
        // shifts 26 right; the two tilted cards also drop 6.
        foreach (var (photo, draw) in picked.Take(3).Select((p, i) => (p, i)).Reverse())
        {
            var angle = draw == 0 ? 0.0 : draw == 1 ? -7.0 : 7.0;
            UIElement content = photo.IsFile ? FileTile(photo, 0, 168) : new System.Windows.Controls.Image { Source = Thumb(photo.ThumbPath, 340), Stretch = Stretch.UniformToFill };
            var card = new Border { Width = 168, Height = 168, CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)) };
            // The 166 square clip with radius 21 sits inside the 168 card with its 1-pixel rim and
            // radius 22, so the image corners do not cover the rim.
            card.Child = new Border { Child = content, Clip = new RectangleGeometry(new Rect(0, 0, 166, 166), 21, 21) };
            card.RenderTransformOrigin = new Point(.5, .5);
            card.RenderTransform = new TransformGroup { Children = [new RotateTransform(angle), new TranslateTransform(draw == 0 ? 0 : draw == 1 ? -26 : 26, draw == 0 ? 0 : 6)] };
            card.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = .28 };
            MultiStack.Children.Add(card);
        }
        var none = picked.Count == 0;
        Shown(MultiStack, !none);
        Shown(MultiEmptyIcon, none);
        MultiTitle.Text = none ? L.T("Select Items") : SelectedText(picked);
        MultiHint.Text = none ? L.T("Click the photos and files below to pick several.") : L.T("Share, copy or delete them together.");
        // Copy is disabled and the left group dimmed to 0.4 while nothing is picked; Delete is
        // hidden instead.
        MultiLeft.IsEnabled = MultiCopy.IsEnabled = !none;
        MultiLeft.Opacity = none ? .4 : 1;
        Shown(MultiDelete, !none);
    }

    /// <summary>
    /// Chooses the wording by kind: all photos, all files, or mixed. For example, 2 photos and 1
    /// file give "3 Items Selected". A count of 1 uses the singular text.
    /// </summary>
    private static string SelectedText(List<LocalPhoto> picked)
    {
        var count = picked.Count;
        if (picked.All(p => !p.IsFile)) return count == 1 ? L.T("1 Photo Selected") : L.F("{0} Photos Selected", count);
        if (picked.All(p => p.IsFile)) return count == 1 ? L.T("1 File Selected") : L.F("{0} Files Selected", count);
        return L.F("{0} Items Selected", count);
    }

    // The same actions, over every picked item at once.


    private void MultiShare_Click(object sender, RoutedEventArgs e) => ShareFiles(Picked);

    private void MultiFolder_Click(object sender, RoutedEventArgs e)
    {
        // Reveals only the first picked item whose file still exists; if every file is missing,
        // nothing happens.
        var first = Picked.FirstOrDefault(p => !p.FileMissing);
        if (first != null) Reveal(first);
    }


    private void MultiCopy_Click(object sender, RoutedEventArgs e)
    {
        // Missing files are skipped. A single item goes through the same path as the preview's
        // Copy button.
        var picked = Picked.Where(p => !p.FileMissing).ToList();
        if (picked.Count == 0) { ShowToast(Unavailable, false); return; }
        if (picked.Count == 1) { CopyAndSay(picked[0]); return; }
        else
        {
            // Several items go on the clipboard as a file drop list, so pasting into a folder
            // copies the files themselves. Passing true to SetDataObject keeps the data after the
            // application exits.
            var files = new StringCollection();
            files.AddRange(picked.Select(p => p.PhotoPath).ToArray());
            var data = new System.Windows.DataObject();
            data.SetFileDropList(files);
            System.Windows.Clipboard.SetDataObject(data, true);
        }
        // Reached only for several items, since the single-item branch returns after its own
        // toast.
        ShowToast(L.F("Copied {0}", picked.Count), true);
    }


    /// <summary>
    /// The pattern runs AskDelete only when at least one item is picked.
    /// </summary>
    private void MultiDelete_Click(object sender, RoutedEventArgs e) { if (Picked is { Count: > 0 } p) AskDelete(p); }

    // --- Buttons -----------------------------------------------------------

    private void Settings_Click(object sender, RoutedEventArgs e) => GoTo(Page.Settings);

    private void Back_Click(object sender, RoutedEventArgs e) => GoTo(Page.Home);

    private void SettingsBack_Click(object sender, RoutedEventArgs e) => GoTo(Page.Settings);


    private async void Retry_Click(object sender, RoutedEventArgs e) => await _engine.Retry();

    private void Quit_Click(object sender, RoutedEventArgs e) => System.Windows.Application.Current.Shutdown();

    // --- The preview's buttons -----------------------------------------------

    private void Preview_Click(object sender, MouseButtonEventArgs e)
    {
        // `_draggingOut` stops the release at the end of a drag-out from also opening the
        // full-size view.
        if (Selected is { } photo && !_draggingOut) ViewFullSize(photo);
    }

    // Where a drag-out of the preview is measured from, as a grid cell's press records it for its own.
    private void Preview_MouseDown(object sender, MouseButtonEventArgs e) => _dragStart = e.GetPosition(this);

    // Dragging the open photo out hands the file itself over, the way dragging a file out of
    // Explorer does, into a folder, an e-mail or a chat.
    private void Preview_MouseMove(object sender, MouseEventArgs e)
    {
        if (Selected is { } photo) DragOut(e, photo);
    }

    private void OpenFull_Click(object sender, RoutedEventArgs e) { if (Selected is { } p) ViewFullSize(p); }

    private void ShowInFolder_Click(object sender, RoutedEventArgs e) { if (Selected is { } p) Reveal(p); }

    private void DeleteSelected_Click(object sender, RoutedEventArgs e) { if (Selected is { } p) AskDelete([p]); }

    private void Share_Click(object sender, RoutedEventArgs e) { if (Selected is { } p) ShareFiles([p]); }

    private void ShareFiles(List<LocalPhoto> photos)
    {
        // Missing files are dropped, and the toast appears only when none remain.
        var paths = photos.Where(p => !p.FileMissing).Select(p => p.PhotoPath).ToList();
        if (paths.Count == 0) { ShowToast(Unavailable, false); return; }
        // Other popups close before the system share UI opens.
        ClosePopups();
        _sharing = true;
        // The share title is the file name for one path, or a count such as "3 Items". `_sharing`
        // is set before the call and cleared here only when the native call reports failure.
        if (!Native.ShareFiles(new WindowInteropHelper(this).Handle, paths, paths.Count == 1 ? System.IO.Path.GetFileName(paths[0]) : L.F("{0} Items", paths.Count)))
        {
            _sharing = false;
            ShowToast(L.T("Couldn't Open Sharing"), false);
        }
    }


    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } photo) return;
        // The icon and toast change only after CopyPhoto succeeds.
        if (!CopyPhoto(photo)) { ShowToast(Unavailable, false); return; }
        SetCopied(true);
        ShowToast(L.T("Copied"), true);
        // Stopping before starting restarts the timer's interval from now, so repeated copies each
        // get the full interval.
        _copiedTimer.Stop();
        _copiedTimer.Start();
    }

    private void CopyAndSay(LocalPhoto photo)
    {
        if (CopyPhoto(photo)) ShowToast(L.T("Copied"), true);
        else ShowToast(Unavailable, false);
    }


    /// <summary>
    /// The shared message for copy and share when no file can be found.
    /// </summary>
    private static string Unavailable => L.T("File Unavailable. It was moved or deleted.");

    private void SetCopied(bool copied)
    {
        // Swaps the copy icon to a green check, or back to the plain copy icon in Ink.
        CopyIcon.Kind = copied ? "check" : "copy";
        CopyIcon.Ink = copied ? (Brush)FindResource("Green") : Ink;
    }

    // --- Add a photo or file -------------------------------------------------

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A second click on Add while its own menu is open closes it instead of reopening it.
        if (_openMenu == "add") { CloseMenus(); return; }
        var button = (FrameworkElement)sender;
        var card = MenuCard(304, 28, new Thickness(8));
        var stack = new StackPanel();
        stack.Children.Add(MenuItemRow("clipboard", L.T("Paste"), L.T("A photo, text or file you copied"), async () => { CloseMenus(); await Paste(); }));
        stack.Children.Add(MenuLine());
        stack.Children.Add(MenuItemRow("folder", L.T("Select File…"), L.T("A photo, video or document"), async () => { CloseMenus(); await PickFiles(); }));
        card.Child = stack;
        OpenMenuAt(card, button, "add", below: false);
        // The button's glyph turns 45° while the menu is open and is remembered so CloseMenus can
        // turn it back to 0.
        _addGlyph = (button as Button)?.Content as Glyph;
        if (_addGlyph != null) Spin(_addGlyph, 45);
    }


    private System.Windows.Shapes.Rectangle MenuLine() => new() { Height = 1, Fill = (Brush)FindResource("Hairline"), Margin = new Thickness(6, 0, 6, 0) };

    private Button MenuItemRow(string glyph, string title, string detail, Action action)
    {
        var item = new Button { Style = (Style)FindResource("PlainButton"), Padding = new Thickness(), MinHeight = 62 };
        item.Resources[typeof(Border)] = new Style(typeof(Border)) { Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(18)) } };
        var row = new DockPanel { Margin = new Thickness(14, 10, 14, 10) };
        row.Children.Add(new Glyph { Kind = glyph, Size = 24, Weight = 1.5, Width = 30, Ink = (Brush)FindResource("TextSecondary") });
        var text = new StackPanel { Margin = new Thickness(13, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = detail, FontSize = 13, Foreground = (Brush)FindResource("TextSecondary"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        row.Children.Add(text);
        item.Content = row;
        // The row's title becomes its automation name, so assistive tools announce it.
        System.Windows.Automation.AutomationProperties.SetName(item, title);
        item.Click += (_, _) => action();
        return item;
    }


    private Border MenuCard(double width, double radius, Thickness padding) => new()
    {
        Width = width,
        CornerRadius = new CornerRadius(radius),
        Padding = padding,
        Background = (Brush)FindResource("Card"),
        BorderBrush = (Brush)FindResource("Rim"),
        BorderThickness = new Thickness(1),
        Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 12, Direction = 270, Opacity = .30 },
        // Kept as a ScaleTransform through layout so the pop-in can grow it from either side.
        RenderTransform = new ScaleTransform()
    };

    /// <summary>
    /// Closes the viewer, any menu, the sheet when it is visible, and any open context menu, so at
    /// most one overlay is up at a time.
    /// </summary>
    private void ClosePopups()
    {
        CloseViewer();
        CloseMenus();
        if (SheetLayer.Visibility == Visibility.Visible) CloseSheet();
        if (_openContextMenu is { IsOpen: true } m) m.IsOpen = false;
        _openContextMenu = null;
    }

    // Places a card above the button that opened it, or below it, kept on the window. The pop-in
    // scales from the side nearest the button, so the card appears to grow out of it.
    private void OpenMenuAt(Border card, FrameworkElement anchor, string which, bool below, bool alignRight = false)
    {
        // Left and top alignment make the margin set below position the card by its top-left
        // corner.
        card.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        card.VerticalAlignment = VerticalAlignment.Top;
        var point = anchor.TranslatePoint(new Point(), Root);
        // Measuring with unbounded height gives the card's natural height before layout, which is
        // needed to place it above the anchor.
        card.Measure(new Size(card.Width, double.PositiveInfinity));
        var height = card.DesiredSize.Height;
        var rootWidth = Root.ActualWidth;
        // Either right-aligns the card with the anchor or centers it on the anchor's middle.
        var left = alignRight
            ? point.X + anchor.ActualWidth - card.Width
            : point.X + anchor.ActualWidth / 2 - card.Width / 2;
        // Keeps 12 from each side. For example, with a root 400 wide and a card 304 wide, left
        // stays between 12 and 84. The Max pins left at 12 when the window is narrower than the
        // card plus 24.
        left = Math.Clamp(left, 12, Math.Max(12, rootWidth - card.Width - 12));
        var top = below ? point.Y + anchor.ActualHeight + 8 : point.Y - height - 10;
        // A card asked to sit below flips above when it would pass within 12 of the bottom.
        if (below && top + height > Root.ActualHeight - 12) top = point.Y - height - 10;
        card.Margin = new Thickness(left, Math.Max(12, top), 0, 0);
        // The X origin is where the anchor's center falls across the card. For example, a center
        // at 200 with left at 48 and a width of 304 gives 0.5. The Y origin is 0 when the card
        // sits below the anchor, so it grows down, and 1 when it sits above, so it grows up.
        card.RenderTransformOrigin = new Point(Math.Clamp((point.X + anchor.ActualWidth / 2 - left) / card.Width, 0, 1), top > point.Y ? 0 : 1);
        OpenMenu(card, which);
    }

    private void OpenMenu(Border card, string which)
    {
        // ClosePopups resets `_openMenu` through CloseMenus, so the new menu's name must be set
        // after this call.
        ClosePopups();
        _openMenu = which;
        MenuLayer.Children.Clear();
        MenuLayer.Children.Add(card);
        MenuLayer.Visibility = Visibility.Visible;
        Pop(card);
    }

    // Grows a card out of its transform origin while fading it in.
    private static void Pop(FrameworkElement card)
    {
        // Skipped when animation is off or the card lacks the ScaleTransform that MenuCard
        // supplies. The card scales from 0.86 to 1 over 260 ms with a slight BackEase overshoot
        // while fading in over 160 ms.
        if (!Animate || card.RenderTransform is not ScaleTransform scale) return;
        var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .3 };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.86, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.86, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
    }


    private void CloseMenus()
    {
        _openMenu = null;
        // `_openMenu` is cleared every time, but the glyph resets and the Settings redraw run only
        // when a menu was actually showing.
        if (MenuLayer.Visibility != Visibility.Visible) return;
        MenuLayer.Visibility = Visibility.Collapsed;
        MenuLayer.Children.Clear();
        if (_addGlyph != null) Spin(_addGlyph, 0);
        _addGlyph = null;
        Spin(SpaceChevron, 0);
        Spin(NoPhoneChevron, 0);
        if (_page == Page.Settings) RenderSettings();
    }

    /// <summary>
    /// Only a press on the layer's own background, outside the card, closes the menu, because
    /// presses inside the card have a different original source.
    /// </summary>
    private void MenuLayer_MouseDown(object sender, MouseButtonEventArgs e) { if (ReferenceEquals(e.OriginalSource, MenuLayer)) CloseMenus(); }
}
