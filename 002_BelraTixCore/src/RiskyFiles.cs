namespace BelraTix.Core;

// RiskyFiles.cs — the kinds of file that run code when opened.

public static class RiskyFiles
{
    // Programs, installers, scripts, shortcuts and the like; "app" is a macOS application.
    private static readonly HashSet<string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe", "msi", "msix", "msixbundle", "appx", "appxbundle", "appref-ms", "application", "com", "scr", "pif",
        "cpl", "dll", "sys", "bat", "cmd", "ps1", "psm1", "vbs", "vbe", "js", "jse", "wsf", "wsh", "hta", "msc",
        "lnk", "url", "reg", "inf", "jar", "chm", "iso", "img", "vhd", "vhdx", "app",
    };

    /// <summary>Whether opening a file of this name should ask first.</summary>
    public static bool IsRisky(string name) =>
        Kinds.Contains(Path.GetExtension(name.TrimEnd('.', ' ', '/', '\\')).TrimStart('.'));
}
