using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace BelraTix.Windows;

// The Windows calls WPF doesn't make for the panel and the installer: the tray corner, the
// DWM backdrop and corners, the Windows share panel and .lnk shortcuts.
internal static class Native
{
    /// Set while a dialog of the panel's own is up, so losing focus to it doesn't hide the panel.
    public static bool DialogOpen { get; set; }

    // ---- Tray corner ----------------

    private const uint AbmGetTaskbarPos = 5;
    private const uint EdgeLeft = 0, EdgeTop = 1, EdgeRight = 2, EdgeBottom = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AppBarData
    {
        public uint Size;
        public nint Window;
        public uint CallbackMessage;
        public uint Edge;
        public Rect Bounds;
        public nint Param;
    }

    [DllImport("shell32.dll")]
    private static extern nuint SHAppBarMessage(uint message, ref AppBarData data);

    // The edge the taskbar sits on; the bottom when it can't be asked.
    private static uint TaskbarEdge()
    {
        var data = new AppBarData { Size = (uint)Marshal.SizeOf<AppBarData>() };
        return SHAppBarMessage(AbmGetTaskbarPos, ref data) != 0 ? data.Edge : EdgeBottom;
    }

    /// Puts the window in the corner of the work area beside the clock: the right-hand end of
    /// a top or bottom taskbar, the bottom end of a side one.
    public static void PlaceNearTray(Window window)
    {
        const double gap = 12;
        var area = SystemParameters.WorkArea;
        var edge = TaskbarEdge();
        window.Left = edge == EdgeLeft ? area.Left + gap : area.Right - window.Width - gap;
        window.Top = edge == EdgeTop ? area.Top + gap : area.Bottom - window.Height - gap;
    }

    /// The corner of the window nearest the tray, as a RenderTransformOrigin.
    public static System.Windows.Point TrayCorner(Window window) => TaskbarEdge() switch
    {
        EdgeLeft => new System.Windows.Point(0, 1),
        EdgeTop => new System.Windows.Point(1, 0),
        _ => new System.Windows.Point(1, 1),
    };

    // ---- Backdrop and corners ----------------

    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmSystemBackdropType = 38;
    private const int BackdropTransientWindow = 3;   // acrylic, as flyouts use

    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int Left, Right, Top, Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    /// Puts the system's acrylic behind the window (Windows 11). When it takes, the window's
    /// own surface turns see-through and the solid backdrop is put away, unless high contrast
    /// wants it; false leaves the window solid.
    public static bool ApplyBackdrop(nint hwnd, UIElement solidBackdrop, int radius)
    {
        try
        {
            // The palette is dark, so the frame is too.
            var dark = 1;
            DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
            var backdrop = BackdropTransientWindow;
            if (DwmSetWindowAttribute(hwnd, DwmSystemBackdropType, ref backdrop, sizeof(int)) != 0) return false;
            var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
            if (DwmExtendFrameIntoClientArea(hwnd, ref margins) != 0) return false;
            if (HwndSource.FromHwnd(hwnd)?.CompositionTarget is { } target)
                target.BackgroundColor = Colors.Transparent;
            solidBackdrop.Visibility = HighContrast.On ? Visibility.Visible : Visibility.Collapsed;
            RoundCorners(hwnd, radius);
            return true;
        }
        catch
        {
            // dwmapi without these calls: the window stays solid
            return false;
        }
    }

    /// Clips the window to a rounded rectangle of its current size; the radius is in DIPs.
    public static void RoundCorners(nint hwnd, int radius)
    {
        if (hwnd == 0 || !GetWindowRect(hwnd, out var rect)) return;
        var dpi = GetDpiForWindow(hwnd);
        var diameter = (int)Math.Round(radius * 2 * (dpi == 0 ? 96 : dpi) / 96.0);
        var region = CreateRoundRectRgn(0, 0, rect.Right - rect.Left + 1, rect.Bottom - rect.Top + 1, diameter, diameter);
        // The window owns the region once it is set; it is only freed here when that fails.
        if (SetWindowRgn(hwnd, region, true) == 0) DeleteObject(region);
    }

    // ---- Sharing ----------------

    private static DataTransferManager? _shareManager;
    private static TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? _shareRequested;

    /// Opens the Windows share panel with an invite link; false where sharing isn't available.
    public static bool Share(nint hwnd, string link, string title, string text) =>
        OpenShare(hwnd, request =>
        {
            request.Data.Properties.Title = title;
            request.Data.SetText(text);
            request.Data.SetWebLink(new Uri(link));
        });

    /// Opens the Windows share panel with files; false where sharing isn't available.
    public static bool ShareFiles(nint hwnd, List<string> paths, string title) =>
        OpenShare(hwnd, async request =>
        {
            // The files are read while the share panel waits on the deferral.
            var deferral = request.GetDeferral();
            try
            {
                request.Data.Properties.Title = title;
                var files = new List<IStorageItem>();
                foreach (var path in paths)
                    files.Add(await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));
                request.Data.SetStorageItems(files);
            }
            catch (Exception error)
            {
                request.FailWithDisplayText(error.Message);
            }
            finally
            {
                deferral.Complete();
            }
        });

    private static bool OpenShare(nint hwnd, Action<DataRequest> fill)
    {
        try
        {
            if (hwnd == 0 || !DataTransferManager.IsSupported()) return false;
            var manager = DataTransferManagerInterop.GetForWindow(hwnd);
            // One request at a time: a share that was never taken up leaves its handler behind.
            if (_shareManager != null && _shareRequested != null) _shareManager.DataRequested -= _shareRequested;
            _shareManager = manager;
            _shareRequested = (sender, e) =>
            {
                sender.DataRequested -= _shareRequested;
                _shareRequested = null;
                fill(e.Request);
            };
            manager.DataRequested += _shareRequested;
            DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ---- Shortcuts ----------------

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int size, nint findData, uint flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int size, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// Writes a .lnk at lnkPath that starts targetExe, with the arguments when there are any.
    public static void CreateShortcut(string lnkPath, string targetExe, string description, string? arguments = null)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(targetExe);
            link.SetWorkingDirectory(Path.GetDirectoryName(targetExe)!);
            link.SetDescription(description);
            link.SetIconLocation(targetExe, 0);
            if (arguments != null) link.SetArguments(arguments);
            ((IPersistFile)link).Save(lnkPath, true);
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }
}
