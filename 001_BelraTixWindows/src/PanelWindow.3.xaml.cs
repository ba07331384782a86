using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BelraTix.Core;

namespace BelraTix.Windows;

public partial class PanelWindow : Window
{
    static void Spin(FrameworkElement element, double angle)
    {
        // An element without a RotateTransform is left as it is.
        if (element.RenderTransform is not RotateTransform transform) return;
        // Without animation, the duration is 0, so the angle still ends where asked.
        transform.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(angle, TimeSpan.FromMilliseconds(Animate ? 260 : 0)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } });
    }

    async Task PickFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = _engine.IsWorkspace ? L.F("Choose photos, videos or documents to send to {0}", _engine.Name) : L.T("Choose photos, videos or documents to send to your phone"),
            Filter = L.T("Everything") + "|*.*|" + L.T("Pictures") + "|*.jpg;*.jpeg;*.png;*.heic;*.heif;*.gif;*.bmp;*.tif;*.tiff;*.webp",
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (WithDialog(() => dialog.ShowDialog(this) == true))
            await ImportFiles(dialog.FileNames);
    }

    /// <summary>Behind a dialog the panel steps down, the way it does behind a notice: a window that stays on top sits in front of the dialog's own title bar where it can't be reached.</summary>
    bool WithDialog(Func<bool> show)
    {
        ClosePopups();
        Topmost = false;
        Native.DialogOpen = true;
        try { return show(); }
        finally
        {
            Native.DialogOpen = false;
            Topmost = true;            // AlwaysOnTop is sticky; it has to be put back
            Activate();
        }
    }

    async Task Paste()
    {
        IDataObject? data = null;
        try { data = Clipboard.GetDataObject(); }
        catch (COMException) { }       // the clipboard is locked by another program at the same moment

        // A null clipboard, locked or empty, reaches ImportData, which returns false, so the user
        // sees "Nothing To Paste".
        if (!await ImportData(data!))
            Say(L.T("Nothing To Paste"));
    }

    /// <summary>The files copied in Explorer, or the image/text grabbed from anywhere else — in that order, because copying a file in Explorer puts a picture of its icon on the clipboard as well.</summary>
    async Task<bool> ImportData(IDataObject data)
    {
        if (data == null) return false;

        var files = Files(data).ToList();
        if (files.Count > 0) { await ImportFiles(files); return true; }

        if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource image)
        {
            // The clipboard picture is encoded to PNG bytes because Import only takes raw image
            // data.
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            png.Save(stream);
            await Import(new List<byte[]> { stream.ToArray() });
            return true;
        }

        if (TextNote.Usable(TextOf(data)) is { } text)
        {
            // A text note is sent as a .txt file.
            await ImportNamed(new List<(string Name, byte[] Data)>
            {
                (TextNote.FileName(text), System.Text.Encoding.UTF8.GetBytes(text)),
            });
            return true;
        }

        return false;
    }

    static string? TextOf(IDataObject data) =>
        data.GetDataPresent(DataFormats.UnicodeText) ? data.GetData(DataFormats.UnicodeText) as string :
        data.GetDataPresent(DataFormats.Text) ? data.GetData(DataFormats.Text) as string : null;

    /// <summary>Reads files, names and all, so a document arrives in the Documents library under its original name and a video arrives in Videos.</summary>
    async Task ImportFiles(IEnumerable<string> paths)
    {
        var refused = new Refused();
        var named = new List<(string Name, byte[] Data)>();
        // File.Exists drops folders and paths that have gone away since they were picked or
        // dropped, so they are counted neither as added nor as refused.
        foreach (var path in paths.Where(File.Exists))
        {
            try
            {
                var name = Path.GetFileName(path);
                long size = new FileInfo(path).Length;

                if (FileTransfer.IsVideo(name))
                {
                    // The running time is checked before the size, so a video that is too long is
                    // refused without spending time on compression.
                    if (FileTransfer.TooLong(await VideoTools.Length(path))) { refused.TooLong++; continue; }
                    // 79 MiB is 82,837,504 bytes. A video of that size or less is sent unchanged,
                    // and a larger one goes on to compression.
                    if (size <= 79L * 1024 * 1024) { named.Add((name, await File.ReadAllBytesAsync(path))); continue; }

                    // Too big to send as it stands: compress it instead of turning it away.
                    Say(L.T("Compressing Video…"), true);
                    var compressed = await VideoTools.Compress(path);
                    // The compressed result must also fit under 79 MiB. A null result means
                    // compression failed, and it is counted as a big video just as an oversized
                    // result is.
                    if (compressed != null && compressed.Length <= 79L * 1024 * 1024)
                        named.Add((Path.ChangeExtension(name, ".mp4"), compressed));
                    else
                        refused.BigVideos++;
                    continue;
                }

                // Pictures get a larger limit than other files. Up to 49 MiB (51,380,224 bytes)
                // anything is kept, and up to 79 MiB only a picture is. A 60 MiB HEIC is read in,
                // a 60 MiB PDF is refused, and an 80 MiB file of any kind is refused.
                if (size > 49L * 1024 * 1024 && (size > 79L * 1024 * 1024 || !IsPicture(name))) { refused.BigFiles++; continue; }
                named.Add((name, await File.ReadAllBytesAsync(path)));
            }
            catch { /* one unreadable file */ }
        }

        if (named.Count == 0)
        {
            Say(refused.Count > 0 ? refused.Message() : L.T("Nothing To Add"));
            return;
        }
        await ImportNamed(named, refused);
    }

    /// <summary>A picture may be larger than other files, because it can still be shrunk on the way.</summary>
    static bool IsPicture(string name) => LibraryFolder.For(name) == "Photos";

    async Task ImportNamed(List<(string Name, byte[] Data)> files, Refused? refused = null)
    {
        refused ??= new Refused();
        var (added, bigFiles, duplicates) = await _engine.ImportFiles(files);
        // Files the engine turned away for size join those refused here, so one message covers
        // both.
        refused.BigFiles += bigFiles;
        if (added == 0)
        {
            Say(refused.Count > 0 ? refused.Message() : duplicates > 0 ? L.T("Already In BelraTix") : L.T("Nothing To Add"));
            return;
        }
        ShowNewest();
        // Whenever anything was refused, the message explains that and shows without the check
        // mark.
        Say(refused.Count > 0 ? refused.Message() : SendingText(added), refused.Count == 0);
    }

    void ShowNewest()
    {
        _deselected = false;
        _selectedId = _engine.Photos.FirstOrDefault()?.Id;
        if (_page == Page.Home) Render();
    }

    string SendingText(int count) => count == 1
        ? L.F("Sending to {0}", PlaceName(_engine))
        : L.F("Sending {0} Items to {1}", count, PlaceName(_engine));

    async Task Import(List<byte[]> blobs)
    {
        if (blobs.Count == 0) return;
        var added = await _engine.Import(blobs);
        if (added == 0)
        {
            // Only an image can be a duplicate. Bytes that are not an image were never usable, so
            // they report nothing to add.
            Say(blobs.Any(ImageTools.IsImage) ? L.T("Already In BelraTix") : L.T("Nothing To Add"));
            return;
        }
        ShowNewest();
        Say(SendingText(added), true);
    }

    // MARK: - Files

    /// <summary>The card's gradient for this kind of file, from top left to bottom right.</summary>
    static Brush FileBackground(FileKind kind)
    {
        var (start, end) = FileKinds.Gradient(kind);
        return new LinearGradientBrush(Color.FromRgb(start.R, start.G, start.B), Color.FromRgb(end.R, end.G, end.B),
            new Point(0.25, 0), new Point(0.75, 1));
    }

    static Brush FileInk(FileKind kind) => FileKinds.LightText(kind)
        ? Brushes.White
        : new SolidColorBrush(Color.FromRgb(43, 32, 0));

    /// <summary>The extension written in capitals and cut to five characters — a name too long to fit a pin is worse than a short one that fits.</summary>
    static string FileTitle(LocalPhoto photo, int number = 0)
    {
        var extension = Path.GetExtension(photo.DisplayName ?? "").TrimStart('.').ToUpperInvariant();
        // A name like "notes.markdown" becomes "MARKD", and with number 2 it becomes "MARKD 2". A
        // file with no extension shows the translated FILE.
        var abbreviation = extension.Length == 0 ? L.T("FILE") : extension.Length <= 5 ? extension : extension[..5];
        return number > 0 ? $"{abbreviation} {number}" : abbreviation;
    }

    internal UIElement FileTile(LocalPhoto photo, int number, double side)
    {
        var kind = FileKinds.Of(photo.DisplayName ?? "");

        // A video shows its poster with a play mark once Windows has made one;
        // until then it keeps the named card.
        if (kind == FileKind.Video)
        {
            if (_posters.TryGetValue(photo.Id, out var poster))
            {
                // At a side of 120, the badge is 36 across and the glyph is about 15.5.
                double badge = side * 0.30;
                var tile = new Grid();
                tile.Children.Add(new Image { Source = poster, Stretch = Stretch.UniformToFill });
                tile.Children.Add(new Border
                {
                    Width = badge, Height = badge, CornerRadius = new CornerRadius(badge / 2),
                    Background = new SolidColorBrush(Color.FromArgb(107, 0, 0, 0)),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Style = (Style)FindResource("Icon"), Text = "\uE768", FontSize = badge * 0.43, Foreground = Brushes.White },
                });
                return tile;
            }
            AskForPoster(photo);
        }

        var ink = FileInk(kind);
        var card = new Grid { Background = FileBackground(kind) };
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(side * 0.08, 0, side * 0.08, 0),
        };
        stack.Children.Add(new Viewbox
        {
            StretchDirection = StretchDirection.DownOnly, MaxWidth = side * 0.84, HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock { Text = FileTitle(photo, number), FontSize = side * 0.29, FontWeight = FontWeights.ExtraBold, Foreground = ink },
        });
        // The name is at least 8 pt and is held to three lines. At a side of 120, the size is
        // about 11 and the cap is about 44.7.
        var size = Math.Max(8, side * 0.092);
        stack.Children.Add(new TextBlock
        {
            Text = FileKinds.DisplayName(photo.DisplayName ?? ""), FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = ink,
            Opacity = 0.92, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            MaxHeight = size * 1.35 * 3, TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, side * 0.05, 0, 0),
        });
        card.Children.Add(stack);
        return card;
    }

    /// <summary>Windows's own thumbnail of a video; asked once per file, drawn when it has arrived.</summary>
    void AskForPoster(LocalPhoto photo)
    {
        // Add returns false for an id already asked about. A file gets one request even when no
        // poster came back, so a video with no codec is not asked about again on every render.
        if (!_posterAsked.Add(photo.Id) || photo.FileMissing) return;
        // Id and path are read here on the UI thread, so the background work never touches the
        // LocalPhoto itself.
        var (id, path) = (photo.Id, photo.PhotoPath);
        // The continuation runs on the UI context, so _posters and Render are only touched on the
        // UI thread.
        Task.Run(() => ShellThumbnail.Get(path, 360)).ContinueWith(task =>
        {
            if (task.Result == null) return;     // no codec for this type — a named tile stays
            _posters[id] = task.Result;
            Render();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // MARK: - Where it goes

    /// <summary>Lets the user pick a new folder for the personal photos and moves the stored files there.</summary>
    async void ChooseFolder()
    {
        var engine = _spaces.Personal;   // the one place that can be anywhere on disk
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Choose where BelraTix saves your photos"), InitialDirectory = engine.Library.PhotosDirectory };
        // Windows paths ignore case, so picking the same folder in another case is treated as no
        // change.
        if (!WithDialog(() => dialog.ShowDialog(this) == true) || string.Equals(dialog.FolderName, engine.Library.PhotosDirectory, StringComparison.OrdinalIgnoreCase)) return;

        _moving = true;
        Render();
        var stranded = 0;
        try { stranded = await engine.MovePhotos(dialog.FolderName); }
        finally { _moving = false; }
        Render();
        if (stranded > 0)
            ShowToast(stranded == 1 ? L.T("1 Photo Couldn't Be Moved, Nothing Moved") : L.F("{0} Photos Couldn't Be Moved, Nothing Moved", stranded), ok: false);
    }

    /// <summary>Same order as the grid; stops at the ends instead of wrapping.</summary>
    void MoveSelection(Key key)
    {
        var photos = Visible;
        if (photos.Count == 0 || _page != Page.Home || _selecting) return;

        // With nothing selected, FindIndex gives -1 and counting starts from the first item.
        int index = Math.Max(0, photos.FindIndex(p => p.Id == Selected?.Id));
        // Left and Right step by one, Up by four, and any other key (Down) by four. From index 2,
        // Up gives -2, which is clamped to 0.
        index += key switch { Key.Left => -1, Key.Right => 1, Key.Up => -4, _ => 4 };
        _selectedId = photos[Math.Clamp(index, 0, photos.Count - 1)].Id;
        _deselected = false;
        RenderHome();
    }

    void Open(LocalPhoto photo)
    {
        if (photo.FileMissing) return;
        // A file from another device opens in a program that can do more than show it, so it has to be asked about first; something made here is never asked.
        if (photo.NeedsOpenConfirmation && !ConfirmOpen(photo)) return;
        Process.Start(new ProcessStartInfo(photo.PhotoPath) { UseShellExecute = true });
    }

    bool ConfirmOpen(LocalPhoto photo)
    {
        var name = photo.DisplayName ?? Path.GetFileName(photo.PhotoPath);
        var note = photo.Sender != null
            ? L.F("\"{0}\" was sent to you by someone else and is a kind of file that could harm this PC.\n\nOpen it only if you trust who sent it and expected it.", name)
            : L.F("\"{0}\" came from another device and is a kind of file that could harm this PC.\n\nOpen it only if you trust it.", name);
        Native.DialogOpen = true;                // or the panel steps down behind the dialog offering its own options
        try { return System.Windows.MessageBox.Show(this, note, L.T("Open This File?"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes; }
        finally { Native.DialogOpen = false; }
    }

    public static void Reveal(LocalPhoto photo) =>
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + photo.PhotoPath + "\"") { UseShellExecute = true });

    /// <summary>Puts the PICTURE on the clipboard (DIB — the format most desktop apps accept directly) and the FILE on it too (CF_HDROP — Explorer's Ctrl+V copies it as a file). Pasting into a chat app works either way.</summary>
    public static bool CopyPhoto(LocalPhoto photo)
    {
        if (photo.FileMissing || !File.Exists(photo.PhotoPath)) return false;
        var data = new DataObject();
        if (!photo.IsFile)
            data.SetImage(LoadBitmap(photo.PhotoPath, 0));
        else if (TextNote.IsText(photo.DisplayName ?? photo.PhotoPath))
            try { data.SetText(File.ReadAllText(photo.PhotoPath), TextDataFormat.UnicodeText); } catch (IOException) { }
        data.SetFileDropList(new StringCollection { photo.PhotoPath });
        // With copy set to true, the data stays on the clipboard after the app exits.
        try { Clipboard.SetDataObject(data, true); }
        catch (COMException) { return false; }
        return true;
    }

    /// <summary>
    /// Press, move a few pixels, and the photo leaves as a file — into Explorer,
    /// onto another window.
    /// </summary>
    void DragOut(MouseEventArgs e, LocalPhoto photo)
    {
        if (e.LeftButton != MouseButtonState.Pressed || photo.FileMissing) return;
        var travel = e.GetPosition(this) - _dragStart;
        // Movement must reach 6 pixels on either axis before a drag starts.
        if (Math.Abs(travel.X) < 6 && Math.Abs(travel.Y) < 6) return;     // a click, not a drag

        var data = new DataObject(DataFormats.FileDrop, new[] { photo.PhotoPath });
        _draggingOut = true;
        try { DragDrop.DoDragDrop(this, data, DragDropEffects.Copy); }
        finally { _draggingOut = false; DropLayer.Visibility = Visibility.Collapsed; }
    }

    // MARK: - Toasts and undo

    /// <summary>A short message with a check or warning mark in color.</summary>
    void ShowToast(string text, bool ok = true)
    {
        ToastText.Text = L.Message(text);
        ToastIcon.Kind = ok ? "check" : "warn";
        ToastIcon.Ink = (Brush)FindResource(ok ? "Green" : "Orange");
        UndoToast.Visibility = Visibility.Collapsed;        // one thing at a time
        Fade(Toast, true);
        if (Animate)
            ToastShift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 } });
        _toastTimer.Stop();
        // Stopping before starting restarts the interval, so a new toast gets its full time on
        // screen.
        _toastTimer.Start();
    }

    void ScheduleDelete(SyncEngine engine, List<LocalPhoto> photos)
    {
        // An earlier batch still waiting is committed first, because the undo toast can only offer
        // the latest batch.
        CommitDelete();
        _pending.AddRange(photos);
        _pendingEngine = engine;
        UndoText.Text = photos.Count == 1 ? L.T("Deleted 1 Item") : L.F("Deleted {0} Items", photos.Count);
        _toastTimer.Stop();
        Toast.Visibility = Visibility.Collapsed;
        Fade(UndoToast, true);
        _undoTimer.Stop();
        _undoTimer.Start();
    }

    void CommitDelete()
    {
        _undoTimer.Stop();
        if (UndoToast.Visibility == Visibility.Visible) Fade(UndoToast, false);
        // The list is copied and cleared, and the engine reset, before Delete runs. A second
        // commit, from the timer or a new schedule, then finds nothing pending and cannot delete
        // the same items twice.
        if (_pending.Count == 0 || _pendingEngine is not { } engine) return;
        var photos = _pending.ToList();
        _pending.Clear();
        _pendingEngine = null;
        if (photos.Count == 1) engine.Delete(photos[0]);
        else engine.Delete(photos);
    }

    void Undo_Click(object sender, RoutedEventArgs e) => Undo();

    /// <summary>Keeps the photos exactly as they were — no deletion, so no propagation either (peers never knew they were gone).</summary>
    void Undo()
    {
        _undoTimer.Stop();
        if (_pending.Count == 0) return;
        // Only the first restored item is reselected, and only when it belongs to the space on
        // screen.
        var photo = _pending[0];
        var engine = _pendingEngine;
        _pending.Clear();
        _pendingEngine = null;
        Fade(UndoToast, false);
        if (engine == _engine) { _selectedId = photo.Id; _deselected = false; }   // it is back in the grid
        Render();
    }

    static void Fade(UIElement element, bool show, int delayMs = 0)
    {
        // The element is made visible before fading in, and it is collapsed only once the fade out
        // has finished.
        if (show) element.Visibility = Visibility.Visible;
        // With animation off, the duration is 0, so the change is immediate but Completed still
        // runs.
        var fade = new DoubleAnimation(show ? 0 : 1, show ? 1 : 0, TimeSpan.FromMilliseconds(Animate ? (delayMs > 0 ? delayMs : show ? 180 : 220) : 0));
        if (!show) fade.Completed += (_, _) => element.Visibility = Visibility.Collapsed;
        element.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Decoded once, then shared by everything that asks for this size of this file.</summary>
    internal static BitmapSource? Thumb(string path, int width)
    {
        if (Thumbs.TryGetValue((path, width), out var cached)) return cached;
        if (!File.Exists(path)) return null;
        var bitmap = LoadBitmap(path, width);
        // The whole cache is dropped once it holds more than 400 entries, which keeps memory
        // bounded without tracking use. The same file at two widths takes two entries.
        if (Thumbs.Count > 400) Thumbs.Clear();
        return Thumbs[(path, width)] = bitmap;
    }

    static BitmapSource LoadBitmap(string path, int decodeWidth)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;       // let go of the file at once, so deleting works
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bitmap.UriSource = new Uri(path);
        // A width of 0 decodes at full size, as CopyPhoto asks for.
        if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
        bitmap.EndInit();
        // A frozen bitmap can be handed out from the shared static cache and used from any thread.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>From memory — nothing touches the photo library.</summary>
    static BitmapImage Bitmap(byte[] data)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(data);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    // MARK: - Small things

    static string Relative(DateTimeOffset date)
    {
        string Ago(int n, string unit) => n == 1 ? L.T("1 " + unit + " Ago") : L.F("{0} " + unit + "s Ago", n);

        // A date in the future gives a negative age and shows as "Now".
        var age = DateTimeOffset.Now - date;
        if (age.TotalSeconds < 1) return L.T("Now");
        // Seconds, Minutes and Hours are components of the age. Each check above them keeps that
        // component equal to the whole count.
        if (age.TotalMinutes < 1) return Ago(age.Seconds, "Second");
        if (age.TotalHours < 1) return Ago(age.Minutes, "Minute");
        if (age.TotalDays < 1) return Ago(age.Hours, "Hour");
        if (age.TotalDays < 2) return L.T("Yesterday");
        if (age.TotalDays < 7) return Ago(age.Days, "Day");
        if (age.TotalDays < 14) return L.T("Last Week");
        // 14 to 29 days give 2 to 4 weeks, and 60 to 364 days give 2 to 12 months. For example, 45
        // days is "Last Month" and 100 days is "3 Months Ago".
        if (age.TotalDays < 30) return Ago((int)(age.TotalDays / 7), "Week");
        if (age.TotalDays < 60) return L.T("Last Month");
        if (age.TotalDays < 365) return Ago((int)(age.TotalDays / 30), "Month");
        return L.When(date);
    }

    static string ShortPath(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return path.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? "~" + path[home.Length..] : path;
    }

    /// <summary>Whether the data holds files, a picture or usable text — anything ImportData would take.</summary>
    static bool CanImport(IDataObject data) =>
        Files(data).Any() || data.GetDataPresent(DataFormats.Bitmap) || TextNote.Usable(TextOf(data)) != null;

    static IEnumerable<string> Files(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files
            ? files
            : Array.Empty<string>();
}
