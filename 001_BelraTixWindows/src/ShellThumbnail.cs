/*
 * Asks the Windows shell for a square thumbnail of a file and turns it into a frozen WPF bitmap,
 * returning null on any failure so the caller can use another source.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace BelraTix.Windows;

/// <summary>
/// The shell's own thumbnail for a file, via SHCreateItemFromParsingName +
/// IShellItemImageFactory.
/// </summary>
internal static class ShellThumbnail
{
    /// <summary>THUMBNAILONLY.</summary>
    private const int ThumbnailOnly = 8;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as a value instead of throwing, so Get can test it for
        /// nonzero.
        /// </summary>
        [PreserveSig]
        int GetImage(Size size, int flags, out IntPtr bitmap);
    }

    /// <summary>
    /// Two ints in the native SIZE layout, passed by value to GetImage.
    /// </summary>
    private struct Size
    {
        public int Width;
        public int Height;
    }

    /// <summary>
    /// The file's shell thumbnail as a frozen bitmap, or null to let the caller fall
    /// back.
    /// </summary>
    public static BitmapSource Get(string path, int pixels)
    {
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            // PreserveSig is false on this import, so a failing HRESULT throws and ends up in the
            // outer catch.
            SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory);
            // The same pixel count is used for width and height; a nonzero result or a null handle
            // means there is no thumbnail.
            if (factory.GetImage(new Size { Width = pixels, Height = pixels },
                                 ThumbnailOnly, out var bitmap) != 0
                || bitmap == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero,
                    Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // A frozen bitmap can be used from threads other than the one that created it.
                source.Freeze();
                return source;
            }
            finally
            {
                // The GDI bitmap handle is deleted after conversion, even when the conversion
                // throws.
                DeleteObject(bitmap);
            }
        }
        catch
        {
            return null;
        }
    }
}
