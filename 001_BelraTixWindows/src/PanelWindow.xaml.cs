/*
 * Runs the panel's confirm page and a few entry points that other code calls on the panel. Ask and
 * its helpers store a ConfirmRequest in _confirm and switch to the confirm page. RenderConfirm
 * builds the title, message, button text and hero picture from that request. ConfirmOk_Click or
 * ConfirmCancel_Click then uses the request, clears it and moves to another page. The public
 * methods let outside code report text, toggle the panel, copy an item or start a file upload, and
 * they check whether the panel is visible and the engine is ready before acting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using QRCoder;
using BelraTix.Core;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace BelraTix.Windows;

/// <summary>
/// The panel, as one surface that moves between pages: the pairing QR, photos, and the spaces. The
/// work itself lives in SyncEngine and Spaces.
/// </summary>
public partial class PanelWindow : Window
{
    /// <summary>
    /// Covers every space, not just the one on screen: confirm pages sum expired items across all
    /// of it, and leaving, removing people and setting keep days go through it.
    /// </summary>
    private readonly Spaces _spaces;
    /// <summary>
    /// The question being asked, or null when there is none; RenderConfirm falls back to Home when
    /// it finds null, and both buttons clear it.
    /// </summary>
    private ConfirmRequest? _confirm;
    private ItemFilter _filter;
    private HotKeyAction? _recording;
    private System.Windows.Point _marqueeStart;
    private bool _marqueeDown;
    private bool _marqueeActive;
    private global::Windows.UI.ViewManagement.UISettings? _uiSettings;
    /// <summary>
    /// Set to null after leaving a workspace succeeds, so settings no longer refer to the space
    /// that is gone.
    /// </summary>
    private SyncEngine? _settingsWorkspace;
    private (Page, SyncEngine)? _builtSpacePage;
    private (string Url, string Code)? _invite;
    private string? _inviteError;
    private string? _copiedWhat;
    private string? _deviceCode;
    private string? _deviceError;
    private string? _pendingLink;
    private string? _workspaceError;
    private bool _previewInvite;
    private bool? _membersInvitePending;
    private Sheet _sheet;
    private bool _busy;
    private SheetParts? _sheetParts;
    private string? _rolledCode;
    private DispatcherTimer? _inviteTimer;
    private Page _page;
    private SyncEngine? _pendingEngine;
    private Glyph? _addGlyph;
    /// <summary>
    /// After a confirmed delete, holds the card that takes the deleted one's place, and _deselected
    /// is set when no such card is left.
    /// </summary>
    private Guid? _selectedId;
    private bool _deselected;
    private bool _selecting;
    private Guid? _anchorId;
    private int _pollStart;
    private bool _moving;
    private System.Windows.Point _dragStart;
    private bool _draggingOut;
    private bool _sharing;
    private bool _glass;
    private const string SupportAddress = "support@photoapp.example";
    private const string PrivacyPolicy = "https://api.photoapp.example/privacy";
    private string? _openMenu;
    private System.Windows.Controls.ContextMenu? _openContextMenu;

    /// <summary>
    /// Ask, and move onto the confirm page. The question and what happens if you say yes are written
    /// where they're asked, and the page becomes them, which reads more than a dialog box.
    /// </summary>
    private void Ask(ConfirmRequest request)
    {
        // Popups are closed first so none stays open over the confirm page.
        ClosePopups();
        _confirm = request;
        GoTo(Page.Confirm);
    }

    /// <summary>What to do after a confirmed delete: which list, which page to go back to.</summary>
    private void AskDelete(List<LocalPhoto> photos) => Ask(new ConfirmRequest(
        ConfirmKind.DeletePhotos, _engine, photos, Page.Home));

    /// <summary>What to do after a confirmed clear. Backing out returns to where you were.</summary>
    private void AskClear(SyncEngine engine, Page back) => Ask(new ConfirmRequest(
        ConfirmKind.ClearAll, engine, [], back));

    /// <summary>
    /// Several items say Photos only when none is a file, so 3 pictures give "Delete 3 Photos?" and
    /// 2 pictures plus a file give "Delete 3 Items?". A single file is named as a video or a file
    /// by its display name, with a null name checked as empty.
    /// </summary>
    private static string DeleteHeadline(List<LocalPhoto> photos)
    {
        if (photos.Count != 1) return photos.All(p => !p.IsFile) ? L.F("Delete {0} Photos?", photos.Count) : L.F("Delete {0} Items?", photos.Count);
        var photo = photos[0];
        return photo.IsFile
            ? FileKinds.Of(photo.DisplayName ?? "") == FileKind.Video ? L.T("Delete This Video?") : L.T("Delete This File?")
            : L.T("Delete This Photo?");
    }

    private void RenderConfirm()
    {
        // Without a pending request there is nothing to show, so the page sends you Home instead
        // of drawing a blank question.
        if (_confirm is not { } confirm) { GoTo(Page.Home); return; }
        var engine = confirm.Engine;
        var one = confirm.Photos.Count == 1;
        // This is the whole space's count, not the request's; only the ClearAll wording uses it.
        var count = engine.Photos.Count;
        var name = engine.Name;
        // A space with no Info is treated as one you don't own, so it reads Leave rather than
        // Delete.
        var isOwner = engine.Info?.IsOwner ?? false;
        // Only what you would lose, counted the way Keep Them counts it.
        var expired = confirm.Kind == ConfirmKind.EnableAutoDelete
            ? _spaces.All.Sum(e => e.ExpiredItems(confirm.Days).Count) : 0;
        // Decides between Photos and Items wording on the button when more than one is chosen.
        var allPhotos = confirm.Photos.All(p => !p.IsFile);

        // The default arm here and in the switches below is what RemovePerson, and any kind
        // without its own arm, shows.
        ConfirmPageTitle.Text = confirm.Kind switch
        {
            ConfirmKind.DeletePhotos => L.T("Delete"),
            ConfirmKind.ClearAll => L.T("Clear All"),
            ConfirmKind.Unpair => L.T("Unpair"),
            ConfirmKind.LeaveWorkspace => isOwner ? L.T("Delete Workspace") : L.T("Leave Workspace"),
            ConfirmKind.RemovePhone => L.T("Remove Device"),
            ConfirmKind.EnableAutoDelete => L.T("Keep Photos"),
            _ => L.T("Remove"),
        };
        ConfirmTitle.Text = confirm.Kind switch
        {
            ConfirmKind.DeletePhotos => DeleteHeadline(confirm.Photos),
            ConfirmKind.ClearAll => L.T("Clear All Photos?"),
            ConfirmKind.Unpair => L.T("Unpair This PC?"),
            ConfirmKind.LeaveWorkspace => isOwner ? L.F("Delete {0}?", name) : L.F("Leave {0}?", name),
            ConfirmKind.RemovePhone => L.F("Remove {0}?", confirm.Phone?.Name ?? L.T("This Phone")),
            ConfirmKind.EnableAutoDelete => L.F("Delete {0} Old Items Now?", expired),
            _ => L.F("Remove {0}?", confirm.Person?.Name),
        };
        // In a workspace, one item checks CanDeleteForEveryone alone and several check that all
        // pass; any mix gets the split message. Outside a workspace only this PC is mentioned.
        ConfirmMessage.Text = confirm.Kind switch
        {
            ConfirmKind.DeletePhotos => engine.IsWorkspace && one
                ? engine.CanDeleteForEveryone(confirm.Photos[0]) ? L.F("It will be removed for everyone in {0}.", name) : L.T("Someone else sent this, so it's only removed from this PC.")
                : engine.IsWorkspace ? confirm.Photos.All(engine.CanDeleteForEveryone) ? L.F("They will be removed for everyone in {0}.", name) : L.F("What you sent is removed for everyone in {0}; the rest only from this PC.", name)
                : one ? L.T("It will be removed from this PC.") : L.T("They will be removed from this PC."),
            ConfirmKind.ClearAll => count == 1
                ? L.F("1 item will be removed from this PC. This can't be undone.", count)
                : count == 0 ? L.T("Nothing to clear.") : L.F("{0} items will be removed from this PC. This can't be undone.", count),
            ConfirmKind.Unpair => L.T("Saved photos stay on this PC. You'll need to scan a new code on your phone to send photos again."),
            ConfirmKind.LeaveWorkspace => isOwner ? L.T("It will be deleted for everyone in it. What's already saved on each device stays there.") : _spaces.HasAccount ? L.T("You'll leave on all your devices, and need a new invite to come back.") : L.T("You'll need a new invite to come back."),
            ConfirmKind.RemovePhone => L.T("Your phone and this PC stop syncing, here and in your workspaces. What's saved stays on both. To connect again, pair them with a new code."),
            ConfirmKind.EnableAutoDelete => L.F("{0} items on this PC are older than {1} days, so they'll be deleted now.", expired, confirm.Days),
            _ => L.T("Their devices leave the workspace. What they already have stays on their devices."),
        };
        // RemovePhone has no arm here, so its button reads Remove through the default.
        ConfirmOkText.Text = confirm.Kind switch
        {
            ConfirmKind.DeletePhotos => one ? L.T("Delete")
                : allPhotos ? L.F("Delete {0} Photos", confirm.Photos.Count) : L.F("Delete {0} Items", confirm.Photos.Count),
            ConfirmKind.ClearAll => count == 1 ? L.T("Delete 1 Item") : L.F("Delete {0} Items", count),
            ConfirmKind.Unpair => L.T("Unpair"),
            ConfirmKind.LeaveWorkspace => isOwner ? L.T("Delete Workspace") : L.T("Leave"),
            ConfirmKind.EnableAutoDelete => L.F("Keep {0} Days and Delete {1}", confirm.Days, expired),
            _ => L.T("Remove"),
        };
        // Clearing nothing is not worth asking about, and says so before you find out.
        ConfirmOk.IsEnabled = confirm.Kind is not ConfirmKind.ClearAll || count != 0;

        // The hero is rebuilt on each render so only the current request's picture shows; an owner
        // deleting a workspace falls through to the trash badge.
        ConfirmHero.Children.Clear();
        ConfirmHero.Children.Add(confirm.Kind switch
        {
            ConfirmKind.DeletePhotos when one => PhotoHero(confirm.Photos[0]),
            ConfirmKind.DeletePhotos => StackHero(confirm.Photos),
            ConfirmKind.Unpair or ConfirmKind.RemovePhone => RedBadge("iphone", 84),
            ConfirmKind.RemovePerson => RedBadge("person", 84),
            ConfirmKind.LeaveWorkspace when !isOwner => RedBadge("exit", 84),
            ConfirmKind.EnableAutoDelete => RedBadge("clock", 84),
            _ => RedBadge("trash", 84),
        });
        // Focus is queued on the dispatcher, so it runs after this render returns.
        Dispatcher.BeginInvoke(() => ConfirmOk.Focus());
    }

    /// <summary>One photo at full bleed, the way you last saw it, with the tile's own trash badge.</summary>
    private UIElement PhotoHero(LocalPhoto photo)
    {
        // The box is the hero's fixed size, and the inner clip uses the same size and the 22
        // radius so the picture's corners follow the rounded frame.
        var box = new Grid { Width = 210, Height = 158 };
        var image = photo.IsFile
            ? (UIElement)FileTile(photo, 0, 158)
            : new Image { Source = Thumb(photo.ThumbPath, 420), Stretch = Stretch.UniformToFill };
        box.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(22),
            Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 8, Direction = 270, Opacity = 0.25 },
            Child = new Border { Child = image, Clip = new RectangleGeometry(new System.Windows.Rect(0, 0, 210, 158), 22, 22) },
        });
        var badge = RedBadge("trash", 40);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Bottom;
        // Negative margins push the badge 10 past the bottom right corner so it overlaps the
        // photo's edge.
        badge.Margin = new Thickness(0, 0, -10, -10);
        box.Children.Add(badge);
        return box;
    }

    /// <summary>Several photos stacked the way the pile card stacks them, for the count of them.</summary>
    private UIElement StackHero(List<LocalPhoto> photos)
    {
        var box = new Grid { Width = 230, Height = 170 };
        // Up to three items are paired with their index and added in reverse, so index 0 is added
        // last and lies on top. Index 1 turns 6 degrees and shifts 10 right, and index 2 turns -12
        // and shifts 20 left; index 0 stays straight.
        foreach (var (photo, index) in photos.Take(3).Select((p, i) => (p, i)).Reverse())
        {
            var sign = index % 2 == 0 ? -1 : 1;
            var image = photo.IsFile
                ? (UIElement)FileTile(photo, 0, 150)
                : new Image { Source = Thumb(photo.ThumbPath, 300), Stretch = Stretch.UniformToFill };
            box.Children.Add(new Border
            {
                Width = 150, Height = 150, CornerRadius = new CornerRadius(20),
                Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = 0.25 },
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(index * 6 * sign),
                        new TranslateTransform(index * 10 * sign, 0),
                    },
                },
                Child = new Border
                {
                    Child = image,
                    Clip = new RectangleGeometry(new System.Windows.Rect(0, 0, 150, 150), 20, 20),
                },
            });
        }
        var badge = RedBadge("trash", 40);
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Bottom;
        badge.Margin = new Thickness(0, 0, 6, -8);
        box.Children.Add(badge);
        return box;
    }

    /// <summary>A red hero badge with the tile's white glyph, for the questions that aren't about a photo.</summary>
    private FrameworkElement RedBadge(string glyph, double size)
    {
        // The circle fills the square box and the glyph is half its size. At 84 the glyph is 42
        // with weight 1.6, and at 40 it is 20 with weight 2.
        var box = new Grid { Width = size, Height = size };
        box.Children.Add(new Ellipse
        {
            Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xD9, 0xFF, 0x45, 0x3A)),
            Stroke = (System.Windows.Media.Brush)FindResource("Rim"), StrokeThickness = 1,
        });
        box.Children.Add(new Glyph { Kind = glyph, Size = size * 0.5, Weight = size > 60 ? 1.6 : 2, Ink = System.Windows.Media.Brushes.White });
        return box;
    }

    private void ConfirmCancel_Click(object sender, RoutedEventArgs e)
    {
        // With no request, cancelling goes Home.
        var back = _confirm?.Back ?? Page.Home;
        _confirm = null;
        GoTo(back);
    }

    private async void ConfirmOk_Click(object sender, RoutedEventArgs e)
    {
        // The request is cleared before any await, so a second click while work runs finds nothing
        // and returns.
        if (_confirm is not { } confirm) return;
        _confirm = null;
        var engine = confirm.Engine;
        switch (confirm.Kind)
        {
            case ConfirmKind.DeletePhotos:
                var deleting = confirm.Photos.Select(p => p.Id).ToHashSet();
                // The visible list is read before the delete is scheduled, so the selection's
                // position is known while the deleted items are still in it.
                var shown = Visible;
                // Where the selection was, found before it goes, so the next card is the one
                // that comes into its place rather than wherever the list happens to end up.
                if (Selected is { } current && deleting.Contains(current.Id))
                {
                    // The search looks forward from the selected seat for the first kept item,
                    // then backward for the last one. With A B C D, deleting B and C while B is
                    // selected picks D. Deleting C and D while C is selected picks B. If the
                    // selection isn't visible, nothing is selected.
                    var seat = shown.FindIndex(p => p.Id == current.Id);
                    var next = seat >= 0
                        ? shown.Skip(seat).FirstOrDefault(p => !deleting.Contains(p.Id)) ?? shown.Take(seat).LastOrDefault(p => !deleting.Contains(p.Id))
                        : null;
                    _selectedId = next?.Id;
                    _deselected = next == null;
                }
                ScheduleDelete(engine, confirm.Photos);
                _selecting = false;
                // Multi-select ends with the delete, so the home page comes back in
                // single-selection mode.
                _multi.Clear();
                GoTo(Page.Home);
                break;
            case ConfirmKind.ClearAll:
                // Clearing returns to the page it was asked from, as cancelling would.
                engine.ClearAll(); GoTo(confirm.Back);
                break;
            case ConfirmKind.Unpair:
                // The page changes before Unpair is called, so the panel has left the confirm page
                // by then.
                GoTo(Page.Home);
                engine.Unpair();
                break;
            case ConfirmKind.RemovePhone:
                // The page switches before the await and Render runs after it, so settings show
                // while the request runs and are redrawn with its result.
                GoTo(Page.Settings);
                if (confirm.Phone is { } phone) await engine.Revoke(phone);
                Render();
                break;
            case ConfirmKind.EnableAutoDelete:
                GoTo(Page.Settings);
                await _spaces.SetKeepDays(confirm.Days);
                Render();
                break;
            case ConfirmKind.LeaveWorkspace:
                // The workspace page stays up while leaving runs. Only on success does it drop the
                // settings workspace and go Home; any exception shows a toast and leaves you on
                // the workspace page.
                GoTo(Page.Workspace);
                try { await _spaces.Leave(engine); _settingsWorkspace = null; GoTo(Page.Home); }
                catch { ShowToast(L.T("Couldn't Reach the Server. Try Again."), ok: false); }
                break;
            case ConfirmKind.RemovePerson:
                GoTo(Page.Workspace);
                // A request without a person does nothing, and any exception from removal becomes
                // a toast.
                try { if (confirm.Person is { } person) await _spaces.Remove(person, engine); } catch { ShowToast(L.T("Couldn't Remove Them"), ok: false); }
                break;
        }
    }

    /// <summary>
    /// The panel isn't drawn until it's wanted, because a hidden window isn't a free thing to keep
    /// around. So work that finishes while it's closed has nowhere to report, which is what would
    /// otherwise make you go and look for yourself.
    /// </summary>
    public event Action<string, string?>? Announce;

    public void Say(string text, bool ok = true, string? detail = null)
    {
        // When the panel is hidden, the text goes to Announce instead, passed through L.Message,
        // with the detail; the ok flag is used only by the toast.
        if (IsVisible) ShowToast(text, ok); else Announce?.Invoke(L.Message(text), detail);
    }

    /// <summary>Where a space's items come from: the workspace's name, or the paired phone's.</summary>
    public string PlaceName(SyncEngine engine)
    {
        if (engine.IsWorkspace) return engine.Name;
        // For the personal space, the first paired phone's name is used, and a missing or empty
        // name falls back to the generic label.
        var phone = _spaces.Personal.Phones.FirstOrDefault()?.Name;
        return string.IsNullOrEmpty(phone) ? L.T("Your Phone (place)") : phone;
    }

    public void Toggle()
    {
        if (IsVisible) HidePanel(); else ShowPanel();
    }

    /// <summary>Copies the newest item that is still on disk, without opening the panel.</summary>
    public void CopyLatest()
    {
        // If the engine isn't ready, the panel is opened instead of copying anything.
        if (_engine.Phase != Phase.Ready) { ShowPanel(); return; }
        // Takes the first item in Everything's order whose file is still present.
        var latest = Everything.FirstOrDefault(p => !p.FileMissing);
        // Beeps when no item is left to copy.
        if (latest == null) { SystemSounds.Beep.Play(); return; }
        // The detail is the item's display name, or its creation time when it has none.
        if (CopyPhoto(latest)) Say(L.T("Copied"), true, latest.DisplayName ?? L.When(latest.CreatedAt));
        else Say(Unavailable, false);
    }

    public void UploadFiles()
    {
        if (!IsVisible) ShowPanel();
        // When the engine isn't ready, the panel stays open and no picker is shown.
        if (_engine.Phase != Phase.Ready) return;
        if (_page != Page.Home) GoTo(Page.Home);
        // PickFiles is queued at ContextIdle, so it runs after the dispatcher's higher priority
        // work, including rendering the panel just shown.
        Dispatcher.InvokeAsync<Task>(PickFiles, DispatcherPriority.ContextIdle);
    }
}
