using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ImageMagick;
using Microsoft.Win32;
using BelraTix.Core;
using Forms = System.Windows.Forms;

namespace BelraTix.Windows;

public partial class App : Application
{
    // BELRATIX_SERVER points the app at another relay, such as the stand-in on this machine.
    private static readonly Uri ServerUrl = new(Environment.GetEnvironmentVariable("BELRATIX_SERVER") ?? "https://api.relay-service.example");

    private Mutex? _instance;
    private EventWaitHandle? _showSignal;
    private Forms.NotifyIcon? _tray;
    private PanelWindow? _panel;
    private SyncEngine? _engine;
    private Spaces? _spaces;
    private LocalNetwork? _local;
    private IDisposable? _crashReporting;
    private EventWaitHandle? _sendSignal;
    private GlobalHotKeys? _hotKeys;
    private TrayMenu? _trayMenu;
    private DesktopWidget? _widget;
    private int _unseen;
    private string? _iconState;                 // what the plain glyph currently shows
    private DispatcherTimer? _reconnect;
    private readonly NoticeGrouper _notices = new();
    private readonly NoticeBurst _bursts = new();   // one banner per burst

    private readonly Dictionary<string, System.Windows.Threading.DispatcherTimer> _burstTimers = new();
    private readonly Dictionary<string, (SyncEngine Engine, LocalPhoto Item)> _burstLatest = new();

    // written by whichever instance loses the single-instance race, read by the one that
    // won
    private static string PendingLinkPath =>
        Path.Combine(Installer.DataDirectory, "pending-link.txt");
    private static string PendingSendPath =>
        Path.Combine(Installer.DataDirectory, "pending-send.txt");     // "Send to BelraTix" - same handoff

    // everything here that can throw runs under a single handler, so a failure during
    // startup is logged, reported and shown instead of the app closing without a word
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Installed before anything else so a failure in any later step is reported.
        _crashReporting = CrashReporting.Install(this);
        // The language is chosen before any text is built, since every L.T and L.F call below
        // depends on it.
        L.UseLanguage();
        base.OnStartup(e);
        HighContrast.Follow(this, () => _panel?.ContrastChanged());
        CrashLog.Install(this);
        // sync-core owns no crash handler; this is how its catches reach the log
        BelraTix.Core.CoreLog.Sink = (where, message) =>
            CrashLog.Write(where, new InvalidOperationException(message));
        try
        {
            await Start(e.Args);
        }
        catch (Exception ex)
        {
            CrashLog.Write("Startup", ex);
            Sentry.SentrySdk.CaptureException(ex);
            MessageBox.Show(
                L.F("BelraTix couldn't start. Details were saved in:\n{0}", CrashLog.LogPath),
                "BelraTix", MessageBoxButton.OK, MessageBoxImage.Warning);
            _tray?.Dispose();
            Shutdown();
        }
    }

    private async Task Start(string[] commandLine)
    {
        var args = LaunchArguments.Parse(commandLine);
        // Handled before the single-instance check, so it works while another copy is running.
        // StopRunningCopies ends that copy before the files are removed.
        if (args.Has("--uninstall"))
        {
            var confirm = MessageBox.Show(
                L.T("Remove BelraTix from this PC?\n\nYour photos stay in your Pictures folder."),
                L.T("Uninstall BelraTix"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.OK)
            {
                StopRunningCopies();
                Installer.Uninstall();
            }
            Shutdown();
            return;
        }

        // dev affordance: BELRATIX_PREVIEW=<page> renders the app against scratch data with
        // synthetic photos, for screenshots. never set on a real machine
        var preview = Environment.GetEnvironmentVariable("BELRATIX_PREVIEW");
        // Preview mode returns here, so it never installs itself, takes the instance mutex or
        // registers links.
        if (preview != null) { StartPreview(preview); return; }

        // a copy started from anywhere else installs itself and hands over to the installed one
        if (!Installer.RunningInstalled && !args.Has("--portable") && Installer.Install())
        {
            Process.Start(new ProcessStartInfo(Installer.InstalledExe,
                args.Has("--update") ? "--updated" : "--first-run") { UseShellExecute = true });
            Shutdown();
            return;
        }

        var link = args.Link;
        var sending = args.Send.ToList();    // "Send to BelraTix" - files to hand to the panel

        // one copy at a time - without this a second launch gets its own tray icon and its
        // own listeners on the same sockets, and what arrives is split between them. a
        // relaunch retries while the old process gets out of its own way, up to 15 seconds
        _instance = new Mutex(true, "Local\\BelraTix.Instance", out var first);
        // A plain second launch doesn't wait. Only a relaunch does, because the copy that started
        // it is still shutting down and still owns the mutex.
        if (!first && args.Has("--relaunch"))
        {
            try
            {
                first = _instance.WaitOne(TimeSpan.FromSeconds(15));
            }
            catch (AbandonedMutexException)
            {
                // If the previous owner ends without releasing the mutex, WaitOne throws.
                // Ownership still passes to this thread, so this counts as winning.
                first = true;
            }
        }
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\BelraTix.Show");
        _sendSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\BelraTix.Send");
        // The loser only writes a handoff file and sets a named event, then exits. All real work
        // happens in the copy that holds the mutex.
        if (!first)
        {
            // Files to send take precedence. When both files and a link are given, the link is
            // dropped and only the send event is set.
            if (sending.Count > 0)
            {
                // queue the files for the running copy to pick up as well as signalling it
                try
                {
                    Directory.CreateDirectory(Installer.DataDirectory);
                    // Appended rather than overwritten, so several launches that lose the race at
                    // once all add to one batch.
                    File.AppendAllLines(PendingSendPath, sending);
                }
                catch { }
                _sendSignal.Set();
                Shutdown();
                return;
            }
            if (link != null)
            {
                try
                {
                    Directory.CreateDirectory(Installer.DataDirectory);
                    // Only the newest link survives. A second link written before the first is
                    // picked up replaces it.
                    File.WriteAllText(PendingLinkPath, link);
                }
                catch { }
            }
            _showSignal.Set();
            Shutdown();
            return;
        }

        // A timeout of -1 waits forever, and executeOnlyOnce false keeps the registration alive,
        // so every Set is handled. The callback runs on a pool thread, so the panel is only
        // touched through the dispatcher.
        System.Threading.ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) => Dispatcher.Invoke(() =>
        {
            _panel?.ShowPanel();
            try
            {
                if (File.Exists(PendingLinkPath))
                {
                    var pending = File.ReadAllText(PendingLinkPath);
                    // Deleted straight after reading, so a later plain show signal doesn't reopen
                    // the same link.
                    File.Delete(PendingLinkPath);
                    _panel?.OpenLink(pending);
                }
            }
            catch { }
        }), null, -1, false);

        // BeginInvoke rather than Invoke, so the pool thread isn't held while SendPaths is
        // awaited.
        System.Threading.ThreadPool.RegisterWaitForSingleObject(_sendSignal, (_, _) => Dispatcher.BeginInvoke(async () =>
        {
            // the batch may span several signals if the listener was already busy;
            // drain the file each time and let Send() serialise anyway
            string[] queued;
            try
            {
                if (!File.Exists(PendingSendPath)) return;
                queued = File.ReadAllLines(PendingSendPath);
                File.Delete(PendingSendPath);
            }
            catch
            {
                return;
            }
            if (_panel != null)
                await _panel.SendPaths(queued.Where(f => f.Length > 0).Distinct().ToList());
        }), null, -1, false);

        if (Installer.RunningInstalled)
        {
            Installer.RegisterLinks();
            Installer.RegisterSendTo();
        }

        // Only the first letter is upper-cased. For example "alex" becomes "Alex's PC", and a
        // one-letter name is fine because raw[1..] is then empty.
        var machine = Environment.UserName is { Length: > 0 } raw
            ? L.F("{0}'s PC", $"{char.ToUpper(raw[0])}{raw[1..]}")
            : L.T("Windows PC");
        _engine = new SyncEngine(Installer.DataDirectory, new DpapiCredentialStore(
            Path.Combine(Installer.DataDirectory, "pairing.bin")), ServerUrl, machine, null);
        _spaces = new Spaces(_engine, Installer.DataDirectory,
            new DpapiWorkspaceStore(Path.Combine(Installer.DataDirectory, "workspaces.bin")),
            ServerUrl, machine);
        foreach (var engine in _spaces.All) Listen(engine);
        _spaces.EngineAdded += Listen;
        WatchPowerAndNetwork();
        _panel = new PanelWindow(_spaces);
        CreateTray();
        StartHotKeys();
        _panel.DesktopWidgetSwitched += ShowWidget;
        if (_spaces.Personal.Settings.DesktopWidget) ShowWidget(true);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        timer.Tick += (_, _) => { foreach (var sp in _spaces.All) sp.PurgeExpired(); };
        timer.Start();

        var updater = new Updater(ServerUrl);
        // The first tick comes one minute after start. The tick sets the interval to four hours,
        // so later checks are that far apart.
        var updates = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };   // first look shortly after starting
        updates.Tick += async (_, _) =>
        {
            updates.Interval = TimeSpan.FromHours(4);
            // While the panel is open the check is skipped, not stopped, and tried again on the
            // next tick.
            if (!Installer.RunningInstalled || _panel?.IsVisible == true) return;
            var installer = await updater.DownloadNewer();
            if (installer == null || _panel?.IsVisible == true) return;   // they've since opened it - don't interrupt them
            // Stopped before the installer starts, so no further tick can begin a second download
            // while this copy shuts down.
            updates.Stop();
            Process.Start(new ProcessStartInfo(installer, "--update") { UseShellExecute = true });
            _tray?.Dispose();
            Shutdown();
        };
        updates.Start();

        // Engines are started before the launch request below is acted on. LocalNetwork is only
        // created after they are running.
        await _spaces.StartAll();
        _local = new LocalNetwork(_engine);

        // Only one launch request is handled, in this order: link, files, relaunch. Each returns,
        // so the update and first-run prompts are skipped.
        if (link != null)
        {
            _panel.ShowPanel();
            _panel.OpenLink(link);
            return;
        }
        if (sending.Count > 0)
        {
            await _panel.SendPaths(sending);
            return;
        }
        if (args.Has("--relaunch"))
        {
            _panel.ShowPanel();
            _panel.ShowPage("settings");
            return;
        }
        if (args.Has("--updated"))
        {
            _tray!.ShowBalloonTip(3000, L.T("BelraTix updated"), L.T("You're on the newest version."), Forms.ToolTipIcon.None);
        }
        // The panel also opens on a normal start while nothing is paired and there are no
        // workspaces, so there is something to act on.
        if (args.Has("--first-run") || (_engine.Phase != Phase.Ready && _spaces.Workspaces.Count == 0))
        {
            _panel.ShowPanel();
            if (args.Has("--first-run"))
                _tray!.ShowBalloonTip(5000, L.T("BelraTix is ready"),
                    L.T("It lives here, next to the clock. Click the icon anytime."),
                    Forms.ToolTipIcon.None);
        }
    }

    // exists purely so screenshots can show pairing, the gallery, settings and about
    // without a phone attached, against scratch data in the temp folder
    private void StartPreview(string page)
    {
        var dir = Path.Combine(Path.GetTempPath(), "BelraTixPreview");
        // Each preview starts from empty scratch data. A folder that can't be deleted is simply
        // reused.
        try { Directory.Delete(dir, true); } catch { }

        // two passes so the second engine starts from the saved photos folder
        _engine = new SyncEngine(dir, new FileCredentialStore(Path.Combine(dir, "pairing.json")),
            ServerUrl, "Preview PC", null);
        _engine.Settings.PhotosFolder = Path.Combine(dir, "Photos");     // tidier in the shot
        _engine.Settings.Save();
        _engine = new SyncEngine(dir, new FileCredentialStore(Path.Combine(dir, "pairing.json")),
            ServerUrl, "Preview PC", null);
        _spaces = new Spaces(_engine, dir,
            new FileWorkspaceStore(Path.Combine(dir, "workspaces.json")), ServerUrl, "Preview PC");
        _panel = new PanelWindow(_spaces);
        CreateTray();

        if (page == "pairing")
        {
            _engine.Start();
            _panel.ShowPanel();
            return;
        }

        // synthetic photos: one gradient each, spaced out in time
        (string From, string To)[] gradients =
        [
            ("#B24BF3", "#FF8A3D"),
            ("#0A84FF", "#30D5C8"),
            ("#34C759", "#00C7BE"),
            ("#FF375F", "#FFD60A"),
            ("#5E5CE6", "#64D2FF"),
            ("#FF453A", "#FF9F0A"),
        ];
        var photos = page == "empty"
            ? new List<(DateTimeOffset, byte[], bool)>()
            : gradients.Select((g, i) =>
            {
                using var image = new MagickImage($"gradient:{g.From}-{g.To}", 800, 600);
                image.Format = MagickFormat.Jpg;
                // Photos are spaced 50 minutes apart, at 1, 51, 101… minutes ago. Only the fifth
                // gets true as its third value.
                return (DateTimeOffset.Now.AddMinutes(-1 - i * 50), image.ToByteArray(), i == 4);
            }).ToList();
        _engine.StartPreview(photos);

        // Invariant culture so "0.5" parses on any system locale. When the variable is unset,
        // TryParse fails and no transfer is shown.
        if (double.TryParse(Environment.GetEnvironmentVariable("BELRATIX_DEBUG_TRANSFER"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var progress))
            _engine.PreviewTransfer(progress);

        _panel.ShowPanel();
        _panel.ShowPage(page);
    }

    private void CreateTray()
    {
        _tray = new Forms.NotifyIcon
        {
            Icon = TrayIcon.Draw(0),
            Text = "BelraTix",
            Visible = true,
        };
        // left click shows or hides the panel, right click is the app's own menu
        _tray.MouseUp += (_, e) =>
        {
            if (e.Button != Forms.MouseButtons.Left) return;
            // A panel hidden less than 300 ms ago counts as still open. That way the click that
            // just hid it doesn't immediately show it again.
            if (_panel!.IsVisible || (DateTime.Now - _panel.HiddenAt).TotalMilliseconds < 300)
                _panel.HidePanel();
            else _panel.ShowPanel();
        };
        _tray.MouseUp += (_, e) => { if (e.Button == Forms.MouseButtons.Right) OpenTrayMenu(); };
        _tray.BalloonTipClicked += (_, _) => _panel?.ShowPanel();
        // whatever surfaces the list - the tray or the window itself - clears the mark
        _panel!.Opened += () => SetUnseen(0);
        _panel.Announce += Announce;
        // The glyph is drawn for the current theme. Passing the unchanged count still forces a
        // redraw, because SetUnseen clears the cached state.
        TrayIcon.OnThemeChange(() => Dispatcher.BeginInvoke(() => SetUnseen(_unseen)));

        // the OS notification wants a real image path - stage the app's own logo
        // once, in the data directory
        try
        {
            var logo = Path.Combine(Installer.DataDirectory, "Notification.png");
            if (!File.Exists(logo))
            {
                Directory.CreateDirectory(Installer.DataDirectory);
                using var source = GetResourceStream(new Uri("pack://application:,,,/Assets/Logo.png"))!.Stream;
                using var target = File.Create(logo);
                source.CopyTo(target);
            }
            Notifications.Register(logo);
        }
        catch { /* toast appears without a logo */ }
    }

    // a count on the icon itself, cleared the moment the list is opened
    private void SetUnseen(int count)
    {
        _unseen = count;
        // Without clearing this, UpdateIcon would see an unchanged state string and skip the
        // redraw.
        _iconState = null;                 // force a redraw
        UpdateIcon();
    }

    // a running transfer takes precedence over the unseen count; the icon is only
    // redrawn when what it shows actually changes
    private void UpdateIcon()
    {
        if (_tray == null || _spaces == null) return;   // both unset until Start gets past CreateTray
        // The first engine across all spaces with a transfer in progress decides the icon.
        var clicked = _spaces.All.Select(e => e.Transfer).FirstOrDefault(t => t != null);
        // The percent is part of the key, so redraws happen at most once per percent. For example
        // "send 42" becomes "send 43", not one redraw per Changed event.
        var state = clicked != null ? $"send {clicked.Percent}" : $"new {_unseen}";
        if (state == _iconState) return;
        _iconState = state;
        var previous = _tray.Icon;
        _tray.Icon = TrayIcon.Draw(_unseen, clicked?.Fraction);
        // The old icon is disposed only after the new one is assigned, so the tray never holds a
        // disposed icon.
        previous?.Dispose();
        _tray.Text = clicked != null ? L.F("BelraTix, sending, {0} percent", clicked.Percent)
                   : _unseen == 0    ? "BelraTix"
                   : _unseen == 1    ? L.T("BelraTix, 1 new photo")
                   : L.F("BelraTix, {0} new photos", _unseen);
    }

    private void Listen(SyncEngine engine)
    {
        // The engine is captured, so each handler knows which space the event came from.
        engine.PhotoArrived += (photo, jpeg, fresh) => OnPhotoArrived(engine, photo, jpeg, fresh);
        engine.ItemReceived += (item, from, notify) => OnItemReceived(engine, item, from, notify);
        engine.Changed += UpdateIcon;
        engine.BigSendFinished += photo => OnBigSendFinished(engine, photo);
    }

    // ItemReceived and PhotoArrived only ever fire on the receiving device, so this is
    // what tells the sender that a whole send has finished
    private void OnBigSendFinished(SyncEngine engine, LocalPhoto? photo)
    {
        UpdateIcon();                                   // percentage/thumbnail off
        if (_panel == null || _spaces == null) return;
        var place = _panel.PlaceName(engine);
        // With the panel open, a message inside the panel replaces the notification, and the
        // Notify setting doesn't apply.
        if (_panel.IsVisible)
        {
            _panel.Say(L.F("Sent to {0}", place), true);
            return;
        }
        if (!_spaces.Personal.Settings.Notify) return;
        var title = L.F("Sent to {0}", place);
        var body = photo?.DisplayName ?? L.T("Your photo is there.");
        // Show returns false when the OS notification fails. The tray balloon is then used
        // instead.
        if (!Notifications.Show(title, body, null,
                _ => Dispatcher.BeginInvoke(() => _panel?.ShowPanel()),
                null, null, null, null))
            _tray?.ShowBalloonTip(4000, title, body, Forms.ToolTipIcon.None);
    }

    // a status notification that opens the panel when clicked; the tray balloon is the
    // fallback when the OS notification can't be shown
    private void Announce(string title, string? body)
    {
        if (!Notifications.Show(title, body ?? "", null, _ => Dispatcher.BeginInvoke(() => _panel?.ShowPanel()),
                null, TimeSpan.FromSeconds(10), "status", null))
            _tray?.ShowBalloonTip(2500, title, body ?? " ", Forms.ToolTipIcon.None);
    }

    private void StartHotKeys()
    {
        try
        {
            // If shortcuts can't be registered, the error is logged and _hotKeys stays null. The
            // tray menu then shows no accelerators.
            _hotKeys = new GlobalHotKeys(_spaces!.Personal.Settings);
            _hotKeys.Pressed += Perform;
            _panel!.HotKeys = _hotKeys;
        }
        catch (Exception ex) { CrashLog.Write("Keyboard shortcuts", ex); }
    }

    private void Perform(HotKeyAction action)
    {
        if (_panel == null) return;
        switch (action)
        {
            case HotKeyAction.Open: _panel.Toggle(); break;
            case HotKeyAction.CopyLatest: _panel.CopyLatest(); break;
            case HotKeyAction.Upload: _panel.UploadFiles(); break;
            case HotKeyAction.UploadClipboard: _panel.UploadClipboard(); break;
        }
    }

    private void OpenTrayMenu()
    {
        if (_panel == null) return;
        _trayMenu ??= new TrayMenu();
        // The menu object is reused, but items are rebuilt on every open. This keeps the widget
        // checkmark and shortcut labels current.
        _trayMenu.Open(
        [
            new TrayMenu.Item("upload", L.T("Upload Files…"), Accel(HotKeyAction.Upload), () => Perform(HotKeyAction.Upload)),
            new TrayMenu.Item("clipboard", L.T("Upload Clipboard Item"), Accel(HotKeyAction.UploadClipboard), () => Perform(HotKeyAction.UploadClipboard)),
            new TrayMenu.Item("copy", L.T("Copy Latest Item"), Accel(HotKeyAction.CopyLatest), () => Perform(HotKeyAction.CopyLatest)),
            TrayMenu.Item.Separator,
            new TrayMenu.Item("panel", L.T("Open BelraTix"), Accel(HotKeyAction.Open), () => _panel.ShowPanel()),
            new TrayMenu.Item(_widget?.IsVisible == true ? "check" : "", L.T("Show Desktop Widget"), null,
                () => SwitchWidget(_widget?.IsVisible != true)),
            TrayMenu.Item.Separator,
            new TrayMenu.Item("power", L.T("Quit BelraTix"), null, Shutdown),
        ]);
    }

    // the shortcut shown next to a menu item, when shortcuts are switched on
    private string? Accel(HotKeyAction action)
    {
        var keys = _hotKeys;
        if (keys == null || !keys.On) return null;
        return keys.Text(action);
    }

    // the same switch the panel's settings row throws - written to the same place, so
    // whichever one throws it, the other's checkmark is right the next time it's opened
    private void SwitchWidget(bool on)
    {
        _spaces?.Personal.SetPreference(s => { s.DesktopWidget = on; });
        ShowWidget(on);
    }

    private void ShowWidget(bool on)
    {
        if (_spaces == null || _panel == null) return;
        if (!on)
        {
            // Hidden, not disposed, so turning the widget back on reuses the same window.
            if (_widget != null) _widget.Hide();
            return;
        }
        if (_widget == null)
        {
            _widget = new DesktopWidget(_spaces, _panel);
            _widget.HideRequested += () => SwitchWidget(false);
        }
        _widget.Render();
        _widget.Show();
    }

    private void OnPhotoArrived(SyncEngine engine, LocalPhoto photo, byte[] jpeg, bool fresh)
    {
        // when the panel is closed, this is what makes the tray glyph and tooltip say
        // anything at all
        if (_panel?.IsVisible != true) SetUnseen(_unseen + 1);

        if (!fresh) return;   // everything this PC already had isn't news
        // Auto-copy applies only to photos that are new to this PC, never to files.
        if (_engine!.Settings.AutoCopy && !photo.IsFile) PanelWindow.CopyPhoto(photo);
    }

    // a window that's already showing this engine and space never earns a banner at all
    private void OnItemReceived(SyncEngine engine, LocalPhoto item, Guid? from, bool notify)
    {
        if (!notify || _spaces == null || !_spaces.Personal.Settings.Notify) return;
        if (_panel?.IsVisible == true && _spaces.Current == engine) return;
        // Bursts and timers are kept per space. The personal space uses the fixed key "personal".
        var spaceKey = engine.Workspace?.SpaceId.ToString() ?? "personal";

        var groupKey = _notices.Add(spaceKey, SenderOf(engine, from), ReceivedNotice.KindOf(item), item.Id);

        // Each new item restarts its space's timer with the wait that _bursts returns. The banner
        // appears only once a burst goes quiet that long.
        var wait = _bursts.Add(spaceKey, groupKey, ReceivedNotice.KindOf(item), item.Id);
        _burstLatest[spaceKey] = (engine, item);
        if (!_burstTimers.TryGetValue(spaceKey, out var timer))
        {
            timer = new DispatcherTimer();
            // Stopping inside Tick makes the timer fire once per burst.
            timer.Tick += (_, _) => { timer.Stop(); ShowBurst(spaceKey); };
            _burstTimers[spaceKey] = timer;
        }
        timer.Stop();
        timer.Interval = wait;
        timer.Start();
    }

    private void ShowBurst(string spaceKey)
    {
        // The entry is removed, so a tick with nothing pending shows no banner.
        if (!_burstLatest.Remove(spaceKey, out var latest)) return;
        var (engine, item) = latest;
        var sender = engine.IsWorkspace ? engine.Name! : "Personal";
        var banner = _bursts.Take(spaceKey, sender, L.Spanish);
        if (banner == null) return;
        // Checked again because the panel may have been opened during the wait.
        if (_panel?.IsVisible == true && _spaces?.Current == engine) return;

        var body = banner.Body;

        // a single clean one knows exactly what arrived. anything else hands back to the
        // panel - each attachment's exact kind lives in its own row there
        var open = banner.OneSender && banner.Count == 1 && banner.Latest == item.Id;
        var attachment = open && !item.IsFile ? item.ThumbPath : null;

        var buttons = new List<Notifications.Button>();
        if (open)
        {
            // No Copy button when auto-copy has already put the photo on the clipboard. Files
            // always get one.
            if (!_engine!.Settings.AutoCopy || item.IsFile)
                buttons.Add(new Notifications.Button(L.T("Copy"), "copy"));
            buttons.Add(new Notifications.Button(L.T("Show in Folder"), "reveal"));
        }
        // Taken now, because clicking the banner should open the item the banner was built for.
        var newest = banner.Latest;
        if (!Notifications.Show("BelraTix", body, attachment,
            argument => Dispatcher.BeginInvoke(() =>
            {
                if (argument == "copy")
                    Announce(PanelWindow.CopyPhoto(item) ? L.T("Copied") : L.T("File Unavailable. It was moved or deleted."), null);
                else if (argument == "reveal" && !item.FileMissing)
                    PanelWindow.Reveal(item);
                else _panel?.OpenItem(engine, newest);
            }), buttons, null, banner.Tag, spaceKey))
            _tray?.ShowBalloonTip(4000, "BelraTix", body, Forms.ToolTipIcon.None);
    }

    // who a banner names: a workspace member, or the device the file came from
    private static string SenderOf(SyncEngine engine, Guid? from)
    {
        // Name fallbacks go from most to least specific: member or device name, then the first
        // phone, then a generic label.
        if (engine.IsWorkspace)
            return from is { } id && engine.Info?.MemberName(id) is { Length: > 0 } name
                ? name : L.T("Someone");
        if (from is { } fromId && engine.Devices.FirstOrDefault(d => d.Id == fromId)?.Name
            is { Length: > 0 } device) return device;
        return engine.Phones.FirstOrDefault()?.Name is { Length: > 0 } phone ? phone : L.T("Your phone");
    }

    // every other running copy, so the installed files can be removed
    private static void StopRunningCopies()
    {
        // Matched by process name, leaving out this process. Each copy gets up to three seconds to
        // exit.
        foreach (var process in Process
                     .GetProcessesByName("BelraTix")
                     .Where(p => p.Id != Environment.ProcessId))
        {
            try
            {
                process.Kill();
                process.WaitForExit(3000);
            }
            catch
            {
                // already gone, or not ours to stop
            }
        }
    }

    // starts a fresh copy of this same executable, then steps aside for it
    public void Relaunch()
    {
        var executable = Environment.ProcessPath;
        if (executable == null) return;
        try
        {
            // --portable is passed when running uninstalled, so the new copy doesn't install
            // itself. --relaunch makes it wait for this copy's mutex.
            Process.Start(new ProcessStartInfo(executable,
                                               Installer.RunningInstalled ? "--relaunch" : "--relaunch --portable")
                              { UseShellExecute = false });
        }
        catch
        {
            // If the new process can't be started, this copy keeps running.
            return; // keep running rather than dying half-relaunched
        }

        _tray?.Dispose();

        Shutdown();
    }

    // after sleep or a network change the engines' connections may be stale - reconnect
    // them once things have settled
    private void WatchPowerAndNetwork()
    {
        _reconnect = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Stopped on its first tick, so a burst of events leads to a single ReconnectAll.
        _reconnect.Tick += (_, _) => { _reconnect?.Stop(); _spaces?.ReconnectAll(); };
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
    }

    private void StopWatchingPowerAndNetwork()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        _reconnect?.Stop();
        // Set to null so a ReconnectSoon already queued on the dispatcher finds no timer and does
        // nothing.
        _reconnect = null;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) ReconnectSoon();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable) ReconnectSoon();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => ReconnectSoon();

    // raised on system threads - marshalled before it even looks at its
    // own timer, since DispatcherTimer belongs to the window's thread
    private void ReconnectSoon()
    {
        // Restarting the timer on every event moves reconnecting to two seconds after the last
        // event in a burst.
        Dispatcher.BeginInvoke(() => { if (_reconnect == null) return; _reconnect.Stop(); _reconnect.Start(); });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stopped first, so no reconnect starts while the engines are being shut down.
        StopWatchingPowerAndNetwork();
        _local?.Dispose();
        _hotKeys?.Dispose();
        if (_spaces != null) foreach (var engine in _spaces.All) engine.ShutDown();
        _tray?.Dispose();
        // The mutex is never released explicitly. A relaunched copy waiting on it takes it as
        // abandoned once this process has ended.
        _instance?.Dispose();
        _crashReporting?.Dispose();
        base.OnExit(e);
    }
}
