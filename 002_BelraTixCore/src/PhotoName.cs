using System.Globalization;

namespace BelraTix.Core;

// PhotoName.cs — how an item's time reads as a file name and as a title.

public static class PhotoName
{
    /// <summary>A file-name stem for an item taken at <paramref name="date"/>, in local time: "2026-03-14 at 09.26.53".</summary>
    public static string File(DateTimeOffset date) =>
        date.ToLocalTime().ToString("yyyy-MM-dd 'at' HH.mm.ss", CultureInfo.InvariantCulture);

    /// <summary>The English title for an item taken at <paramref name="date"/>, in local time: "March 14, 9:26 AM".</summary>
    public static string Title(DateTimeOffset date) =>
        date.ToLocalTime().ToString("MMMM d, h:mm tt", CultureInfo.InvariantCulture);
}
