/*
 * Builds the panel's photo grid, its preview pane and small helpers for people's initials, avatar
 * circles and name lists. RenderGrid clears and rebuilds every cell from the given list. Each cell
 * stacks a hover shadow, the thumbnail or file tile, a selection ring, a check or empty circle,
 * and a sending badge. Each cell is wired to hover animation, click, double-click, drag and its
 * own context menu. Whether a cell counts as marked depends on `_selecting`: the multi-select set
 * while selecting, otherwise the single Selected photo. RenderPreview reads Selected and switches
 * between the image view and the file view.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using BelraTix.Core;
using Cursors = System.Windows.Input.Cursors;
using Path = System.IO.Path;

namespace BelraTix.Windows;

public partial class PanelWindow : Window
{
  private void RenderGrid(
    List<LocalPhoto> photos)
  {
    // Read before Clear, because removing the focused cell takes keyboard focus out of the grid;
    // the refocus step at the end relies on this earlier value.
    bool focused = Grid.IsKeyboardFocusWithin;
    Button shown = null;
    Grid.Children.Clear();
    // Read once outside the loop; when nothing is selected it is null, so no cell matches it
    // outside selection mode.
    System.Guid? feedMarked = Selected?.Id;
    // Computed once per render over all engine photos, not only the listed ones, and looked up by
    // id for each file cell; an id that is absent gives the default value.
    var kindNumbers = FileKinds.Numbers(_engine.Photos);
    var syncingCameraIds = _engine.PendingUploads;
    foreach (var photo in photos)
    {
      Button cell = new()
      {
        Style = (Style)FindResource("BaseButton"), Margin = new Thickness(4),
        Tag = photo, Template = PlainTemplate()
      };
      // Names the cell for assistive technology: thumbnails carry no text, and the selection
      // ring is only a border.
      cell.ToolTip = photo.DisplayName ?? L.When(photo.CreatedAt);
      // Example: with `_selecting` false and Selected null, feedMarked is null and no cell is
      // marked.
      bool marked = _selecting ? _multi.Contains(photo.Id) : photo.Id == feedMarked;
      string kind = !photo.IsFile ? L.T("Photo")
        : FileKinds.Of(photo.DisplayName ?? "") == FileKind.Video ? L.T("Video")
        : L.F("{0} file",
          FileTitle(photo, 0));
      // Null parts, such as the file name for photos and the selected word for unmarked cells, are
      // dropped before joining, so the name has no empty segments.
      AutomationProperties.SetName(cell, string.Join(
        ", ",
        new[]
        {
          kind, photo.IsFile ? FileKinds.DisplayName(photo.DisplayName ?? "") : null,
          Relative(photo.CreatedAt), marked ? L.T("selected") : null
        }.Where(x => x != null)));
      // Picks the cell to refocus later: the selection anchor while selecting, otherwise the
      // selected photo; if several cells match, the last one wins.
      if (photo.Id == (_selecting ? _anchorId : feedMarked))
      {
        shown = cell;
      }
      // The cell has one fixed layout footprint but grows on hover. The growth happens in a
      // render transform so nothing reflows and the shadow can sit behind it as a sized sibling.
      ScaleTransform grow = new();
      // The centred RenderTransformOrigin makes the hover scale grow evenly on all sides.
      Grid frame = new() { Height = 98, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = grow };
      // Sits 4 lower than the tile, blurred and starting at zero opacity until Hover fades it in;
      // it is not hit-testable, so it never takes mouse events from the cell.
      Border shadow = new()
      {
        CornerRadius = new CornerRadius(14), Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)),
        Margin = new Thickness(1, 4, 1, -4), Effect = new BlurEffect { Radius = 8 }, Opacity = 0,
        IsHitTestVisible = false
      };
      frame.Children.Add(shadow);
      UIElement content = !photo.IsFile
        ? new Image
        {
          Source = Thumb(photo.ThumbPath, 200), Stretch = Stretch.UniformToFill
        }
        : FileTile(photo, kindNumbers.GetValueOrDefault(photo.Id), 98);
      // Clipped to the rounded corners, and the clip is resized to the frame as it changes size.
      frame.Children.Add(new Border
      {
        CornerRadius = new CornerRadius(14), Background = (Brush)FindResource("Glass"),
        Child = content,
        Clip = new RectangleGeometry(new Rect(0, 0, 98.5, 98), 14, 14)
      });
      // Finds the clipped border by index 1, which holds only because the shadow is added first
      // and the content border second; reordering the children would stop the clip from following
      // the size.
      frame.SizeChanged += (_, e) =>
      {
        if (frame.Children[1] is Border s)
        {
          s.Clip = new RectangleGeometry(new Rect(e.NewSize), 14, 14);
        }
      };
      // Always added, with zero thickness when unmarked, so every cell has the same first three
      // children.
      frame.Children.Add(new Border
      {
        CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(marked ? 3 : 0),
        BorderBrush = (Brush)FindResource("Accent")
      });
      if (marked)
      {
        frame.Children.Add(
          new Border
          {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = (Brush)FindResource("Accent"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)),
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(5), Child = new Glyph
            {
              Kind = "check", Size = 13, Weight = 3
            }
          });
      }
      else if (_selecting)
      {
        frame.Children.Add(
          new Ellipse
          {
            Width = 22, Height = 22, Stroke = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
            StrokeThickness = 1.5, Fill = new SolidColorBrush(Color.FromArgb(46, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5)
          });
      }
      // The pending set was read once above; the badge tooltip names the engine when it is a
      // workspace.
      if (syncingCameraIds.Contains(photo.Id))
      {
        frame.Children.Add(
          new Border
          {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            Background = (Brush)FindResource("OverPhoto"), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4),
            Child = new TextBlock { Style = (Style)FindResource("Icon"), Text = "\uE898", FontSize = 10 },
            ToolTip = _engine.IsWorkspace ? L.F("Sending to {0}", _engine.Name) : L.T("Sending to your phone")
          });
      }
      cell.Content = frame;
      cell.MouseEnter += (_, _) => Hover(grow, shadow, true);
      cell.MouseLeave += (_, _) => Hover(grow, shadow, false);
      cell.Click += (_, _) => OnCellClick(photo, photos);
      cell.MouseDoubleClick += (_, _) => ViewFullSize(photo);
      // Stores the press point in window coordinates before the click is handled; DragOut receives
      // each later move for this photo.
      cell.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(this);
      cell.PreviewMouseMove += (_, e) => DragOut(e, photo);
      cell.ContextMenu = CellMenu(photo);
      // Closes other popups first, then records this menu in `_openContextMenu`.
      cell.ContextMenuOpening += (_, _) =>
      {
        ClosePopups();
        _openContextMenu = cell.ContextMenu;
      };
      Grid.Children.Add(cell);
    }
    // A rerender rebuilds the cells a keyboard user has focused; hand focus back to one of the
    // new cells so tabbing, arrow keys, space and the context menu work again. A frame
    // mid-marquee keeps no tile focused, and waits for the mouse to finish.
    if (focused && !_marqueeActive && (shown ?? Grid.Children.OfType<Button>().FirstOrDefault()) is
        { } target)
    {
      // Falls back to the first button when no cell matched; an empty list leaves nothing to
      // focus.
      target.Focus();
    }
  }

  private static void Hover(ScaleTransform grow, UIElement shadow, bool inside)
  {
    // With Animate off, the duration is zero and the values jump straight to their end state.
    var time = TimeSpan.FromMilliseconds(Animate ? 180 : 0);
    CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
    // Both axes go to 1.04 on enter and back to 1 on leave; a 98-high frame reaches about 101.9 on
    // hover.
    grow.BeginAnimation(
      ScaleTransform.ScaleXProperty,
      new DoubleAnimation(inside ? 1.04 : 1, time) { EasingFunction = ease });
    grow.BeginAnimation(
      ScaleTransform.ScaleYProperty,
      new DoubleAnimation(inside ? 1.04 : 1, time) { EasingFunction = ease });
    // The shadow fade has no easing, unlike the scale.
    shadow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(inside ? 1 : 0, time));
  }

  // No chrome for a grid cell to paint.
  private static ControlTemplate PlainTemplate()
  {
    // The template holds only a ContentPresenter, so the button paints its content with no border
    // or background of its own but still raises clicks.
    ControlTemplate template = new(typeof(Button));
    template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
    return template;
  }

  private ContextMenu CellMenu(
    LocalPhoto photo)
  {
    // Only Copy, Share and Show in File Explorer depend on the file being present; View Full Size
    // and Delete stay enabled.
    bool local = !photo.FileMissing;
    ContextMenu menu = new();
    cf items = new() { sx = this, photo = photo };
    MenuItem item(string label, string glyph, Action action, Brush accent = null, bool enabled = true)
    {
      return items.sy(label, glyph, action, color: accent, enabled: enabled);
    }
    menu.Items.Add(item(L.T("View Full Size"), "openout", () => ViewFullSize(photo)));
    menu.Items.Add(item(L.T("Copy"), "copy", () => { CopyAndSay(photo); }, enabled: local));
    menu.Items.Add(item(L.T("Share"), "share", () => { ShareFiles([photo]); }, enabled: local));
    menu.Items.Add(item(L.T("Show in File Explorer"), "folder", () => Reveal(photo), enabled: local));
    menu.Items.Add(new Separator());
    // Delete is the one item given an accent brush.
    menu.Items.Add(item(L.T("Delete"), "trash", () => AskDelete([photo]), (Brush)FindResource("Red")));
    return menu;
  }

  private UIElement Face(
    string text,
    int index)
  {
    // The first face sits flush, and each later face gets a -12 left margin so it overlaps the
    // previous 52-wide circle.
    return new Border
    {
      Width = 52, Height = 52, CornerRadius = new CornerRadius(26),
      Background = new SolidColorBrush(Color.FromArgb(48, 64, 64, 72)),
      BorderBrush = (Brush)FindResource("Rim"), BorderThickness = new Thickness(1),
      Margin = new Thickness(index == 0 ? 0 : -12, 0, 0, 0), Child = new Border
      {
        CornerRadius = new CornerRadius(26), Background = (Brush)FindResource("Glass"),
        Child = new TextBlock
        {
          Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold,
          Foreground = Brushes.White,
          HorizontalAlignment = HorizontalAlignment.Center,
          VerticalAlignment = VerticalAlignment.Center
        }
      }
    };
  }

  // One letter, or two when another person shares the first.
  private static string Initials(
    WorkspacePerson person,
    List<WorkspacePerson> people)
  {
    // An empty name gives "?" and is skipped in the comparison below.
    if (person.Name.Length == 0)
    {
      return "?";
    }
    string first = person.Name[..1].ToUpperInvariant();
    // Compares only uppercased first letters against every other person with a non-empty name,
    // excluding this person.
    if (!people.Any(p => p != person && p.Name.Length > 0 && p.Name[..1].ToUpperInvariant() == first))
    {
      return first;
    }
    string[] words = person.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Example: "Ana Bell" next to "Alex" gives "AB", "Ana" next to "Alex" gives "An", and a
    // one-letter "A" stays "A".
    return words.Length > 1
      ? first + words[^1][..1].ToUpperInvariant()
      : person.Name.Length > 1
        ? first + person.Name.Substring(1, 1).ToLowerInvariant()
        : first;
  }

  private static string Names(
    List<string> names)
  {
    // Example: ["Ana", "Ben", "Cy"] passes "Ana, Ben" and "Cy" to the two placeholders.
    return names.Count switch
    {
      0 => "",
      1 => names[0],
      _ => L.F("{0} and {1}", string.Join(", ", names.Take(names.Count - 1)), names[^1])
    };
  }

  private void PeoplePill_Click(
    object sender,
    RoutedEventArgs e)
  {
    // Sets which workspace the settings pages act on before navigating.
    _settingsWorkspace = _engine;
    GoTo(Page.Workspace);
  }

  private void SharedInvite_Click(
    object sender,
    RoutedEventArgs e)
  {
    _settingsWorkspace = _engine;
    GoTo(Page.Invite);
  }

  private void RenderPreview()
  {
    LocalPhoto photo = Selected;
    if (photo == null)
    {
      return;
    }
    // A video with a cached poster is shown as an image; a video without one falls through to the
    // file-tile branch.
    if (photo.IsFile && FileKinds.Of(photo.DisplayName ?? "") == FileKind.Video
        && _posters.TryGetValue(photo.Id, out BitmapSource poster))
    {
      Shown(PreviewImage, true);
      Shown(PreviewFile, false);
      PreviewImage.Source = poster;
    }
    else if (photo.IsFile)
    {
      Shown(PreviewImage, false);
      Shown(PreviewFile, true);
      // Clearing the source stops the hidden image from keeping the previous bitmap.
      PreviewImage.Source = null;
      PreviewFile.Child = FileTile(
        photo,
        FileKinds.Numbers(_engine.Photos).GetValueOrDefault(photo.Id),
        313);
    }
    else
    {
      Shown(PreviewImage, true);
      Shown(PreviewFile, false);
      // A missing file falls back to ThumbPath instead of PhotoPath.
      PreviewImage.Source = Thumb(photo.FileMissing ? photo.ThumbPath : photo.PhotoPath, 840);
    }
    PreviewDate.Text = photo.FileMissing ? L.T("File Unavailable") : Relative(photo.CreatedAt);
    PreviewDate.Foreground = photo.FileMissing ? (Brush)FindResource("Orange") : Ink;
    Shown(PreviewDateIcon, photo.FileMissing);
    string sender = _engine.SenderName(photo);
    PreviewSender.Text = L.Message(sender);
    // The capsule is hidden when the engine returns no sender name.
    Shown(SenderCapsule, sender != null);
    // Uses the same file-presence rule as the context menu.
    ShareButton.IsEnabled = ShowInFolder.IsEnabled = CopyButton.IsEnabled = !photo.FileMissing;
  }
}
