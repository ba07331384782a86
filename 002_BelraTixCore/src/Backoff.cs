using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace BelraTix.Core;

/// <summary>
/// Pacing for requests that fail transiently.
/// </summary>
public static class Backoff
{
    /// <summary>First pause after trouble, and the floor the growth restarts from.</summary>
    public static readonly TimeSpan First = TimeSpan.FromSeconds(1);

    /// <summary>Growth stops here.</summary>
    public static readonly TimeSpan Cap = TimeSpan.FromSeconds(10);

    /// <summary>The pauses between download attempts; there is one attempt more than there are
    /// pauses.</summary>
    public static readonly TimeSpan[] DownloadRetries =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8),
    ];

    /// <summary>The longest pause a server's own named wait is honoured for.</summary>
    public static readonly TimeSpan RetryAfterCap = TimeSpan.FromMinutes(1);

    /// <summary>The next pause after a failure, capped — the schedule grows only while the system
    /// stays wrong.</summary>
    public static TimeSpan Next(TimeSpan pause) =>
        TimeSpan.FromTicks(Math.Clamp(pause.Ticks * 2, First.Ticks, Cap.Ticks));

    /// <summary>The next deadline, spread ±20% so a fleet of clients does not retry in lockstep.</summary>
    public static TimeSpan Jittered(TimeSpan pause, Random? random = null) =>
        TimeSpan.FromTicks((long)(pause.Ticks * (0.8 + (random ?? Random.Shared).NextDouble() * 0.4)));

    /// <summary>Failures worth another attempt: the connection did not answer, was interrupted, or
    /// the server itself refused this time. A request the server REJECTED — a 4xx — fails the same
    /// way on every attempt, so it belongs with the wrong key; retrying it would only delay the
    /// message the user needs to see.</summary>
    public static bool IsTransient(Exception e) => e switch
    {
        // 408 and 429 say what a 5xx does: the request is right and the server is not taking it in
        // at this moment. The rest of the 4xx class is the request that is WRONG, which retrying
        // sends again unchanged — 403 in particular is dispositive and must stay terminal.
        HttpFailure failure => failure.Status is >= 500 or 408 or 429,
        CryptoFailure => false,
        HttpRequestException or System.IO.IOException => true,
        TaskCanceledException { InnerException: TimeoutException } => true,
        _ => false,
    };

    /// <summary>The pause before the next attempt, which is <paramref name="planned"/> unless the
    /// server named a longer one of its own; that one is capped at <see cref="RetryAfterCap"/>.</summary>
    public static TimeSpan PauseFor(Exception e, TimeSpan planned) =>
        e is HttpFailure { RetryAfter: { } named } && named > planned
            ? (named < RetryAfterCap ? named : RetryAfterCap)
            : planned;

    /// <summary>Runs <paramref name="work"/>, retrying transient failures on the given schedule.</summary>
    public static async Task<T> Retrying<T>(Func<Task<T>> work,
                                            IReadOnlyList<TimeSpan>? delays = null,
                                            Func<TimeSpan, Task>? wait = null)
    {
        delays ??= DownloadRetries;
        // Task.Delay is used unless another wait is given. The delays are indexed by attempt
        // number.
        wait ??= Task.Delay;
        // This loop has no bound of its own. It ends only by returning or by an exception the
        // filter below lets through.
        for (var attempt = 0; ; attempt++)
        {
            // Once attempt reaches delays.Count, or the failure is not transient, the exception
            // propagates unchanged. The default four pauses allow five attempts, and an empty list
            // allows exactly one.
            try { return await work(); }
            catch (Exception e) when (attempt < delays.Count && IsTransient(e))
            {
                // For example, with 2 s planned, a server asking for 30 s gets 30 s, one asking
                // for 90 s gets 60 s, and one asking for 1 s gets 2 s. This pause is not jittered.
                await wait(PauseFor(e, delays[attempt]));
            }
        }
    }

    /// <summary>A five-minute floor, plus a minute per ten million bytes; an unknown length counts
    /// as 80 MiB.</summary>
    public static TimeSpan Transfer(long? bytes) =>
        TimeSpan.FromMinutes(5 + (bytes >= 0 ? bytes.Value : 80 * 1024 * 1024) / 10_000_000);
}
