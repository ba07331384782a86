/*
 * Drives the tray panel: the constructor subscribes to the space and engine events and to the
 * timers, and most of those paths end in Render, which picks one page from the engine phase and
 * _page. Keyboard, drag-and-drop and page-switch handlers change shared state (_page, _selecting,
 * _multi, _pending, _deselected) and then re-render. Photos deleted by the user wait in _pending
 * until the undo timer, a space change or dispatcher shutdown calls CommitDelete, and until then
 * they are hidden from the lists. ResetForSpace must run before the first Render so that the page
 * and selection match the current engine.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using BelraTix.Core;
using static BelraTix.Windows.Native;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace BelraTix.Windows;

public partial class PanelWindow : Window
{
    private readonly Dictionary<HotKeyAction, (Border Box, TextBlock Text, Button Button)> _capsules = new();
    private HashSet<Guid> _marqueeBase = new();
    /// <summary>
    /// Ticks every 30 ms and calls AutoScroll.
    /// </summary>
    private readonly DispatcherTimer _scrollTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };

    /// <summary>
    /// Deleted photos held back for undo; they stay hidden from Everything only while
    /// _pendingEngine is the current engine.
    /// </summary>
    private readonly List<LocalPhoto> _pending = new();
    private readonly DispatcherTimer _undoTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Ids chosen in selection mode; RenderHome trims it to the items on screen unless a marquee
    /// drag is running.
    /// </summary>
    private readonly HashSet<Guid> _multi = new();
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(1.6) };
    private readonly DispatcherTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Refreshes the preview every 20 s, but only on Home and outside selection mode.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Ticks every 2 s and calls Poll; GoTo stops it on every page change and restarts it only for
    /// DeviceCode and AddPhone.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Dictionary<Guid, BitmapSource> _posters = new();
    private readonly HashSet<Guid> _posterAsked = new();
    /// <summary>
    /// Engines that have already been asked for their info, so RenderShared calls RefreshInfo at
    /// most once per engine.
    /// </summary>
    private readonly HashSet<SyncEngine> _infoAsked = new();

    public PanelWindow(Spaces spaces)
    {
        _spaces = spaces;
        InitializeComponent();

        // Engines present now are subscribed here, and engines added later are subscribed in the
        // EngineAdded handler, so every engine's changes re-render the panel.
        foreach (SyncEngine engine in spaces.All)
        {
            engine.Changed += Render;
        }
        spaces.EngineAdded += engine => engine.Changed += Render;
        spaces.Changed += () => { ResetForSpace(); Render(); };
        spaces.Notice += text => ShowToast(text);
        spaces.JoinedElsewhere += text => ShowToast(text, ok: true);

        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Fade(Toast, false, 0); };
        _copiedTimer.Tick += (_, _) => { _copiedTimer.Stop(); SetCopied(false); };
        _undoTimer.Tick += (_, _) => CommitDelete();
        // A delete still waiting for undo is committed when the dispatcher shuts down, as well as
        // when the 5 s undo timer fires.
        Dispatcher.ShutdownStarted += (_, _) => CommitDelete();
        _clock.Tick += (_, _) => { if (_page == Page.Home && !_selecting) RenderPreview(); };
        _poll.Tick += async (_, _) => await Poll();

        SourceInitialized += (_, _) =>
        {
            // The window handle only exists once SourceInitialized has fired, so the backdrop is
            // applied here rather than earlier in the constructor.
            _glass = ApplyBackdrop(new WindowInteropHelper(this).Handle, SolidBackdrop, 14);
        };
        FollowTextScale();

        Deactivated += (_, _) =>
        {
            // Losing focus hides the panel unless sharing is in progress or a dialog is open.
            // Activated clears _sharing, so the exemption covers only one deactivation.
            if (!_sharing && !DialogOpen) HidePanel();
        };
        Activated += (_, _) => _sharing = false;

        // Corners are re-rounded with the same radius of 14 on every resize.
        SizeChanged += (_, _) => RoundCorners(new WindowInteropHelper(this).Handle, 14);
        KeyDown += OnKeyDown;
        PreviewKeyDown += RecordKey;
        PreviewKeyUp += RecordKeyUp;
        _scrollTimer.Tick += (_, _) => AutoScroll();

        DragEnter += (_, e) =>
        {
            // The drop overlay appears only for importable data, and not while the panel is
            // dragging its own items out or while a sheet is open.
            if (!_draggingOut && SheetLayer.Visibility != Visibility.Visible && CanImport(e.Data))
            {
                Fade(DropLayer, true, 150);
            }
        };
        DragLeave += (_, _) => DropLayer.Visibility = Visibility.Collapsed;
        Drop += async (_, e) =>
        {
            // The overlay is collapsed before the guards, so it goes away even when the drop is
            // ignored.
            DropLayer.Visibility = Visibility.Collapsed;
            if (_draggingOut || SheetLayer.Visibility == Visibility.Visible) return;
            if (!await ImportData(e.Data)) ShowToast(L.T("Nothing To Add"));
        };

        ResetForSpace();
        Render();
    }

    // panel

    public void ShowPanel()
    {
        PlaceNearTray(this);
        Show();
        Activate();
        Focus();
        _clock.Start();
        Opened?.Invoke();
        // The pairing is acknowledged before the toast so that the toast is shown once.
        if (_engine.JustPaired)
        {
            _engine.AcknowledgePairing();
            ShowToast(L.T("Phone Paired"), ok: true);
        }
        Render();

        // Scaling starts from the tray corner, so the panel grows out of the tray.
        Root.RenderTransformOrigin = TrayCorner(this);
        if (Animate)
        {
            // An amplitude of 0.25 gives a slight overshoot as the scale moves from 0.92 to 1 over
            // 260 ms, while opacity fades in faster, over 160 ms.
            var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.25 };
            OpenScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            OpenScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            Root.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
    }

    public void ShowPage(string page)
    {
        // The checks are independent, and the final Render applies whatever they set. "none" sets
        // _deselected, so Selected returns null.
        if (page == "settings") _page = Page.Settings;
        if (page == "create") OpenSheet(Sheet.Create);
        if (page == "join") OpenSheet(Sheet.Join);
        if (page == "none") _deselected = true;
        if (page == "viewer")
        {
            // Returns early only when a visible non-file item exists; otherwise it falls through
            // to the final Render.
            if (Visible.FirstOrDefault(p => !p.IsFile) is { } first)
            {
                Render();
                OpenViewer(first);
                return;
            }
        }
        if (page == "confirm") AskClear(_engine, Page.Home);
        if (page == "invite")
        {
            _previewInvite = true;
            _page = Page.Invite;
        }
        if (page == "multi")
        {
            BeginSelecting(seed: false);
            // Seeds the selection with up to the first three visible items.
            foreach (LocalPhoto p in Visible.Take(3)) _multi.Add(p.Id);
        }
        Render();
    }

    public void HidePanel()
    {
        // Returns early when the panel is already hidden, so HiddenAt keeps the time of the first
        // hide.
        if (!IsVisible) return;
        HiddenAt = DateTime.Now;
        StopRecording();
        EndMarquee();
        _clock.Stop();
        _poll.Stop();
        // AddPhone and Confirm are not resumed on reopening; the panel comes back on Home.
        if (_page is Page.AddPhone or Page.Confirm) _page = Page.Home;
        ClosePopups();
        Hide();
    }

    // keys & drag

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // True only when Control is the sole modifier, so Ctrl+Shift+C does not match.
        bool command = Keyboard.Modifiers == ModifierKeys.Control;

        // While the viewer is open it takes Escape, Space, the arrows and Ctrl+C; any other key
        // returns unhandled and never reaches the shortcuts below.
        if (ViewerShown)
        {
            if (e.Key is Key.Escape or Key.Space) CloseViewer();
            else if (e.Key is Key.Left or Key.Up) ViewerStep(-1);
            else if (e.Key is Key.Right or Key.Down) ViewerStep(1);
            else if (command && e.Key == Key.C && Selected is { } current) CopyAndSay(current);
            else return;
            e.Handled = true;
            return;
        }

        // Escape backs out one level: sheet, then menu, then confirm, then sub-pages to their
        // parent, then any page to Home, then selection mode; on Home with nothing else open it
        // hides the panel.
        if (e.Key == Key.Escape)
        {
            if (SheetLayer.Visibility == Visibility.Visible) CloseSheet();
            else if (MenuLayer.Visibility == Visibility.Visible) CloseMenus();
            else if (_page == Page.Confirm) ConfirmCancel_Click(this, e);
            else if (_page is Page.AddPhone or Page.Workspace) GoTo(Page.Settings);
            else if (_page is Page.DeviceCode or Page.Invite) GoTo(Page.Workspace);
            else if (_page != Page.Home) GoTo(Page.Home);
            else if (_selecting) { EndSelecting(); RenderHome(); }
            else HidePanel();
            e.Handled = true;
            return;
        }

        // While a sheet or menu is open, or the key comes from a TextBox, the remaining keys are
        // left to that control.
        if (SheetLayer.Visibility == Visibility.Visible ||
            MenuLayer.Visibility == Visibility.Visible ||
            e.OriginalSource is TextBox)
        {
            return;
        }

        // The shortcuts below apply only on Home once the engine is Ready.
        if (_page != Page.Home || _engine.Phase != Phase.Ready) return;

        if (command && e.Key == Key.Z && _pending.Count > 0)
        {
            Undo();
            e.Handled = true;
        }
        else if (command && e.Key == Key.OemComma)
        {
            GoTo(Page.Settings);
            e.Handled = true;
        }
        else if (command && e.Key == Key.V)
        {
            Paste();
            e.Handled = true;
        }
        else if (command && e.Key == Key.A)
        {
            SelectAll_Click(this, e);
            e.Handled = true;
        }
        else if (command && e.Key == Key.C)
        {
            if (_selecting) MultiCopy_Click(this, e);
            else Copy_Click(this, e);
        }
        else if (e.Key == Key.Delete && _selecting)
        {
            MultiDelete_Click(this, e);
        }
        else if (e.Key == Key.Delete && Selected != null)
        {
            DeleteSelected_Click(this, e);
        }
        else if (e.Key == Key.Space && Selected is { } item)
        {
            ViewFullSize(item);
            e.Handled = true;
        }
        else if (e.Key is Key.Left or Key.Up or Key.Right or Key.Down)
        {
            MoveSelection(e.Key);
            e.Handled = true;
        }
    }

    // items

    private List<LocalPhoto> Everything =>
        _pending.Count != 0 && _pendingEngine == _engine
            ? _engine.Photos.Where(p => _pending.All(x => x.Id != p.Id)).ToList()
            : _engine.Photos.ToList();

    /// <summary>
    /// Everything drops pending deletes for the current engine. Visible then applies the filter
    /// only when the filter bar is shown and the filter is not the default; otherwise it returns
    /// Everything unchanged.
    /// </summary>
    private List<LocalPhoto> Visible =>
        !FiltersShown || _filter == default
            ? Everything
            : Everything.Where(p => ItemFilters.Matches(_filter, p)).ToList();

    /// <summary>
    /// Returns the visible item with _selectedId, or else the first visible item. If a filter hides
    /// the chosen item, the first shown one is used, and the result is null only when nothing is
    /// shown or _deselected is set.
    /// </summary>
    private LocalPhoto? Selected
    {
        get
        {
            if (_deselected) return null;
            List<LocalPhoto> shown = Visible;
            return shown.FirstOrDefault(p => p.Id == _selectedId) ?? shown.FirstOrDefault();
        }
    }

    // pages

    private void Render()
    {
        // While the engine is not Ready the pairing page replaces every other page, whatever _page
        // holds.
        bool pairing = _engine.Phase != Phase.Ready;
        Shown(PairingPage, pairing);
        Shown(HomePage, !pairing && _page == Page.Home);
        Shown(SettingsPage, !pairing && _page == Page.Settings);
        Shown(AddPhonePage, !pairing && _page == Page.AddPhone);
        Shown(SpacePage, !pairing && (_page is Page.Workspace or Page.DeviceCode or Page.Invite));
        Shown(ConfirmPage, !pairing && _page == Page.Confirm);
        SpaceTitleText.Text = _engine.IsWorkspace ? _engine.Name : L.T("Personal");

        if (pairing) RenderPairing();
        else if (_page == Page.Home) RenderHome();
        else if (_page == Page.Settings) RenderSettings();
        else if (_page == Page.AddPhone) RenderAddPhone();
        else if (_page == Page.Confirm) RenderConfirm();
        else RenderSpacePage();

        // The viewer sits on top of the page and is refreshed on every render.
        if (ViewerShown) RenderViewer();
    }

    private static void Shown(UIElement element, bool visible)
    {
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void GoTo(Page page)
    {
        StopRecording();
        _page = page;
        // Clearing this makes the space page rebuild for the new page.
        _builtSpacePage = null;
        _poll.Stop();
        if (page == Page.Invite)
        {
            _invite = null;
            _inviteError = null;
            _copiedWhat = null;
        }
        if (page == Page.DeviceCode)
        {
            _deviceCode = null;
            _deviceError = null;
            // Polling is handed the current device count (1 when info is missing); AddPhone passes
            // the phone count instead.
            StartPolling(SpaceEngine.Info?.Me?.Devices.Count ?? 1);
        }
        if (page == Page.AddPhone)
        {
            StartPolling(_spaces.Personal.Phones.Count);
        }
        Render();
    }

    private void ResetForSpace()
    {
        // Pending deletes belong to the previous engine, so they are committed before the state is
        // reset for the new one.
        CommitDelete();
        _page = Page.Home;
        _selectedId = _engine.Photos.FirstOrDefault()?.Id;
        _deselected = false;
        _selecting = false;
        _multi.Clear();
        _settingsWorkspace = null;
    }

    // shared and pairing

    private void RenderPairing()
    {
        ShowCode(QrImage, _engine.PairingCode);
        // The placeholder shows until the engine has a pairing code, and the failed and waiting
        // notes are switched by whether ErrorMessage is set.
        QrPlaceholder.Visibility = _engine.PairingCode == null ? Visibility.Visible : Visibility.Collapsed;
        PairingError.Text = L.Message(_engine.ErrorMessage);
        Shown(PairingFailed, _engine.ErrorMessage != null);
        Shown(PairingWaiting, _engine.ErrorMessage == null);
    }

    private void NoPhone_Click(object sender, RoutedEventArgs e)
    {
        // Clicking again while this menu is open closes it.
        if (_openMenu == "nophone")
        {
            CloseMenus();
            return;
        }

        Border card = MenuCard(300, 24, new Thickness(8));
        var rows = new StackPanel();
        rows.Children.Add(MenuItemRow("link", L.T("Join Workspace"), L.T("With an invite link or 6-digit code"), () =>
        {
            CloseMenus();
            OpenSheet(Sheet.Join);
        }));
        rows.Children.Add(MenuLine());
        rows.Children.Add(MenuItemRow("plus", L.T("Create Workspace"), L.T("Start one and invite people"), () =>
        {
            CloseMenus();
            OpenSheet(Sheet.Create);
        }));
        // A shortcut to open a workspace is offered only when one exists, and only the first.
        if (_spaces.Workspaces.FirstOrDefault() is { } first)
        {
            rows.Children.Add(MenuLine());
            rows.Children.Add(MenuItemRow("people", L.F("Open {0}", first.Name), L.T("You're already in it"), () =>
            {
                CloseMenus();
                _spaces.Select(first);
            }));
        }
        card.Child = rows;
        OpenMenuAt(card, NoPhoneButton, "nophone", false, false);
        Spin(NoPhoneChevron, 180);
    }

    private void RenderAddPhone()
    {
        ShowCode(AddPhoneQr, _spaces.Personal.PairingCode);
    }

    private void ShowCode(System.Windows.Controls.Image target, string? code)
    {
        // Tag is left as it is here, but the Source != null check below still forces a redraw when
        // the same code comes back later.
        if (code == null) { target.Source = null; return; }
        // the phone keeps polling for a pairer; redrawing the same code every few seconds only blinks it
        if (code == target.Tag as string && target.Source != null) return;
        // Each QR image keeps the code it shows in its Tag. A target still showing a picture is
        // redrawn only when its own code changes.
        target.Tag = code;
        target.Source = QrBitmap(code);
    }

    private static BitmapImage QrBitmap(string code)
    {
        using QRCodeGenerator gen = new();
        // Uses error-correction level M and 10 pixels per module; the PNG bytes are decoded by
        // Bitmap.
        byte[] png = new PngByteQRCode(gen.CreateQrCode(code, QRCodeGenerator.ECCLevel.M)).GetGraphic(10);
        return Bitmap(png);
    }

    // home

    private void RenderHome()
    {
        bool online = _engine.LooksOnline;
        StatusDot.Fill = FindResource(online ? "Green" : "Orange") as Brush;
        // When online, the text shows the people summary once info has arrived and a generic text
        // before that.
        StatusText.Text = online ? (_engine.Info is { } info ? L.People(info) : L.T("Connected")) : L.T("Reconnecting…");
        RenderTransfer();

        List<LocalPhoto> shown = Visible;
        // Emptiness is judged on Everything, not Visible, so a filter that matches nothing shows
        // NoMatchesCard instead of the empty state.
        bool hasAny = Everything.Count > 0;
        PhotosArea.Visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = !hasAny && !_engine.IsWorkspace ? Visibility.Visible : Visibility.Collapsed;
        SharedState.Visibility = !hasAny && _engine.IsWorkspace ? Visibility.Visible : Visibility.Collapsed;
        AddButton.Visibility = hasAny ? Visibility.Collapsed : Visibility.Visible;

        if (!hasAny)
        {
            // Only workspaces fill the shared-state card; the personal space shows the plain empty
            // state.
            if (_engine.IsWorkspace) RenderShared();
            FloatEmptyIcon();
            return;
        }

        if (!_marqueeActive)
            _multi.IntersectWith(shown.Select(p => p.Id));

        LocalPhoto? selected = Selected;
        // In selection mode the grid shows once something is chosen, or when nothing is selected.
        // With nothing chosen but a selected item, the preview card is shown instead.
        bool showsGrid = (_selecting && (_multi.Count > 0 || selected == null)) && shown.Count > 0;
        bool nothingMatches = shown.Count == 0;

        NoMatchesCard.Visibility = nothingMatches ? Visibility.Visible : Visibility.Collapsed;
        if (nothingMatches) NoMatchesTitle.Text = FilterEmptyTitle(_filter);
        PreviewCard.Visibility = !nothingMatches && !showsGrid && selected != null ? Visibility.Visible : Visibility.Collapsed;
        NoSelectionCard.Visibility = !nothingMatches && !showsGrid && selected == null ? Visibility.Visible : Visibility.Collapsed;
        MultiCard.Visibility = showsGrid ? Visibility.Visible : Visibility.Collapsed;
        if (showsGrid) RenderMulti(shown); else if (!nothingMatches) RenderPreview();

        // True when every shown item is chosen. For example, with 5 shown and all 5 in _multi the
        // pill reads "5 Selected" and the All button hides.
        bool allChosen = _selecting && _multi.Count > 0 && shown.All(p => _multi.Contains(p.Id));
        // Reads "Items" when any shown entry is a file and "Photos" otherwise, singular for a
        // count of 1.
        CountText.Text = allChosen ? L.F("{0} Selected", _multi.Count)
            : shown.Any(p => p.IsFile) ? L.F(shown.Count == 1 ? "{0} Item" : "{0} Items", shown.Count)
            : L.F(shown.Count == 1 ? "{0} Photo" : "{0} Photos", shown.Count);
        CountPill.Visibility = (!_selecting && !FiltersShown) || allChosen ? Visibility.Visible : Visibility.Collapsed;
        AllButton.Visibility = _selecting && !allChosen && shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FilterBar.Visibility = !_selecting && FiltersShown ? Visibility.Visible : Visibility.Collapsed;
        if (!_selecting && FiltersShown) RenderFilterBar();
        SelectButton.Visibility = _selecting ? Visibility.Collapsed : Visibility.Visible;
        DoneButton.Visibility = _selecting ? Visibility.Visible : Visibility.Collapsed;
        RenderGrid(shown);
    }

    // the icon drifts a little while there is nothing in the panel,
    // so the page never reads as stopped
    private void FloatEmptyIcon()
    {
        if (!Animate) return;
        foreach (var t in new[] { EmptyFloat, SharedFloat })
        {
            // RenderHome calls this on every render, so transforms that are already animating are
            // skipped rather than restarted.
            if (t.HasAnimatedProperties) continue;
            t.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(-2, 2, TimeSpan.FromSeconds(2.2))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                });
        }
    }

    private void RenderShared()
    {
        WorkspaceInfo? info = _engine.Info;
        List<WorkspacePerson> people = info?.People ?? new List<WorkspacePerson>();

        SharedFaces.Children.Clear();
        // At most four faces are drawn, then a "+N" face; 6 people give four faces and "+2".
        for (int i = 0; i < Math.Min(4, people.Count); i++)
            SharedFaces.Children.Add(Face(Initials(people[i], people), i));
        if (people.Count > 4) SharedFaces.Children.Add(Face($"+{people.Count - 4}", 4));
        SharedFaces.Visibility = people.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        SharedNobody.Visibility = people.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Other people's names come first, and "You" is added last when the list includes the
        // user.
        var names = people.Where(p => !p.IsMe).Select(p => p.Name).ToList();
        if (people.Any(p => p.IsMe)) names.Add(L.T("You"));
        PeopleNames.Text = Names(names);
        PeoplePill.Visibility = people.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // The invite prompt appears only when the user is alone or the list is empty, and info
        // allows inviting.
        SharedInvite.Visibility = people.Count <= 1 && (info?.MayInvite ?? false) ? Visibility.Visible : Visibility.Collapsed;

        // Info is requested once per engine while it is missing; later renders rely on Changed
        // firing when it arrives.
        if (info == null && _infoAsked.Add(_engine)) _engine.RefreshInfo();
    }
}
