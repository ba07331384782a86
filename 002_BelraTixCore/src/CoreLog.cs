namespace BelraTix.Core;

// CoreLog.cs — where the core's caught problems are told.

public static class CoreLog
{
    /// <summary>The host's log (where, message); the app points it at its crash log.</summary>
    public static Action<string, string>? Sink { get; set; }

    /// <summary>Something went wrong and was handled; with no sink it goes to standard error.</summary>
    public static void Warning(string where, string message)
    {
        if (Sink is { } sink) sink(where, message);
        else Console.Error.WriteLine($"[{where}] {message}");
    }
}
