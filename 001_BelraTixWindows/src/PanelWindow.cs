/*
 * Builds the panel's workspace pages: the invite sheet, the device-pairing code page and the
 * workspace settings page, each added to SpaceList as a fresh StackPanel or set of groups. Server
 * work (making an invite or device code, changing a setting) runs asynchronously through _spaces;
 * its result or error text is kept in fields, _builtSpacePage is cleared and Render is called, so
 * the page is rebuilt from those fields. A builder only starts a load when neither a result nor an
 * error is stored, which keeps rebuilds from sending a request each time. Invites are renewed on a
 * DispatcherTimer ahead of their server-side expiry.
 */
using Microsoft.Win32;
using BelraTix.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BelraTix.Windows;

public partial class PanelWindow : Window
{
    /// <summary>
    /// The engine of whichever space _spaces currently has selected.
    /// </summary>
    SyncEngine _engine => _spaces.Current;

    public DateTime HiddenAt { get; private set; }
    public event Action? Opened;

    // The dial roll and page motion are decorative; a person who asked for reduced motion gets the
    // precomputed end state and an immediate switch between pages.
    static bool Animate => SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;
    Brush Ink => (Brush)FindResource("Text");

    /// <summary>
    /// Lays out the invite page top to bottom from _invite and _inviteError; on the first build
    /// both are null, so it shows an empty QR card and starts LoadInvite, which fills them and
    /// triggers the rebuild.
    /// </summary>
    void BuildInvite(SyncEngine engine)
    {
        SpacePageTitle.Text = "";
        var page = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };

        // Local helper: the top margin spaces each element from the one above; a
        // non-FrameworkElement is added without a margin.
        void Add(UIElement element, double top)
        {
            if (element is FrameworkElement framed) framed.Margin = new Thickness(0, top, 0, 0);
            page.Children.Add(element);
        }

        Add(new TextBlock
        {
            Text = L.T("Invite People"), FontFamily = (FontFamily)FindResource("Display"),
            FontSize = 26, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
        }, 0);
        Add(Caption(L.T("Scan the QR code or enter the invite code."), "TextSecondary", 13), 4);
        Add(QrCard(_invite?.Url, 168), 16);
        // The error shows under the QR card; a failed request does not clear _invite, so a
        // previous code can still appear below it.
        if (_inviteError is { } inviteError) Add(Caption(inviteError, "Red", 12), 10);

        // What others can do with it: share it through Windows or copy the link.
        if (_invite is { } invite)
        {
            Add(CodeCard(invite.Code), 16);
            var actions = new DockPanel();
            var share = new Button { Style = (Style)FindResource("SheetButton"), Width = 64, Height = 44,
                Margin = new Thickness(10, 0, 0, 0), ToolTip = L.T("Share"),
                Background = new SolidColorBrush(Color.FromArgb(0x14, 255, 255, 255)), };
            share.Content = new TextBlock { Style = (Style)FindResource("Icon"), Text = "\uE72D", FontSize = 16 };
            // Docked right before the copy button is added, so the copy button takes the remaining
            // width of the DockPanel.
            share.Click += (_, _) => ShareLink(engine, invite.Code);
            DockPanel.SetDock(share, Dock.Right);
            actions.Children.Add(share);
            var copy = new Button { Style = (Style)FindResource("SheetButton"), Height = 44,
                Background = (Brush)FindResource("AccentFill"), };
            // The label flips to "Copied" only for the kind last copied, since CopyInvite records
            // "link" or "code" in _copiedWhat.
            var copied = _copiedWhat == "link";
            copy.Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new TextBlock { Style = (Style)FindResource("Icon"), Text = copied ? "\uE73E" : "\uE71B",
                    FontSize = 14, Margin = new Thickness(0, 0, 8, 0) },
                new TextBlock { Text = copied ? L.T("Copied") : L.T("Copy Link"), FontSize = 15,
                    FontWeight = FontWeights.SemiBold },
            }, };
            copy.Click += (_, _) => CopyInvite(invite.Url, "link");
            actions.Children.Add(copy);
            Add(actions, 16);
            var newInvite = new Button { Style = (Style)FindResource("PlainButton"),
                HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0) };
            newInvite.Content = new TextBlock { Text = L.T("Make a New Invite"), FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondary"), Margin = new Thickness(6, 3, 6, 3), };
            // Requests a fresh invite; the current one stays on screen until LoadInvite replaces
            // it.
            newInvite.Click += (_, _) => { _builtSpacePage = null; _ = LoadInvite(engine, fresh: true); };
            Add(newInvite, 12);
        }

        var info = engine.Info;
        // For example, with 3 people in a workspace whose MemberLimit is 10 this gives " · 3 of 10
        // people", appended to the expiry line; with no info yet the suffix is empty.
        var people = info != null ? L.F(" · {0} of {1} people", info.People.Count, info.MemberLimit) : "";
        // The expiry is shown as a short local time in the current culture; without a known expiry
        // the fixed two-and-a-half-hour wording is used.
        Add(Caption(engine.Info?.InviteExpiresAt is { } expires
            ? L.F("Works until {0}{1}", expires.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture), people)
            : L.F("Works for 2½ hours{0}", people), "TextTertiary", 12), 16);

        SpaceList.Children.Add(page); 
        // Starts the first load only; once a result or an error exists, later rebuilds leave
        // renewal to the timer in RenewInviteLater.
        if (_invite is null && _inviteError is null) _ = LoadInvite(engine, fresh: false);
    }

    // The invite code as an enlarged number, with a button to copy it.
    UIElement CodeCard(string code)
    {
        // Same "Copied" switch as the link button, keyed on "code", so copying one never marks the
        // other.
        var copied = _copiedWhat == "code";
        var row = new DockPanel();
        var copy = new Button { Style = (Style)FindResource("CircleButton"), Width = 40, Height = 40,
            ToolTip = L.T("Copy the code"), Background = new SolidColorBrush(Color.FromArgb(0x14, 255, 255, 255)), };
        copy.Content = new TextBlock { Style = (Style)FindResource("Icon"), Text = copied ? "\uE73E" : "\uE8C8",
            FontSize = 16 };
        copy.Click += (_, _) => CopyInvite(code, "code");
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(copy);
        var line = new Rectangle { Width = 1, Height = 44, Fill = new SolidColorBrush(Color.FromArgb(0x26, 255, 255, 255)),
            Margin = new Thickness(14, 0, 12, 0) };
        DockPanel.SetDock(line, Dock.Right);
        row.Children.Add(line);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = copied ? L.T("Copied") : L.T("Invite Code"), FontSize = 13,
            Foreground = (Brush)FindResource("TextSecondary") });
        // The 34-point code sits under the label inside a rounded card whose right edge holds the
        // copy button and a thin divider.
        text.Children.Add(RollingCode(code, 34));
        row.Children.Add(text);
        return new Border { CornerRadius = new CornerRadius(18), Background = (Brush)FindResource("Group"),
            BorderBrush = (Brush)FindResource("Rim"), BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 10, 12, 10), Child = row };
    }

    // The invite code the way a combination lock shows it: each digit sits in its own window and rolls
    // up to it on open, overshooting and settling back. A decoration: it reads as digits to
    // assistive technology, which is what it is.
    UIElement RollingCode(string code, double size)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Every character, digits or not, goes into the accessible name, spaced apart so it is
        // read one character at a time.
        AutomationProperties.SetName(panel, string.Join(' ', code.ToCharArray()));
        // Only digit characters get a wheel; any other character is dropped from the visual.
        var digits = code.Where(char.IsDigit).Select(c => c - '0').ToList();
        // With size 34, window = round(44.2) = 44 and width = round(21.08) = 21 device-independent
        // units per digit.
        var window = Math.Round(size * 1.3);
        var width = Math.Round(size * 0.62);
        for (var i = 0; i < digits.Count; i++)
        {
            // A blank gap before the fourth wheel splits a six-digit code into two groups of
            // three.
            if (i == 3) panel.Children.Add(new TextBlock { Text = " ", FontSize = size });

            // Two full laps of 0-9 above the digit, each line exactly the window's height.
            var wheel = new StackPanel();
            // 40 lines repeat 0-9 four times; the digit lines used run from 0-9 up to index 20-29,
            // and the rest stay below.
            for (var lap = 0; lap < 40; lap++)
                wheel.Children.Add(new TextBlock { Text = $"{lap % 10}", FontFamily = (FontFamily)FindResource("Display"),
                    FontSize = size, FontWeight = FontWeights.Bold, Height = window, Width = width,
                    TextAlignment = TextAlignment.Center, LineHeight = window, LineStackingStrategy = LineStackingStrategy.BlockLineHeight });
            // For digit 7 the target line is 27, so the wheel's resting offset is -27 × 44 =
            // -1188; the start of the animation, -7 × 44 = -308, shows the same digit, so the roll
            // passes through exactly twenty lines.
            var target = 20 + digits[i];
            // The transform starts at the final offset, so without animation the wheel already
            // shows the right digit.
            var roll = new TranslateTransform(0, -target * window);
            wheel.RenderTransform = roll;
            var viewport = new Canvas { Width = width, Height = window, ClipToBounds = true };
            viewport.Children.Add(wheel);
            // Angle 90 makes the gradient run top to bottom, fading the upper and lower fifth of
            // the window so neighbouring digits blur out.
            viewport.OpacityMask = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(System.Windows.Media.Colors.Transparent, 0),
                new GradientStop(System.Windows.Media.Colors.Black, 0.2),
                new GradientStop(System.Windows.Media.Colors.Black, 0.8),
                new GradientStop(System.Windows.Media.Colors.Transparent, 1),
            }, 90);
            panel.Children.Add(viewport);
            // Rolls only when motion is allowed and the code differs from the last one rolled;
            // each page rebuild (after a copy, for example) calls this again, and the check keeps
            // the same code from rolling twice.
            if (Animate && code != _rolledCode)
                roll.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(-digits[i] * window, -target * window, TimeSpan.FromSeconds(1.4))
                        { BeginTime = TimeSpan.FromSeconds(0.35 + i * 0.11),
                            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.12 },
                            FillBehavior = FillBehavior.HoldEnd });
        }
        _rolledCode = code;
        return panel;
    }

    /// <summary>
    /// Copies text, records which kind was copied for the "Copied" labels, and clears
    /// _builtSpacePage before Render, as every load here does, so the page is built anew.
    /// </summary>
    void CopyInvite(string text, string what)
    {
        Clipboard.SetText(text);
        _copiedWhat = what;
        _builtSpacePage = null;
        Render();
    }

    // Where the short codes refer to: the Spaces server this workspace lives on.
    static Uri InviteServer(SyncEngine engine) => engine.Workspace is { } workspace
                                                  && Uri.TryCreate(workspace.ServerUrl, UriKind.Absolute, out var server)
        ? server : ShortInvite.DefaultServer;

    // The invitation as it is shared or copied.
    static string InviteText(SyncEngine engine, string code) => ShortInvite.ShareText(engine.Name, code,
        InviteServer(engine), L.T("Join {0} on BelraTix, or type the code {1} in the app. {2}"));

    /// <summary>
    /// Closes open popups first, then hands the link, title and full invitation text to the Windows
    /// share panel for this window's handle.
    /// </summary>
    void ShareLink(SyncEngine engine, string code)
    {
        ClosePopups();
        // While the Windows share panel is open it carries keyboard focus, and the sheet closes
        // itself the moment it does not; where sharing is not available the link is copied instead.
        _sharing = true;
        var text = InviteText(engine, code);
        if (!Native.Share(new WindowInteropHelper(this).Handle,
            BelraTix.Core.ShortInvite.LinkFor(InviteServer(engine), code),
            L.F("Join {0} on BelraTix", engine.Name), text))
        {
            // When Share returns false the flag is reset, and the whole invitation text, not just
            // the link, is copied under the "link" kind and announced with a toast.
            _sharing = false;
            CopyInvite(text, "link");
            ShowToast(L.T("Link Copied"), true);
        }
    }

    /// <summary>
    /// In preview mode a fixed sample invite is shown without any server call or renewal timer.
    /// </summary>
    async Task LoadInvite(SyncEngine engine, bool fresh)
    {
        if (_previewInvite)
        {
            _invite = ("https://example.com/join#preview", "191292");
            _builtSpacePage = null;
            Render();
            return;
        }
        // _inviteError is cleared only on success; on failure the old _invite is left in place.
        try { _invite = await _spaces.Invite(engine, fresh); _inviteError = null; }
        catch { _inviteError = L.T("Couldn't make the invite. Check your connection."); }
        _builtSpacePage = null;
        Render();
        // Scheduled after success and failure alike, so a failed request is retried when the timer
        // fires.
        RenewInviteLater(engine);
    }

    // The invite expires on the server; an invitation left open in this panel must not show a code
    // that no longer works. A fresh one comes shortly before the old expires, so nobody reads over a gap.
    void RenewInviteLater(SyncEngine engine)
    {
        // Any earlier timer is stopped first, so at most one renewal is pending.
        _inviteTimer?.Stop();
        // Time left before expiry minus Spaces.InviteMargin; without a known expiry, one minute.
        var wait = engine.Info?.InviteExpiresAt is { } expires
            ? expires - DateTimeOffset.UtcNow - Spaces.InviteMargin
            : TimeSpan.FromMinutes(1);
        // Clamped to 30 seconds – 1 hour: a wait of 10 seconds or a negative one (already past the
        // margin) becomes 30 seconds, a wait of 3 hours becomes 1 hour.
        var delay = TimeSpan.FromTicks(Math.Clamp(wait.Ticks, TimeSpan.FromSeconds(30).Ticks, TimeSpan.FromHours(1).Ticks));
        _inviteTimer = new DispatcherTimer { Interval = delay };
        _inviteTimer.Tick += (_, _) =>
        {
            _inviteTimer?.Stop();
            // Renews with fresh: false, and only when the page has a result or an error to
            // replace.
            if (_invite is not null || _inviteError is not null) _ = LoadInvite(engine, fresh: false);
        };
        _inviteTimer.Start();
    }

    /// <summary>
    /// Shows a QR card for the one-time device code; as on the invite page, the first build finds
    /// neither code nor error and starts LoadDeviceCode.
    /// </summary>
    void BuildDeviceCode(SyncEngine engine)
    {
        SpacePageTitle.Text = L.T("Add Your Other Device");
        var page = new StackPanel { Margin = new Thickness(8, 30, 8, 0) };
        page.Children.Add(QrCard(_deviceCode, 190));
        var captionText = Caption(L.T("Scan this with BelraTix on your phone. It works once, for 10 minutes."),
            "TextSecondary", 13);
        captionText.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(captionText);
        if (_deviceError is { } error)
        {
            var errorText = Caption(error, "Red", 12);
            errorText.Margin = new Thickness(0, 14, 0, 0);
            page.Children.Add(errorText);
        }
        if (_deviceCode is { } code)
        {
            // Copies straight to the clipboard with a toast, without the page rebuild CopyInvite
            // does.
            var copy = PushButton(L.T("Copy Code"), () => { Clipboard.SetText(code); ShowToast(L.T("Code Copied"), true); });
            copy.HorizontalAlignment = HorizontalAlignment.Center;
            copy.Margin = new Thickness(0, 14, 0, 0);
            page.Children.Add(copy);

            // The alternative to the camera when the other device is a computer: the code is pasted
            // into the app there.
            var footnote = Caption(L.T("For a computer: paste it in BelraTix → Join Workspace."),
                                   "TextTertiary", 12);
            footnote.Margin = new Thickness(0, 14, 0, 0);
            page.Children.Add(footnote);
        }
        SpaceList.Children.Add(page);
        if (_deviceCode is null && _deviceError is null) _ = LoadDeviceCode(engine);
    }

    async Task LoadDeviceCode(SyncEngine engine)
    {
        // No renewal timer here; the code stays as loaded until the page state is cleared
        // elsewhere.
        try { _deviceCode = await _spaces.DeviceCode(engine); }
        catch (HttpFailure failure) when (failure.Status == 409)
        { _deviceError = L.F("You already have two devices in {0}.", engine.Name); }
        catch { _deviceError = L.T("Couldn't make the code. Check your connection."); }
        _builtSpacePage = null;
        Render();
    }

    void BuildWorkspace(SyncEngine engine)
    {
        var info = engine.Info;
        // Ownership decides the Remove buttons, the members-invite switch, Rename and whether the
        // last row deletes or leaves.
        var mine = info?.IsOwner ?? false;
        SpacePageTitle.Text = engine.Name;

        var people = new List<UIElement>();
        foreach (var person in info?.People ?? [])
        {
            var who = person;
            // The owner sees Remove on everyone but themself; otherwise the row shows "You" for
            // the current user, "Owner" for the owner, and nothing for anyone else.
            var trailing = mine && !who.IsMe ? Plain(L.T("Remove"), () => Ask(new(ConfirmKind.RemovePerson, engine, [], Page.Workspace, who))) : person.IsMe ? new TextBlock { Text = L.T("You"), Foreground = (Brush)FindResource("TextSecondary") } : person.IsOwner ? (UIElement)new TextBlock { Text = L.T("Owner"), Foreground = (Brush)FindResource("TextSecondary") } : null;
            people.Add(Row("person", who.Name, null, trailing));
        }
        if (info?.MayInvite == true)
            people.Add(Tap("plus", L.T("Invite People…"), () => GoTo(Page.Invite), chevron: true));
        // Before info arrives this reads "0 of 10", with 10 as the fallback member limit.
        SpaceList.Children.Add(Group(L.F("People · {0} of {1}", info?.People.Count ?? 0, info?.MemberLimit ?? 10), null, people.ToArray()));

        if (mine)
        {
            // While a change is in flight the switch shows the requested value, then falls back to
            // the server's setting; on.
            var membersInvite = _membersInvitePending ?? info?.MembersInvite ?? true;
            SpaceList.Children.Add(Group(null, L.T("When this is off, only you can invite people."),
                            Row("people", L.T("Members Can Invite"), null,
                                Switch(membersInvite, on => _ = SetMembersCanInvite(engine, on), name: L.T("Members Can Invite")), null, false)));
        }

        // The lifted comparison is false when info or Me is null, so the device row appears only
        // once fewer than two devices are known.
        if (!_spaces.HasAccount && info?.Me?.Devices.Count < 2)
            SpaceList.Children.Add(Group(L.T("Your Devices"), null, Tap("iphone", L.T("Add Your Other Device…"), () => GoTo(Page.DeviceCode), chevron: true)));

        var leave = new List<UIElement>();
        if (mine) leave.Add(Tap("pencil", L.T("Rename…"), () => OpenSheet(Sheet.Rename)));
        var sharedCount = engine.Photos.Count;
        // Disabled with "Nothing to Clear" when the engine holds no photos; otherwise the row
        // shows the count.
        leave.Add(Tap("trash", L.T("Clear All…"), () => AskClear(engine, Page.Workspace), red: true, value: sharedCount > 0 ? $"{sharedCount}" : L.T("Nothing to Clear"), enabled: sharedCount > 0));
        // The owner is the only one who can take the workspace down, and the sign says so;
        // everyone else leaves it.
        leave.Add(Tap(mine ? "trash" : "exit", mine ? L.T("Delete Workspace…") : L.T("Leave Workspace…"), () => Ask(new(ConfirmKind.LeaveWorkspace, engine, [], Page.Workspace)), red: true));
        SpaceList.Children.Add(Group(L.T("Workspace"),
            L.T("What you sent is deleted for everyone; what others sent only leaves this PC."), leave.ToArray()));
        if (_workspaceError is { } workspaceError)
            SpaceList.Children.Add(new TextBlock { Text = workspaceError, FontSize = 12, Foreground = (Brush)FindResource("Red"), Margin = new Thickness(14, 0, 0, 0) });

        // With no info yet the page is built from defaults and a refresh is requested.
        if (info is null) engine.RefreshInfo();
    }

    async Task SetMembersCanInvite(SyncEngine engine, bool on)
    {
        // Set before the request so a rebuild during the await keeps showing the chosen position.
        _membersInvitePending = on;
        try { await _spaces.SetMembersCanInvite(engine, on); _workspaceError = null; }
        catch { _workspaceError = L.T("Couldn't change it. Check your connection."); }
        // Cleared whether the request succeeded or failed, so the switch reads from engine.Info
        // again on the next build.
        _membersInvitePending = null;
        _builtSpacePage = null;
        Render();
    }
}
