/*
 * Small helper classes that each hold a PanelWindow reference plus the controls or data one sheet,
 * page section or photo cell needs, so event handlers and async actions can reach the window
 * later. The create and join sheets re-check their text boxes on every edit to switch the action
 * button on or off. When the action runs, they call the window's workspace service and then either
 * close the sheet and navigate or show an error in the sheet parts. Photo cell helpers pass
 * clicks, presses, drags, hover and context-menu events to window methods, and the workspace page
 * helpers route buttons to navigation, sheets or confirmation requests. The enums name the
 * confirmation kinds, pages and sheets the window switches between.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinUiDrawing = System.Drawing;
using Point = System.Windows.Point;
using Media = System.Windows.Media;
using Controls = System.Windows.Controls;
using BelraTix.Core;

namespace BelraTix.Windows;

public partial class PanelWindow : Window
{
    private sealed partial class bn
    {
        /// <summary>
        /// Window that owns the workspace service and the sheet; every method here goes through it.
        /// </summary>
        public PanelWindow qk;
        public TextBox name;
        public TextBox member;
        public SheetParts parts;

        /// <summary>
        /// The workspace is created from the cleaned name and, when a member box exists, the
        /// cleaned member text. Only after the create succeeds is the sheet closed, the cached
        /// settings workspace reset and the invite page shown; any exception leaves the sheet open
        /// with an error instead.
        /// </summary>
        internal async Task ql()
        {
            try
            {
                await qk._spaces.Create(Clean(name.Text), Clean(member?.Text));
                qk.CloseSheet();
                qk._settingsWorkspace = null;
                qk.GoTo(Page.Invite);
            }
            catch
            {
                // The error goes to the window's current sheet parts, not to this instance's parts
                // field.
                ShowError(qk._sheetParts, L.T("Couldn't create it. Check your connection."));
            }
        }

        internal void qm()
        {
            // The name must be non-empty after cleaning; a member box, when present, must be
            // non-empty too, while a null member box means only the name counts.
            parts.Action.IsEnabled = Clean(name.Text).Length > 0 && (member == null || Clean(member.Text).Length > 0);
        }

        /// <summary>
        /// Both text boxes share this same re-check, so editing either one updates the button.
        /// </summary>
        internal void qn(object a, TextChangedEventArgs b)
        {
            qm();
        }

        internal void qo(object a, TextChangedEventArgs b)
        {
            qm();
        }

        internal bool qp()
        {
            return name.Focus();
        }
    }

    private sealed class bo
    {
        /// <summary>
        /// One pasted text that is read as a full invite link, a device code or a short invite
        /// code.
        /// </summary>
        public TextBox link;
        public PanelWindow qq;
        public TextBox member;
        public SheetParts parts;
        public FrameworkElement memberField;
        /// <summary>
        /// When true, and no device code is given, the member name box is shown and must be filled
        /// before the button is enabled.
        /// </summary>
        public bool askName;

        internal WorkspaceInvite qr()
        {
            // Parse failures are swallowed so half-typed text yields null rather than throwing on
            // each keystroke.
            try { return WorkspaceInvite.Parse(link.Text.Trim()); }
            catch { return null; }
        }

        internal WorkspaceDeviceCode qs()
        {
            return WorkspaceDeviceCode.TryParse(link.Text.Trim());
        }

        internal ShortInvite qt()
        {
            return ShortInvite.TryParse(link.Text);
        }

        /// <summary>
        /// A short invite's own code wins; otherwise the trimmed text is normalized as an invite
        /// code, which may be null.
        /// </summary>
        internal string qu()
        {
            return qt()?.Code ?? InviteCode.Normalized(link.Text.Trim());
        }

        internal async Task qv()
        {
            // Every reading of the text is taken once up front; a device code is tried first, then
            // a full invite or a short code.
            var device = qs();
            var invite = qr();
            var shortCode = qu();
            var reach = qt()?.Server;
            var parts = qq._sheetParts;
            try
            {
                if (device != null)
                {
                    await qq._spaces.AddThisDevice(device);
                }
                else if (invite != null || shortCode != null)
                {
                    var spaces = qq._spaces;
                    // A full invite is used as it is; only a short code needs a lookup, sent to
                    // the server named in the short invite if there is one.
                    var joined = invite ?? await spaces.InviteFromCode(shortCode, reach);
                    // Already a member of this one: just open it instead of joining again.
                    var existing = spaces.All.FirstOrDefault(workspace => workspace.Workspace?.SpaceId == joined.SpaceId);
                    if (existing != null) { qq.CloseSheet(); spaces.Select(existing); return; }
                    await spaces.Join(joined, Clean(member.Text));
                }
                // Reached after adding the device or joining, and also when no reading of the text
                // matched, in which case no request is sent.
                qq.CloseSheet();
                qq.GoTo(Page.Home);
            }
            catch (HttpFailure ex) when (ex.Status == 409)
            {
                // A 409 conflict is split by the server's error code: device limit, an owner that
                // cannot move, or otherwise a full workspace.
                ShowError(parts, ex.Code == "device_limit"
                    ? L.T("You already have two devices there.")
                    : ex.Code == "owner_cannot_move"
                        ? L.T("This PC is the owner there, so it stays as it is.")
                        : L.T("That workspace is full."));
            }
            catch (HttpFailure ex) when (ex.Status == 404 && shortCode != null)
            {
                // A 404 counts as a wrong code only when a short code was tried; otherwise it
                // falls through to the general HttpFailure message below.
                ShowError(parts, L.T("No invite has that code. Check the digits."));
            }
            catch (HttpFailure ex) when (ex.Status == 429)
            {
                ShowError(parts, L.T("Too many tries. Wait a minute."));
            }
            catch (HttpFailure ex) when (ex.Status == 403)
            {
                // The 403 wording depends on whether a device code or an invite was used.
                ShowError(parts, device != null
                    ? L.T("This code expired. Make a new one.")
                    : L.T("This invite expired. Ask for a new link."));
            }
            catch (HttpFailure)
            {
                ShowError(parts, L.T("Couldn't reach the server. Try again."));
            }
            catch (SyncException ex)
            {
                // Sync errors carry their own message, which is shown as it is.
                ShowError(parts, ex.Message);
            }
            catch
            {
                ShowError(parts, L.T("Couldn't reach the server. Try again."));
            }
        }

        internal void qw()
        {
            // Title, note, icon, button label, member field and button state are all rebuilt from
            // the current text on each edit.
            var device = qs();
            var invite = qr();
            parts.Title.Text = invite != null ? L.F("Join {0}", invite.Name) : L.T("Join Workspace");
            parts.Note.Text = device != null ? L.F("Adds this PC to {0}", device.Name)
                : qq._spaces.HasAccount ? L.T("Joins on all your devices") : L.T("End-to-end encrypted");
            parts.NoteIcon.Text = device != null ? "\uE7F8" : qq._spaces.HasAccount ? "\uE772" : "\uE72E";
            // While the window is busy the existing label is left as it is.
            parts.ActionLabel.Content = qq._busy ? parts.ActionLabel.Content : device != null ? L.T("Add This PC") : L.T("Join");
            Shown(memberField, device == null && askName);
            // A device code alone enables the button; otherwise an invite or short code must
            // parse, and a member name is needed only when askName is set.
            parts.Action.IsEnabled = device != null || ((invite != null || qu() != null) && (!askName || Clean(member.Text).Length > 0));
        }

        internal void qx(object a, TextChangedEventArgs b)
        {
            qw();
        }

        internal void qy(object a, TextChangedEventArgs b)
        {
            qw();
        }

        internal bool qz()
        {
            return link.Focus();
        }
    }

    private sealed class br
    {
        public StackPanel page;
        public PanelWindow ri;
        public SyncEngine engine;
        /// <summary>
        /// Code and link of the invite on display; the handlers below use only the link.
        /// </summary>
        public (string code, string link) invite;

        /// <summary>
        /// Adds an element to the page, setting its top margin to the given spacing (16 by default)
        /// and its bottom margin to 0 while keeping left and right; elements that are not
        /// FrameworkElements are added without any margin change.
        /// </summary>
        internal void rj(UIElement element, double top = 16)
        {
            if (element is FrameworkElement shares)
            {
                shares.Margin = new Thickness(shares.Margin.Left, top, shares.Margin.Right, 0);
            }
            page.Children.Add(element);
        }

        internal void rk(object s, RoutedEventArgs ev)
        {
            ri.ShareLink(engine, invite.link);
        }

        internal void rl(object s, RoutedEventArgs ev)
        {
            ri.CopyInvite(InviteText(engine, invite.link), "link");
        }

        internal void rm(object s, RoutedEventArgs ev)
        {
            ri._invite = null;  // New link
            // The cached invite, copied state and built page are cleared before Render, then the
            // invite is loaded again with true passed to LoadInvite.
            ri._copiedWhat = null;
            ri._builtSpacePage = null;
            ri.Render();
            ri.LoadInvite(engine, true);
        }
    }

    private enum ConfirmKind
    {
        DeletePhotos,
        ClearAll,
        Unpair,
        LeaveWorkspace,
        RemovePerson,
        RemovePhone,
        EnableAutoDelete,
    }

    private enum Page
    {
        Home,
        Settings,
        AddPhone,
        Workspace,
        Invite,
        DeviceCode,
        Confirm,
    }

    private enum Sheet
    {
        None,
        Create,
        Join,
        Rename,
        RenamePerson,
    }

    private sealed class bv
    {
        /// <summary>
        /// IDs the predicates test against; rt matches photos in the set, and ru and rv both match
        /// photos outside it.
        /// </summary>
        public HashSet<Guid> ids;

        internal bool rt(LocalPhoto p)
        {
            return ids.Contains(p.Id);
        }

        internal bool ru(LocalPhoto p)
        {
            return !ids.Contains(p.Id);
        }

        internal bool rv(LocalPhoto p)
        {
            return !ids.Contains(p.Id);
        }
    }

    private sealed class bw
    {
        /// <summary>
        /// Window paired with one workspace's engine, so each workspace page action calls back into
        /// the window for that engine.
        /// </summary>
        public PanelWindow rw;
        public SyncEngine engine;

        internal void rx()
        {
            rw.GoTo(Page.Invite);
        }

        internal void ry(bool on)
        {
            rw.SetMembersCanInvite(engine, on);
        }

        internal void rz()
        {
            rw.GoTo(Page.DeviceCode);
        }

        internal void sa()
        {
            rw.OpenSheet(Sheet.Rename);
        }

        internal void sb()
        {
            rw.AskClear(engine, Page.Workspace);
        }

        internal void sc()
        {
            // Leaving goes through the confirm page with an empty photo list and returns to the
            // workspace page.
            rw.Ask(new ConfirmRequest(ConfirmKind.LeaveWorkspace, engine, new List<LocalPhoto>(), Page.Workspace));
        }
    }

    private sealed class bx
    {
        public WorkspacePerson who;
        public bw sd;

        internal void se()
        {
            // Removing a person reuses the parent holder's window and engine and adds the person
            // to the request.
            sd.rw.Ask(new ConfirmRequest(ConfirmKind.RemovePerson, sd.engine, new List<LocalPhoto>(), Page.Workspace, who));
        }
    }

    private sealed class cc
    {
        public PanelWindow sl;
        public List<LocalPhoto> photos;
        public MouseButtonEventHandler sm;

        internal void sn(object a, MouseButtonEventArgs e)
        {
            // Stores where the press landed, in coordinates relative to the window.
            sl._dragStart = e.GetPosition(sl);
        }
    }

    private sealed class cd
    {
        public LocalPhoto photo;
        public cc so;

        internal void sp(object s, RoutedEventArgs ev)
        {
            // The whole photo list is passed along with the clicked photo.
            so.sl.OnCellClick(photo, so.photos);
        }

        internal void sq(object s, MouseButtonEventArgs ev)
        {
            so.sl.ViewFullSize(photo);
        }

        internal void sr(object s, MouseEventArgs e)
        {
            so.sl.DragOut(e, photo);
        }
    }

    private sealed class ce
    {
        public Grid frame;
        public ScaleTransform grow;
        public Border shadow;
        public Button cell;
        public cd ss;

        internal void st(object a, SizeChangedEventArgs e)
        {
            // The frame's second child, when it is a Border, is clipped to a rectangle of the new
            // size with 14-unit corner radii.
            if (frame.Children[1] is Border picture)
            {
                picture.Clip = new RectangleGeometry(new Rect(e.NewSize), 14, 14);
            }
        }

        internal void su(object s, MouseEventArgs ev)
        {
            Hover(grow, shadow, true);
        }

        internal void sv(object s, MouseEventArgs ev)
        {
            Hover(grow, shadow, false);
        }

        internal void sw(object a, ContextMenuEventArgs ev)
        {
            // Other popups are closed first, then this cell's menu is stored as the open one.
            ss.so.sl.ClosePopups();
            ss.so.sl._openContextMenu = cell.ContextMenu;
        }
    }

    private sealed class cf
    {
        public PanelWindow sx;
        public LocalPhoto photo;

        /// <summary>
        /// The icon uses the given color or the window's ink; a color also tints the text, and a
        /// disabled item is dimmed to 40% opacity.
        /// </summary>
        internal MenuItem sy(string header, string glyph, Action action, Brush color = null, bool enabled = true)
        {
            var item = new MenuItem { Header = header, Icon = new Glyph { Kind = glyph, Size = 16, Ink = color ?? sx.Ink }, IsEnabled = enabled };
            if (color != null)
            {
                item.Foreground = color;
            }

            if (!enabled)
            {
                item.Opacity = 0.4;
            }

            // The click runs the action and ignores the event arguments.
            item.Click += (_, _) => action();
            return item;
        }

        internal void sz()
        {
            sx.ViewFullSize(photo);
        }

        internal void ta()
        {
            sx.CopyAndSay(photo);
        }

        internal void tb()
        {
            sx.ShareFiles(new List<LocalPhoto> { photo });
        }

        internal void tc()
        {
            Reveal(photo);
        }

        internal void td()
        {
            sx.AskDelete(new List<LocalPhoto> { photo });
        }
    }

    private sealed class cg
    {
        public Action action;

        /// <summary>
        /// Lets a parameterless action serve as a routed event handler.
        /// </summary>
        internal void te(object s, RoutedEventArgs ev)
        {
            action();
        }
    }

    private sealed class dj
    {
        public ConfirmRequest c;
        public PanelWindow vk;

        internal int vl(SyncEngine e)
        {
            // Counts the engine's expired items for the request's day count.
            return e.ExpiredItems(c.Days).Count;
        }

        internal bool vm()
        {
            // Returns whether the confirm button took focus.
            return vk.ConfirmOk.Focus();
        }
    }
}
