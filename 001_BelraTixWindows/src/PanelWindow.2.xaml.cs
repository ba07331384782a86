using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelraTix.Core;

namespace BelraTix.Windows;

/// <summary>The tray panel with a token-backed appearance.</summary>
public partial class PanelWindow : Window
{
    /// <summary>Uploads whatever is on the clipboard. Opens the panel instead
    /// until the account is paired.</summary>
    public async Task UploadClipboard()
    {
        if (_engine.Phase != Phase.Ready) { ShowPanel(); return; }
        await Paste();
    }

    /// <summary>Sends files the user picked in Explorer or dropped on the tray icon.</summary>
    public async System.Threading.Tasks.Task SendPaths(IReadOnlyList<string> paths)
    {
        // An empty list returns before the wait, so the panel is not opened.
        if (paths.Count == 0) return;
        // A shortcut on the first login can fire before this account is wired.
        for (var waited = 0; waited < 50 && _engine.Phase == Phase.Starting; waited++)
            await System.Threading.Tasks.Task.Delay(200);
        // After at most 50 waits of 200 ms (about 10 s), any phase but Paired opens the panel
        // instead of importing.
        if (_engine.Phase != Phase.Ready) { ShowPanel(); return; }
        await ImportFiles(paths);
    }

    private bool FiltersShown => _spaces.Personal.Settings.ShowFilters;

    private static string FilterTitle(ItemFilter filter) => filter switch
    {
        ItemFilter.Photos => L.T("Photos"),
        ItemFilter.Videos => L.T("Videos"),
        ItemFilter.Files => L.T("Files"),
        _ => L.T("All (filter)"),
    };

    private static string FilterEmptyTitle(ItemFilter filter) => filter switch
    {
        ItemFilter.Photos => L.T("No Photos"),
        ItemFilter.Videos => L.T("No Videos"),
        ItemFilter.Files => L.T("No Files"),
        _ => L.T("Nothing Here"),
    };

    private void RenderFilterBar()
    {
        // Cleared first so each render does not pile up duplicate buttons.
        FilterOptions.Children.Clear();
        foreach (var option in Enum.GetValues<ItemFilter>())
        {
            var choice = option;
            var selected = option == _filter;
            var text = FilterTitle(option);
            // Colour is a token, so the dark-aqua selected ink can never land on
            // the light capsule and paint the label white. The fill brush belongs
            // to the border below.
            var label = new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(11, 0, 11, 0),
                Foreground = selected ? Ink : (Brush)FindResource("TextSecondary"),
            };
            var capsule = new Border
            {
                Child = label,
                Background = selected ? new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF)) : Brushes.Transparent,
                CornerRadius = new CornerRadius(13),
                Height = 26,
            };
            var button = new Button
            {
                Style = (Style)FindResource("BaseButton"),
                Template = PlainTemplate(),
                Content = capsule,
                FocusVisualStyle = (Style)FindResource("CapsuleFocusRing"),
            };
            // Only unselected options recolour on hover. The selected one keeps Ink.
            if (!selected)
            {
                button.MouseEnter += (_, _) => label.Foreground = Ink;
                button.MouseLeave += (_, _) => label.Foreground = (Brush)FindResource("TextSecondary");
            }
            // Screen readers hear "selected" added to the chosen option.
            AutomationProperties.SetName(button, selected ? $"{text}, {L.T("selected")}" : text);
            button.Click += (_, _) => { _filter = choice; RenderHome(); };
            FilterOptions.Children.Add(button);
        }
    }

    private void RenderTransfer()
    {
        // Off line, the status dot shows instead of the track. The two are never shown together.
        var transfer = _engine.LooksOnline ? _engine.Transfer : null;
        Shown(TransferTrack, transfer != null);
        Shown(StatusDot, transfer == null);
        if (transfer == null) return;
        // The track is 44 device-independent units wide.
        TransferFill.Width = 44 * transfer.Fraction;
        StatusText.Text = TransferText(transfer);
    }

    /// <summary>The status line while a photo uploads.</summary>
    private static string TransferText(Transfer transfer)
    {
        var percent = transfer.Percent;
        var minutes = transfer.Remaining(DateTimeOffset.Now);
        // With no time estimate, only the percent is shown.
        if (minutes is not { } time)
            return L.F("Sending {0}%", percent);
        // 60 seconds or more shows minutes. Anything less reads "Less than 1 min".
        if (time.TotalSeconds >= 60)
            return L.F("Sending {0}% · About {1} min left", percent, Transfer.Minutes(time));
        return L.F("Sending {0}% · Less than 1 min left", percent);
    }

    /// <summary>The keyboard shortcut recorder. Null on a build whose hotkeys are
    /// off, where the group below simply isn't there.</summary>
    internal GlobalHotKeys? HotKeys { get; set; }

    private UIElement? ShortcutsGroup()
    {
        var keys = HotKeys;
        // Null means the caller leaves the group out.
        if (keys == null) return null;
        // Rows are rebuilt on every render and re-register their seats; stale entries would point
        // at discarded buttons.
        _capsules.Clear();
        // One grey everywhere, so the rows can't read as taking different actions.
        const string mark = "keyboard";
        var on = keys.On;
        var rows = new List<UIElement>
        {
            Row(mark, L.T("Use Keyboard Shortcuts"), null,
                Switch(on, value => { StopRecording(); keys.SetOn(value); RenderSettings(); },
                    L.T("Use Keyboard Shortcuts")), null, false),
        };
        rows.Add(ShortcutRow(HotKeyAction.Open, "panel", L.T("Open BelraTix"), on));
        rows.Add(ShortcutRow(HotKeyAction.CopyLatest, "copy", L.T("Copy Latest Item"), on));
        rows.Add(ShortcutRow(HotKeyAction.Upload, "upload", L.T("Upload Files"), on));
        rows.Add(ShortcutRow(HotKeyAction.UploadClipboard, "clipboard", L.T("Upload Clipboard Item"), on));
        return Group(L.T("Keyboard Shortcuts"), null, rows.ToArray());
    }

    private UIElement ShortcutRow(HotKeyAction action, string glyph, string title, bool on)
    {
        // Reached only from ShortcutsGroup, after its null check.
        var keys = HotKeys!;
        var recording = _recording == action;
        var shown = keys.Text(action);

        var text = new TextBlock
        {
            Text = recording ? L.T("Type Shortcut") : shown,
            FontSize = 13,
            FontWeight = recording ? FontWeights.Medium : FontWeights.SemiBold,
            Foreground = recording ? (Brush)FindResource("TextSecondary") : Ink,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        var capsule = new Border
        {
            Child = text,
            MinWidth = 56,
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(recording ? (byte)0x29 : (byte)0x1A, 0xFF, 0xFF, 0xFF)),
            BorderBrush = (Brush)FindResource("Accent"),
            BorderThickness = new Thickness(recording ? 1.5 : 0),
            // Refusing a combination shakes this, the way a form refuses a bad value.
            RenderTransform = new System.Windows.Media.TranslateTransform(),
        };
        var button = new Button
        {
            Style = (Style)FindResource("BaseButton"),
            Template = PlainTemplate(),
            Content = capsule,
            FocusVisualStyle = (Style)FindResource("SmallFocusRing"),
            Focusable = on,
            IsHitTestVisible = on,
        };
        // It says what the seat does and how to reset it.
        if (on) button.ToolTip = L.F("Click, then press the new shortcut. Backspace puts back {0}.",
            GlobalHotKeys.Describe(Shortcuts.Standard(action)));
        AutomationProperties.SetName(button, $"{title}: {shown}");
        button.Click += (_, _) =>
        {
            // Clicking the seat that is recording cancels it.
            if (_recording == action) { StopRecording(); return; }
            StartRecording(action);
        };

        var reset = new MenuItem
        {
            Header = L.F("Use {0}", GlobalHotKeys.Describe(Shortcuts.Standard(action))),
            IsEnabled = !keys.Keys(action).Same(Shortcuts.Standard(action)),
        };
        reset.Click += (_, _) => { StopRecording(); keys.Reset(action); RenderSettings(); };
        button.ContextMenu = new ContextMenu { Items = { reset } };

        // StartRecording, ShowHeld and Refuse find the seat through this map.
        _capsules[action] = (capsule, text, button);

        var row = Row(glyph, title, null, button);
        // A disabled group is dimmed as well as made unfocusable and unclickable.
        if (!on) row.Opacity = 0.4;
        return row;
    }

    private void StartRecording(HotKeyAction action)
    {
        // Stopping first resumes any pause from a previous seat, so moving from one seat to
        // another never leaves two pauses outstanding.
        StopRecording();
        _recording = action;
        // The chord bound right now would otherwise fire while the field has it.
        HotKeys?.Pause();
        // RenderSettings rebuilds every capsule, so focus goes to the new button looked up
        // afterwards, not to one captured before the render.
        RenderSettings();
        // The field takes focus, or key events wouldn't reach it.
        if (_capsules.TryGetValue(action, out var seat)) seat.Button.Focus();
    }

    private void StopRecording()
    {
        if (_recording is not HotKeyAction action) return;
        _recording = null;
        HotKeys?.Resume();
        // Re-renders only when the settings page is showing.
        if (_page == Page.Settings) RenderSettings();
    }

    /// <summary>A field takes every key, so nothing reaches the buttons, the tray
    /// or Alt+F4 while the shortcut is being written.</summary>
    private void RecordKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_recording is not { } action || HotKeys == null) return;
        // Every key is marked handled before any branch, including Escape and Backspace.
        e.Handled = true;

        // Alt asks for the menu bar whatever you've bound it to on this window,
        // which takes the keystroke before it arrives as one.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var held = GlobalHotKeys.Held();

        if (key == Key.Escape) { StopRecording(); return; }
        // Backspace resets only with no modifier held. With a modifier it goes on as part of a
        // chord.
        if (key == Key.Back && held == 0) { HotKeys.Reset(action); StopRecording(); return; }

        var chord = GlobalHotKeys.FromKeyPress(e);
        // With no complete chord yet, the held modifiers show and recording continues.
        if (chord == null) { ShowHeld(); return; }
        // A refused combination keeps recording, so the user can try another.
        if (HotKeys.Set(action, chord)) { StopRecording(); return; }

        Refuse(action);
    }

    /// <summary>Key-up still has to be eaten, or a lone Alt opens the menu bar.</summary>
    private void RecordKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (_recording == null) return;
        ShowHeld();
        e.Handled = true;
    }

    /// <summary>What is held right now, before a key completes it: "Command+Shift+",
    /// and "" until something is. The letter joins when the key press lands.</summary>
    private void ShowHeld()
    {
        if (_recording is not { } action || !_capsules.TryGetValue(action, out var seat)) return;
        var held = HotKey.Prefix(GlobalHotKeys.Held(), L.T("Shift"));
        // With nothing held, the prompt shows again.
        seat.Text.Text = held.Length == 0 ? L.T("Type Shortcut") : held;
        seat.Text.Foreground = held.Length == 0 ? (Brush)FindResource("TextSecondary") : Ink;
    }

    /// <summary>A modifier alone, or a combination that is taken. Stays in the seat,
    /// shakes, and asks for another.</summary>
    private void Refuse(HotKeyAction action)
    {
        // The beep plays even when no seat is found.
        System.Media.SystemSounds.Beep.Play();
        if (!_capsules.TryGetValue(action, out var seat)) return;
        seat.Text.Text = L.T("Type Shortcut");
        seat.Text.Foreground = (Brush)FindResource("TextSecondary");
        // With Animate false, the text resets without the shake.
        if (!Animate || seat.Box.RenderTransform is not System.Windows.Media.TranslateTransform shift) return;
        var wobble = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
        // Keyframes at 70, 140, 210 and 310 ms move it -6, +6, -3 and then back to 0, so the
        // capsule comes to rest where it started.
        foreach (var (offset, time) in new[] { (-6d, 70), (6d, 140), (-3d, 210), (0d, 310) })
            wobble.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(offset,
                System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(time))));
        shift.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, wobble);
    }

    private void GridHost_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Buttons and ungrouped-card gaps sit above GridHost in the tree and never
        // reach here, so only a press on the grid's own empty space starts this.
        if (e.OriginalSource != GridHost && e.OriginalSource != Grid) return;
        // Only Home with at least one item starts a drag.
        if (_page != Page.Home || Visible.Count == 0) return;
        _marqueeStart = e.GetPosition(GridHost);
        _marqueeDown = true;
        var modifiers = Keyboard.Modifiers;
        // Shift or Ctrl with a selection already open keeps it as the base, and the rectangle adds
        // to it. Otherwise the drag replaces the selection.
        _marqueeBase = _selecting && (modifiers.HasFlag(ModifierKeys.Shift) || modifiers.HasFlag(ModifierKeys.Control))
            ? new HashSet<Guid>(_multi) : new HashSet<Guid>();
        // Capture keeps move and up events coming when the pointer leaves GridHost. Losing it ends
        // the drag.
        GridHost.CaptureMouse();
        e.Handled = true;
    }

    private void GridHost_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_marqueeDown) UpdateMarquee(e.GetPosition(GridHost));
    }

    private void GridHost_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_marqueeDown) return;
        EndMarquee();
        e.Handled = true;
    }

    private void GridHost_LostCapture(object sender, System.Windows.Input.MouseEventArgs e)
        => EndMarquee();

    /// <summary>Clamps within GridHost so dragging past the edge pins the rectangle
    /// at the edge instead of losing its anchor.</summary>
    private void UpdateMarquee(System.Windows.Point point)
    {
        point = new System.Windows.Point(
            System.Math.Clamp(point.X, 0, GridHost.ActualWidth),
            System.Math.Clamp(point.Y, 0, GridHost.ActualHeight));
        if (!_marqueeActive)
        {
            // A move under 4 units stays a click. Moving 3 right and 2 down (about 3.6) never
            // shows the marquee.
            if ((point - _marqueeStart).Length < 4) return;
            _marqueeActive = true;
            Marquee.Visibility = Visibility.Visible;
            // The scroll timer starts only once the drag is active.
            _scrollTimer.Start();
        }
        // A Rect built from two points is normalised, so dragging up or left still gives a
        // positive width and height.
        var rect = new System.Windows.Rect(_marqueeStart, point);
        System.Windows.Controls.Canvas.SetLeft(Marquee, rect.X);
        System.Windows.Controls.Canvas.SetTop(Marquee, rect.Y);
        Marquee.Width = rect.Width;
        Marquee.Height = rect.Height;
        var hit = CellsIn(rect, Visible);
        // The set is rebuilt from the base each time, so shrinking the rectangle drops cells it no
        // longer covers but never drops base items.
        var next = new HashSet<Guid>(_marqueeBase);
        next.UnionWith(hit);
        // The timer re-checks this every 50ms, and a resting pointer with content
        // past the grid still scrolling (auto-scroll) changes what's under it.
        if (_selecting && next.SetEquals(_multi)) return;
        _selecting = true;
        _multi.Clear();
        _multi.UnionWith(next);
        // Matches single clicks: shift for anything after it enters a range from it.
        if (hit.Count > 0) _anchorId = hit[^1];
        RenderHome();
    }

    /// <summary>Hit-tests against the measured 4-column grid: cells inset by 4
    /// on each side, row pitch ActualHeight/rows. Coordinates come from GridHost,
    /// the scrollable grid's parent, so scroll offset is already factored in.</summary>
    private List<Guid> CellsIn(System.Windows.Rect rect, List<LocalPhoto> photos)
    {
        // Ceiling division: 9 items give 3 rows.
        int rows = (photos.Count + 3) / 4;
        // Also guards the divisions below against a grid with no items or one not yet measured.
        if (rows == 0 || Grid.ActualWidth <= 0 || Grid.ActualHeight <= 0) return new List<Guid>();
        var origin = Grid.TranslatePoint(new System.Windows.Point(0, 0), GridHost);
        // With a grid 400 wide and 300 high holding 3 rows, cells are 100 by 100. Item 5 (row 1,
        // column 1) is hit-tested at origin + (104, 104), size 92 by 92.
        double cellWidth = Grid.ActualWidth / 4, rowHeight = Grid.ActualHeight / rows;
        var result = new List<Guid>();
        for (int i = 0; i < photos.Count; i++)
        {
            var cell = new System.Windows.Rect(
                origin.X + (i % 4) * cellWidth + 4,
                origin.Y + (i / 4) * rowHeight + 4,
                System.Math.Max(0, cellWidth - 8),
                System.Math.Max(0, rowHeight - 8));
            if (cell.IntersectsWith(rect)) result.Add(photos[i].Id);
        }
        return result;
    }

    /// <summary>A drag held still must not strand at the edge: this still ticks
    /// and scrolls toward whichever edge the pointer is in.</summary>
    private void AutoScroll()
    {
        // The timer stops itself once the drag is no longer active.
        if (!_marqueeActive)
        {
            _scrollTimer.Stop();
            return;
        }
        const double threshold = 28, maxSpeed = 24;
        double y = System.Windows.Input.Mouse.GetPosition(GridScroll).Y;
        // Speed grows with depth into the 28-unit edge band, from 3 at its inner edge up to a cap
        // of 24 per tick. A pointer 8 units from the top scrolls up by (28 - 8) / 2 + 3 = 13; one
        // 40 units above the top would give 37 and is capped at 24.
        double delta = y < threshold
            ? -System.Math.Min(maxSpeed, (threshold - y) / 2 + 3)
            : y > GridScroll.ActualHeight - threshold
                ? System.Math.Min(maxSpeed, (y - GridScroll.ActualHeight + threshold) / 2 + 3)
                : 0;
        if (delta != 0) GridScroll.ScrollToVerticalOffset(GridScroll.VerticalOffset + delta);
        // Runs on every tick even without scrolling, so the selection follows content that moved
        // under a resting pointer.
        UpdateMarquee(System.Windows.Input.Mouse.GetPosition(GridHost));
    }

    private void EndMarquee()
    {
        // _marqueeDown is cleared first, so the LostMouseCapture that ReleaseMouseCapture raises
        // below re-enters here and returns at once.
        if (!_marqueeDown) return;
        _marqueeDown = false;
        _scrollTimer.Stop();
        bool wasDragging = _marqueeActive;
        _marqueeActive = false;
        Marquee.Visibility = Visibility.Collapsed;
        if (GridHost.IsMouseCaptured) GridHost.ReleaseMouseCapture();
        // A press without a drag leaves selection to the card handlers.
        if (!wasDragging) return; // Covered by the card's MouseDown/Up pair too.
        // Empty drag in a fresh selection: the up should clear nothing, not
        // drop into an empty-shift-click deselect branch irrelevant here.
        if (_selecting && _multi.Count == 0) _selecting = false;
        RenderHome();
    }

    /// <summary>Puts the window and an item up from outside the panel, from a toast.
    /// Switching to the account the item belongs to is what lets a toast about
    /// someone else's still open it. The item is viewed after a layout pass.</summary>
    public void OpenItem(SyncEngine engine, Guid id)
    {
        // An engine not in this install is ignored, and the panel opens on the current account.
        if (!ReferenceEquals(_spaces.Current, engine) && _spaces.All.Contains(engine))
            _spaces.Select(engine);   // also lands on Home
        ShowPanel();
        if (_page != Page.Home) GoTo(Page.Home);
        // Any multi-select state belongs to the grid's old item set; the
        // target item would often be outside it and every render afterward
        // would treat it as deselected.
        if (_selecting) EndSelecting();
        var match = Everything.FirstOrDefault(p => p.Id == id);
        // When the item is missing, the panel renders without opening the viewer.
        if (match == null) { Render(); return; }
        _selectedId = id;
        _deselected = false;
        Render();
        // ContextIdle lets the layout pass finish before the viewer opens.
        Dispatcher.InvokeAsync(() =>
        {
            ViewFullSize(match);
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // ---- The photo viewer --------------------------------------------------

    /// <summary>Whether the photo viewer is up.</summary>
    private bool ViewerShown => ViewerLayer.Visibility == Visibility.Visible;

    /// <summary>A file opens in its own viewer; only a photo opens here.</summary>
    private void ViewFullSize(LocalPhoto photo)
    {
        // A file opens outside the panel.
        if (photo.IsFile) { Open(photo); return; }
        OpenViewer(photo);
    }

    /// <summary>Big on screen, with Previous and Next across every photo on
    /// the current view.</summary>
    private void OpenViewer(LocalPhoto photo)
    {
        ClosePopups();
        _selectedId = photo.Id;
        _deselected = false;
        Fade(ViewerLayer, true, 160);
        RenderViewer();
        ViewerClose.Focus();
    }

    private void CloseViewer()
    {
        if (!ViewerShown) return;
        ViewerLayer.Visibility = Visibility.Collapsed;
        ViewerImage.Source = null;
        if (_page == Page.Home) RenderHome();
        // Focus returns to the window once the viewer is gone.
        Focus();
    }

    private void RenderViewer()
    {
        var items = Visible;
        // The viewer closes itself when the page leaves Home, the account is not paired or nothing
        // is selected.
        if (_page != Page.Home || _engine.Phase != Phase.Ready || Selected is not { } photo)
        {
            CloseViewer();
            return;
        }
        var index = items.FindIndex(p => p.Id == photo.Id);
        var title = photo.DisplayName ?? L.When(photo.CreatedAt);
        ViewerTitle.Text = title;
        AutomationProperties.SetName(ViewerImage, title);
        // Counts from 1, as in "3 of 10".
        ViewerCount.Text = L.F("{0} of {1}", index + 1, items.Count);
        ViewerPrevious.IsEnabled = index > 0;
        ViewerNext.IsEnabled = index < items.Count - 1;
        // A file shows its tile, unless it is a video that has a poster.
        if (photo.IsFile && (FileKinds.Of(photo.DisplayName ?? "") != FileKind.Video || !_posters.ContainsKey(photo.Id)))
        {
            Shown(ViewerImage, false);
            Shown(ViewerFile, true);
            ViewerFile.Child = FileTile(photo, FileKinds.Numbers(_engine.Photos).GetValueOrDefault(photo.Id), 300);
        }
        else
        {
            Shown(ViewerFile, false);
            Shown(ViewerImage, true);
            // A missing photo file falls back to its thumbnail.
            ViewerImage.Source = photo.IsFile ? _posters[photo.Id] : Thumb(photo.FileMissing ? photo.ThumbPath : photo.PhotoPath, 1400);
        }
        // Open is disabled when the file is missing.
        ViewerOpen.IsEnabled = !photo.FileMissing;
    }

    private void ViewerStep(int delta)
    {
        var items = Visible;
        var current = items.FindIndex(p => p.Id == Selected?.Id);
        var next = current + delta;
        // The ends do not wrap: stepping past the first or last item does nothing.
        if (next < 0 || next >= items.Count) return;
        _selectedId = items[next].Id;
        RenderViewer();
    }

    private void ViewerClose_Click(object sender, RoutedEventArgs e) => CloseViewer();
    private void ViewerPrevious_Click(object sender, RoutedEventArgs e) => ViewerStep(-1);
    private void ViewerNext_Click(object sender, RoutedEventArgs e) => ViewerStep(1);
    private void ViewerOpen_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } photo) Open(photo);
    }

    // ---- Text size ---------------

    /// <summary>Enlarges the panel with the system text size, capped under the
    /// work area height and never allowed to go below 1x.</summary>
    private void ApplyTextScale()
    {
        double raw = 1.0;
        // If the system query throws, the scale stays at 1.
        try { raw = new global::Windows.UI.ViewManagement.UISettings().TextScaleFactor; } catch { }
        // Cap to the work area so an extreme factor can't scroll off-screen.
        var workHeight = SystemParameters.WorkArea.Height - 24;
        // The factor is held between 1 and the smaller of 1.5 and the height that fits. With a
        // 1040-unit work area, 1016 / 610 is about 1.67, so the cap is 1.5. With 700, 676 / 610 is
        // about 1.11 and a raw 1.25 becomes 1.11. A work area under 634 still gives 1.
        var scale = System.Math.Max(1.0, System.Math.Min(raw, System.Math.Min(1.5, workHeight / 610)));
        // Within 0.001 of 1, no scale transform is applied.
        Root.LayoutTransform = scale > 1.001 ? new System.Windows.Media.ScaleTransform(scale, scale) : System.Windows.Media.Transform.Identity;
        Width = 450 * scale;
        Height = 610 * scale;
    }

    /// <summary>Registration for system text size changes.</summary>
    private void FollowTextScale()
    {
        ApplyTextScale();
        try
        {
            _uiSettings = new global::Windows.UI.ViewManagement.UISettings();
            // The handler goes through the dispatcher before it touches the window.
            _uiSettings.TextScaleFactorChanged += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                ApplyTextScale();
                // The size has changed, so a visible panel is placed again near the tray.
                if (IsVisible) Native.PlaceNearTray(this);
            });
        }
        catch { }
    }

    // ---- Contrast ----------------

    /// <summary>Makes the backdrop solid while increased contrast is on, restored
    /// when it turns off. Called by the shell when the setting changes.</summary>
    public void ContrastChanged()
    {
        // The backdrop is solid while high contrast is on or when glass is off.
        SolidBackdrop.Visibility = HighContrast.On || !_glass
            ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the cached page makes the next render rebuild it over the new backdrop.
        _builtSpacePage = null;     // the material under the content has changed
        Render();
    }

    public event Action<bool>? DesktopWidgetSwitched;

    /// <summary>Switches to the given account when it is one of this install's.</summary>
    public void UseSpace(SyncEngine engine)
    {
        // Engines outside this install are ignored.
        if (!ReferenceEquals(_spaces.Current, engine) && _spaces.All.Contains(engine))
            _spaces.Select(engine);
    }

    /// <summary>Which account the settings rows act on: the chosen workspace while
    /// it still exists, otherwise the one shown.</summary>
    private SyncEngine SpaceEngine
        => _settingsWorkspace is { } w && _spaces.Workspaces.Contains(w) ? w : _engine;
}
