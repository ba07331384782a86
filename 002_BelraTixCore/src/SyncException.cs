namespace BelraTix.Core;

/// <summary>
/// What went wrong, reduced to what a UI needs to show.
/// </summary>
public class SyncException(string message) : Exception(message);

/// <summary>
/// A fixed message, so the UI can't tell which check failed.
/// </summary>
public sealed class CryptoFailure : SyncException
{
    public CryptoFailure() : base("The photo couldn't be decrypted.") { }
}

/// <summary>
/// Status and Code stay alongside the message so callers can branch on them without parsing text.
/// </summary>
public sealed class HttpFailure(int status, string code, string message) : SyncException(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    /// <summary>
    /// How long the relay asked the client to wait (Retry-After), or null when it didn't say.
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }
}
