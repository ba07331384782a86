/*
 * Talks to one sync server over HTTP: pairing, devices, workspaces, invites, accounts, item
 * uploads and downloads, the change feed and a server-sent event stream. Every request is built by
 * Request, which checks the base address and adds the cache, bearer and feature headers. Most
 * calls then go through Send, which gives each request its own timeout, and through Check, which
 * turns any non-success status into an HttpFailure carrying the server's error code and
 * Retry-After wait. Json wraps Request and Send and parses the reply. Download and Events call the
 * client directly so they can read headers first and time the body separately.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading.Channels;
using System.Text.Json;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BelraTix.Core;

/// <summary>
/// The client side of the v1 protocol. One SyncApi per server URL; calls made
/// before pairing go without a token.
/// </summary>
public sealed class SyncApi
{
    /// <summary>
    /// Static and never disposed here, so every SyncApi instance shares one connection pool
    /// whatever server it targets.
    /// </summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        // Shared across all instances and servers. Pooled connections rotate
        // periodically so a network path change doesn't leave us holding a dead socket.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectTimeout = TimeSpan.FromSeconds(10)
    })
    {
        // HttpClient.Timeout is a total-request cap. Instead each call passes its own
        // timeout to Send, and downloads scale theirs with the length.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
    };

    private readonly Uri _base;
    /// <summary>
    /// When null, Request adds no Authorization header.
    /// </summary>
    private readonly string? _token;

    /// <summary>The capabilities this client announces with every request.</summary>
    public const string Features = "files, video";

    public SyncApi(Uri baseUrl, string? token = null)
    {
        _base = new Uri(baseUrl.ToString().TrimEnd('/') + "/");
        _token = token;
    }

    public SyncApi(Credentials credentials) : this(credentials.ServerUrl, credentials.Token) { }

    public Task<CreatedSpace?> CreateSpace(string pairingSecret, string deviceName) =>
        Json<CreatedSpace>(HttpMethod.Post, "v1/spaces", new { pairingSecret, deviceName });

    /// Start the countdown again. Returns the new expiry.
    public async Task<DateTimeOffset> RefreshPairing(string secret)
    {
        var reply = await Json<PairingReply>(HttpMethod.Put, "v1/pairing", new { secret });
        return reply!.PairingExpiresAt;
    }

    public async Task<IReadOnlyList<DeviceInfo>> Devices()
    {
        var reply = await Json<DevicesReply>(HttpMethod.Get, "v1/devices", null);
        return reply!.Devices;
    }

    public Task RevokeDevice(Guid id) =>
        Send(Request(HttpMethod.Delete, $"v1/devices/{Id(id)}"));

    public Task<WorkspaceApi.Joined?> CreateWorkspace(string name, string memberName, string deviceName,
        string inviteSecret) =>
        Json<WorkspaceApi.Joined>(HttpMethod.Post, "v1/workspaces",
            new { name, memberName, deviceName, role = "mac", inviteSecret });

    public Task<WorkspaceApi.Joined?> JoinWorkspace(
        Guid spaceId, string? inviteSecret, string memberName, string deviceName,
        string? sealedKey = null)
    {
        // A dictionary is used so that "sealedKey" is left out of the JSON entirely when not
        // given, while an anonymous type would always send it; a null inviteSecret is still sent
        // as null.
        var body = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["inviteSecret"] = inviteSecret, ["memberName"] = memberName, ["deviceName"] = deviceName, ["role"] = "mac",
        };
        if (sealedKey is not null) body["sealedKey"] = sealedKey;
        return Json<WorkspaceApi.Joined>(HttpMethod.Post, $"v1/workspaces/{Id(spaceId)}/join", body);
    }

    public Task<WorkspaceApi.Joined?> ClaimWorkspaceDevice(Guid spaceId, string? pairingSecret,
        string deviceName)
    {
        return Json<WorkspaceApi.Joined>(HttpMethod.Post, $"v1/workspaces/{Id(spaceId)}/devices",
            new { pairingSecret, deviceName, role = "mac" });
    }

    public Task<WorkspaceInfo?> Workspace() =>
        Json<WorkspaceInfo>(HttpMethod.Get, "v1/workspace", null);

    public async Task RefreshInvite(string secret, string? sealedSecret = null)
    {
        // As in JoinWorkspace, "sealed" is only present when a sealed secret is passed.
        var body = new Dictionary<string, string>(StringComparer.Ordinal) { ["inviteSecret"] = secret };
        if (sealedSecret is not null) body["sealed"] = sealedSecret;
        // The reply type has no members, so nothing is kept; the parse only makes a body that
        // isn't JSON surface as a SyncException.
        await Json<PairingReplyIgnored>(HttpMethod.Put, "v1/workspace/invite", body);
    }

    public async Task SetMembersCanInvite(bool on)
    {
        var req = Request(HttpMethod.Put, "v1/workspace/invite-settings");
        req.Content = JsonContent.Create(new { membersCanInvite = on });
        await Send(req);
    }

    public async Task SetInviteCode(string code, string link)
    {
        var req = Request(HttpMethod.Put, "v1/workspace/invite-code");
        // The code itself is never sent: the server stores the link sealed with the code under an
        // id derived from it, and InviteLink reverses this with the same code.
        req.Content = JsonContent.Create(new { id = InviteCode.Lookup(code), blob = InviteCode.Seal(link, code) });
        await Send(req);
    }

    public async Task<string?> InviteLink(string code)
    {
        // Uses the same InviteCode.Lookup id that SetInviteCode stored the blob under, then opens
        // the blob with the code.
        var reply = await Json<CodeReply>(HttpMethod.Get, $"v1/invite-codes/{InviteCode.Lookup(code)}", null);
        return InviteCode.Open(reply!.Blob, code);
    }

    public Task WorkspaceDeviceCode(string? secret) =>
        Json<PairingReplyIgnored>(HttpMethod.Put, "v1/workspace/device-pairing", new { secret });

    public Task<LinkedMember?> LinkToMember(string secret) =>
        Json<LinkedMember>(HttpMethod.Put, "v1/workspace/member-link", new { secret });

    public async Task RenameWorkspace(string name)
    {
        var req = Request(HttpMethod.Put, "v1/workspace/name");
        req.Content = JsonContent.Create(new { name });
        await Send(req);
    }

    public Task RemoveMember(Guid id) =>
        Send(Request(HttpMethod.Delete, $"v1/workspace/members/{Id(id)}"));

    public Task DeleteWorkspace() =>
        Send(Request(HttpMethod.Delete, "v1/workspace"));

    public Task<AccountInfo?> Account() =>
        Json<AccountInfo>(HttpMethod.Get, "v1/account", null);

    public async Task SetPersonName(string name)
    {
        var req = Request(HttpMethod.Put, "v1/account/name");
        req.Content = JsonContent.Create(new { name });
        await Send(req);
    }

    public async Task SetKeepDays(int days)
    {
        var req = Request(HttpMethod.Put, "v1/account/keep-days");
        req.Content = JsonContent.Create(new { days });
        await Send(req);
    }

    public Task<WorkspaceApi.Joined?> JoinAsAccount(Guid spaceId, string deviceName) =>
        Json<WorkspaceApi.Joined>(HttpMethod.Post, $"v1/account/workspaces/{Id(spaceId)}/devices",
            new { deviceName, role = "mac" });

    public async Task<Guid> LinkAccount(string accountToken, string sealedKey)
    {
        var reply = await Json<AccountLinkReply>(HttpMethod.Put, "v1/workspace/account",
            new { account = accountToken, sealedKey });
        return reply!.MemberId;
    }

    /// <summary>
    /// Upload an already-sealed envelope. The timeout comes from <see cref="Backoff.Transfer"/>
    /// and scales with the envelope's length.
    /// </summary>
    public async Task Upload(Guid id, byte[] envelope, DateTimeOffset? takenAt, ItemKind kind = ItemKind.Photo,
        Action<long, long>? progress = null, bool video = false)
    {
        var req = Request(HttpMethod.Put, $"v1/photos/{Id(id)}");
        // No kind header means photo.
        var header = ItemKindHeader(kind, video);
        // ItemKindHeader returns null for every kind except File, so photos go without the header.
        if (header != null) req.Headers.Add("X-Item-Kind", header);
        if (progress != null)
        {
            // A callback switches to ProgressContent, which receives the envelope, the callback
            // and 65536; otherwise the bytes go as plain ByteArrayContent.
            req.Content = new ProgressContent(envelope, progress, 65536);
        }
        else req.Content = new ByteArrayContent(envelope);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The time is converted to UTC and written to whole seconds with a Z suffix and invariant
        // digits, so 14:30:05.7 at +02:00 is sent as T12:30:05Z.
        if (takenAt.HasValue) req.Headers.Add("X-Taken-At", takenAt.Value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        // The timeout grows with the envelope length through Backoff.Transfer instead of Send's
        // 30-second default.
        await Send(req, Backoff.Transfer(envelope.LongLength));
    }

    /// <summary>
    /// Only ItemKind.File yields a value; the video flag then picks "video" over "file", and is
    /// ignored for any other kind, so (Photo, true) gives null.
    /// </summary>
    public static string? ItemKindHeader(ItemKind kind, bool video)
    {
        if (kind != ItemKind.File) return null;
        return video ? "video" : "file";
    }

    public async Task<byte[]> Thumbnail(Guid id)
        => await Download($"v1/photos/{Id(id)}/thumb");

    /// The raw item as stored.
    public async Task<byte[]> Photo(Guid id)
        => await Download($"v1/photos/{Id(id)}/blob");

    /// <summary>
    /// Two separate limits apply: 30 seconds to get the response headers, then a body limit from
    /// Backoff.Transfer sized by Content-Length. ResponseHeadersRead is what lets the headers
    /// arrive before the body is read.
    /// </summary>
    async Task<byte[]> Download(string path)
    {
        using var answer = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await Shared.SendAsync(Request(HttpMethod.Get, path),
            HttpCompletionOption.ResponseHeadersRead, answer.Token);
        await Check(response);
        // ContentLength is null when the server sends no length, and that null is passed on to
        // Backoff.Transfer.
        using var body = new CancellationTokenSource(Backoff.Transfer(response.Content.Headers.ContentLength));
        return await response.Content.ReadAsByteArrayAsync(body.Token);
    }

    public async Task<IReadOnlyList<LibraryChange>> Changes(int after, int limit = 200)
    {
        var reply = await Json<ChangesReply>(HttpMethod.Get, $"v1/changes?after={after}&limit={limit}",
            null);
        return reply!.Changes;
    }

    public async Task Post(IReadOnlyList<OutgoingChange> changes)
    {
        var req = Request(HttpMethod.Post, "v1/changes");
        // This body is serialized with the shared Json.Options, unlike the other JsonContent
        // bodies, which use the defaults; the wait is 15 seconds.
        req.Content = JsonContent.Create(new { changes }, options: BelraTix.Core.Json.Options);
        await Send(req, timeout: TimeSpan.FromSeconds(15));
    }

    public Task MarkReceived(Guid id) =>
        Send(Request(HttpMethod.Post, $"v1/photos/{Id(id)}/received"));

    /// <summary>
    /// The server's event stream (GET /v1/events), one event at a time. It doesn't go
    /// through Send, whose fixed timeout would end a long-lived connection. The first event,
    /// "open", comes once the server holds the stream.
    /// </summary>
    public async IAsyncEnumerable<ServerEvent> Events([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel)
    {
        var req = Request(HttpMethod.Get, "v1/events");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        // A non-success status throws from Check here, before "open" is yielded.
        using var response = await Shared.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
        await Check(response);
        // This event is made up by the client, with no sequence, and is yielded after the headers
        // arrive but before any body line is read.
        yield return new ServerEvent("open", null);
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var reader = new StreamReader(stream);
        string? eventName = null;
        while (true)
        {
            // A line that doesn't arrive within 70 seconds ends the stream.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The idle source is made fresh for each line, so the 70 seconds is a limit per line,
            // not for the whole stream; the caller's token is linked in as well.
            idle.CancelAfter(TimeSpan.FromSeconds(70));
            var line = await reader.ReadLineAsync(idle.Token);
            if (line is null) break; // EOF — the server closed it. The caller reconnects.
            // The name is not reset after a data line, so later data lines without their own
            // "event:" reuse it; data with no name yet gets "". The text after "data:" goes to
            // SeqOf untrimmed. Blank lines and any other fields are skipped.
            if (line.StartsWith("event:")) eventName = line[6..].Trim();
            else if (line.StartsWith("data:"))
                yield return new ServerEvent(eventName ?? "", ServerEvent.SeqOf(line[5..]));
        }
    }


    /// <summary>
    /// Formats the Guid in its default hyphenated form, lower-cased, for use in paths.
    /// </summary>
    static string Id(Guid id) => id.ToString().ToLowerInvariant();

    HttpRequestMessage Request(HttpMethod method, string path)
    {
        // The address is checked on every request rather than at construction, so each call on a
        // disallowed base throws before anything goes on the network.
        if (!ServerAddress.IsAllowed(_base))
            throw new SyncException("That server isn't secure (it has to use https).");
        var req = new HttpRequestMessage(method, new Uri(_base, path));
        // Asks that neither the client nor any cache between reuse or keep the reply.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        if (_token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        req.Headers.Add("X-BelraTix-Features", Features);
        return req;
    }

    async Task<T?> Json<T>(HttpMethod method, string path, object? body = null)
    {
        var req = Request(method, path);
        // Serialized by its runtime type (an anonymous object or dictionary) with default options.
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType());
        var response = await Send(req);
        // Only JsonException is mapped; a reply body of JSON null comes back as null.
        try { return await response.Content.ReadFromJsonAsync<T>(BelraTix.Core.Json.Options); }
        catch (JsonException) { throw new SyncException("The server sent something unexpected."); }
    }

    static async Task<HttpResponseMessage> Send(HttpRequestMessage req,
        TimeSpan? timeout = null)
    {
        // HttpClient.Timeout is infinite, so each call gets its own: 30 seconds unless
        // the caller names one.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(30));
        // Without a completion option the whole body is buffered before this returns, so the
        // timeout covers reading the body too.
        var response = await Shared.SendAsync(req, cts.Token);
        await Check(response);
        return response;
    }

    static async Task Check(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // A body we can't read leaves the code empty.
        string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A non-string "error" value throws, which the empty catch absorbs, leaving the code
            // null.
            if (doc.RootElement.TryGetProperty("error", out var e)) code = e.GetString();
        }
        catch { }
        // Retry-After may be a delay, used as is, or a date, turned into the time left from now; a
        // date 10 seconds ahead gives about 10 seconds.
        TimeSpan? retryAfter = response.Headers.RetryAfter is { } r
            ? (r.Delta ?? (r.Date is { } d ? d - DateTimeOffset.UtcNow : null))
            : null;
        // A date in the past means no wait.
        if (retryAfter < TimeSpan.Zero) retryAfter = TimeSpan.Zero;
        // The code may still be null here when the body had no readable "error" string.
        throw new HttpFailure((int)response.StatusCode, code!,
            $"The server answered with an error ({(int)response.StatusCode}).") { RetryAfter = retryAfter };
    }

    /// <summary>
    /// The shape of the reply to POST v1/spaces, returned from CreateSpace.
    /// </summary>
    public sealed record CreatedSpace(Guid SpaceId, Guid DeviceId, string DeviceToken, DateTimeOffset PairingExpiresAt);
    sealed record CodeReply(string Blob);
    sealed record PairingReply(DateTimeOffset PairingExpiresAt);
    sealed record DevicesReply(List<DeviceInfo> Devices);
    sealed record ChangesReply(List<LibraryChange> Changes);
    /// <summary>The member a <c>LinkToMember</c> call linked to.</summary>
    public sealed record LinkedMember(Guid MemberId, string MemberName);
    /// <summary>
    /// Has no members, so parsing into it keeps nothing from the reply.
    /// </summary>
    sealed record PairingReplyIgnored;
    sealed record AccountLinkReply(Guid MemberId);
}
