/*
 * Supplies shared helpers and nested types for the panel window. Menu actions close open menus
 * before awaiting their work, and refusal counters collapse into one user-facing message.
 */
using BelraTix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Ellipse = System.Windows.Shapes.Ellipse;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using WinClipboard = System.Windows.Clipboard;
using WinFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinMessageBox = System.Windows.MessageBox;
using WinOpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace BelraTix.Windows;

public partial class PanelWindow
{
    /// <summary>
    /// Static, so one cache serves every window instance; the same name at another pixel size is a
    /// separate entry.
    /// </summary>
    static readonly Dictionary<(string Name, int Px), BitmapSource> Thumbs = [];

    internal static string KeepLabel(int option)
    {
        // Option 0 means keep forever; any other value, such as 30, is formatted into "30 Days".
        return option == 0 ? L.T("Forever") : L.F("{0} Days", option);
    }

    bool IsPicked(LocalPhoto p)
    {
        return _multi.Contains(p.Id);
    }

    async void PasteFromMenu()
    {
        // Menus close first, so they are gone while the paste runs.
        CloseMenus();
        await Paste();
    }

    async void AddFromMenu()
    {
        CloseMenus();
        await PickFiles();
    }

    sealed record ConfirmRequest(
        ConfirmKind Kind, SyncEngine Engine, List<LocalPhoto> Photos, Page Back,
        WorkspacePerson? Person = null, DeviceInfo? Phone = null, int Days = 0);

    sealed class SheetParts
    {
        public TextBlock Title, Note, Error, NoteIcon;
        public System.Windows.Controls.Button Action;
        public ContentControl ActionLabel;
        public StackPanel Fields;
    }

    /// <summary>Why a file won't be uploaded.</summary>
    sealed class Refused
    {
        public int TooLong, BigVideos, BigFiles;
        public int Count => TooLong + BigVideos + BigFiles;

        public string Message()
        {
            // Picks one message by priority: duration, then video size, then file size, so with
            // all counters at zero it still returns the file-size text.
            return TooLong > 0 ? L.T("Videos can be up to 1 minute.")
                : BigVideos > 0 ? L.T("Videos can be up to 80 MB.") : L.T("Files can be up to 50 MB.");
        }
    }
}
