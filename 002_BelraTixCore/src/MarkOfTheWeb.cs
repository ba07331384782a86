namespace BelraTix.Core;

// MarkOfTheWeb.cs — the Zone.Identifier stream Windows reads to treat a file as downloaded.

public static class MarkOfTheWeb
{
    private static string Stream(string path) => path + ":Zone.Identifier";

    /// <summary>Whether the file carries the mark of the Internet zone.</summary>
    public static bool IsApplied(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return File.ReadAllLines(Stream(path)).Any(line => line.Trim() == "ZoneId=3");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Marks the file as downloaded from <paramref name="hostUrl"/>. False where the file system has no such
    /// stream (another system, or a volume without alternate streams); nothing is written then.
    /// </summary>
    public static bool TryApply(string path, string hostUrl)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            File.WriteAllText(Stream(path), $"[ZoneTransfer]\r\nZoneId=3\r\nHostUrl={hostUrl}\r\n");
            return true;
        }
        catch
        {
            return false;
        }
    }
}
