using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelraTix.Relay;

// A stand-in for the BelraTix relay server: a small in-memory replacement that answers every call
// the client's SyncApi makes, and the Windows update listing. Nothing is kept once it stops.

/// <summary>
/// Start it with <c>dotnet run --project stubs/relay -- --urls http://127.0.0.1:5080</c>, adding
/// <c>--installers DIR</c> to offer the newest <c>BelraTix-&lt;build&gt;.exe</c> in DIR as the Windows
/// update. Tests call <see cref="Build"/> with <c>--urls http://127.0.0.1:0</c>, start the app and
/// read the bound address from its <c>Urls</c>. Every app keeps state of its own.
/// </summary>
public static class RelayServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        // Uploads carry whole videos, so the body size is not capped.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        // The client reads enums as camelCase strings.
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)));
        var app = builder.Build();
        // Failures no endpoint answers itself (an unreadable body, an unknown path) get {"error": code} too.
        app.UseStatusCodePages(context => context.HttpContext.Response.WriteAsJsonAsync(
            new { error = context.HttpContext.Response.StatusCode switch
            {
                400 => "bad_request", 404 => "not_found", 405 => "method_not_allowed", _ => "failed",
            } }));
        new Relay(app.Configuration["installers"], app.Lifetime.ApplicationStopping).Map(app);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}

/// <summary>The relay's state and its endpoints, all behind one lock.</summary>
sealed partial class Relay(string? installers, CancellationToken stopping)
{
    const int MaxMembers = 10;
    const int MaxDevicesPerMember = 2;
    static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);
    // What the panel tells: an invite works for 2½ hours, a device code for 10 minutes.
    static readonly TimeSpan InviteLifetime = TimeSpan.FromHours(2.5);
    static readonly TimeSpan DeviceCodeLifetime = TimeSpan.FromMinutes(10);
    // The client drops a stream that says nothing for 70 seconds.
    static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(30);

    readonly Lock _gate = new();
    readonly Dictionary<Guid, Space> _spaces = [];
    readonly Dictionary<string, Device> _tokens = new(StringComparer.Ordinal);
    readonly Dictionary<string, CodeEntry> _codes = new(StringComparer.OrdinalIgnoreCase);

    public void Map(WebApplication app)
    {
        MapPersonal(app);
        MapItems(app);
        MapWorkspaces(app);
        MapAccount(app);
        MapEvents(app);
        MapUpdates(app);
    }

    static DateTimeOffset Now => DateTimeOffset.UtcNow;

    static IResult Fail(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    static bool Missing(params string?[] values) => values.Any(string.IsNullOrWhiteSpace);

    /// <summary>The device the bearer token names; null for no token, an unknown or a revoked one.</summary>
    Device? Caller(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
               _tokens.TryGetValue(header[7..].Trim(), out var device) ? device : null;
    }

    /// <summary>Runs an endpoint under the lock as the calling device, or answers 401.</summary>
    IResult AsDevice(HttpContext c, Func<Device, IResult> work)
    {
        lock (_gate)
        {
            if (Caller(c) is not { } me) return Fail(401, "unauthorized");
            me.LastSeenAt = Now;
            return work(me);
        }
    }

    IResult InWorkspace(HttpContext c, Func<Device, Space, Member, IResult> work) =>
        AsDevice(c, me => me.Member is { } member ? work(me, me.Space, member) : Fail(403, "not_workspace"));

    /// <summary>Any device of a personal space speaks for its account.</summary>
    IResult AsAccount(HttpContext c, Func<Space, IResult> work) =>
        AsDevice(c, me => me.Space.IsWorkspace ? Fail(403, "not_account") : work(me.Space));

    Device AddDevice(Space space, string name, DeviceRole role, Member? member)
    {
        var device = new Device(space, name, role, member);
        space.Devices.Add(device);
        _tokens[device.Token] = device;
        return device;
    }

    /// <summary>The token stops working at once, and the device's open streams end.</summary>
    void Revoke(Device device)
    {
        device.Space.Devices.Remove(device);
        _tokens.Remove(device.Token);
        foreach (var listener in device.Space.Listeners.Where(l => l.Device == device))
            listener.Queue.Writer.TryComplete();
    }

    void Publish(Space space, string name, string data = "{}")
    {
        foreach (var listener in space.Listeners) listener.Queue.Writer.TryWrite((name, data));
    }

    void MapEvents(WebApplication app)
    {
        app.MapGet("/v1/events", async (HttpContext c) =>
        {
            Listener listener;
            lock (_gate)
            {
                if (Caller(c) is not { } me) return Fail(401, "unauthorized");
                me.LastSeenAt = Now;
                me.Space.Listeners.Add(listener = new Listener(me));
            }
            try { await Stream(c, listener); }
            finally { lock (_gate) listener.Device.Space.Listeners.Remove(listener); }
            return Results.Empty;
        });
    }

    /// <summary>Writes each event as an <c>event:</c> and a <c>data:</c> line, and a comment line when
    /// nothing happened for a while. Ends when the device is revoked, the client goes or the relay
    /// stops.</summary>
    async Task Stream(HttpContext c, Listener listener)
    {
        using var end = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, stopping);
        c.Response.ContentType = "text/event-stream";
        c.Response.Headers.CacheControl = "no-cache";
        await c.Response.Body.FlushAsync(end.Token);
        var reader = listener.Queue.Reader;
        while (true)
        {
            using var quiet = CancellationTokenSource.CreateLinkedTokenSource(end.Token);
            quiet.CancelAfter(PingEvery);
            try
            {
                if (!await reader.WaitToReadAsync(quiet.Token)) return;
                while (reader.TryRead(out var e))
                    await c.Response.WriteAsync($"event: {e.Name}\ndata: {e.Data}\n\n", end.Token);
                await c.Response.Body.FlushAsync(end.Token);
            }
            catch (OperationCanceledException) when (end.IsCancellationRequested)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                await c.Response.WriteAsync(": ping\n\n", end.Token);
                await c.Response.Body.FlushAsync(end.Token);
            }
        }
    }

    void MapUpdates(WebApplication app)
    {
        app.MapGet("/v1/updates/windows", () =>
        {
            // JSON null tells the updater there is no build to offer.
            if (Installers().OrderByDescending(i => i.Build).FirstOrDefault() is not { Path: not null } newest)
                return Results.Text("null", "application/json");
            using var file = File.OpenRead(newest.Path);
            return Results.Json(new
            {
                build = newest.Build,
                size = file.Length,
                sha256 = Convert.ToHexStringLower(SHA256.HashData(file)),
                url = "/v1/updates/windows/" + Uri.EscapeDataString(Path.GetFileName(newest.Path)),
            });
        });
        app.MapGet("/v1/updates/windows/{name}", (string name) =>
            Installers().FirstOrDefault(i => Path.GetFileName(i.Path) == name) is { Path: not null } found
                ? Results.File(found.Path, "application/octet-stream")
                : Fail(404, "not_found"));
    }

    /// <summary>The installers in the folder given with --installers, named <c>BelraTix-&lt;build&gt;.exe</c>
    /// as the updater names its download.</summary>
    IEnumerable<(string Path, long Build)> Installers() =>
        installers is null || !Directory.Exists(installers)
            ? []
            : Directory.EnumerateFiles(installers, "BelraTix-*.exe")
                .Select(path => (path, Build: long.TryParse(
                    Path.GetFileNameWithoutExtension(path)["BelraTix-".Length..], out var build) ? build : 0))
                .Where(i => i.Build > 0);
}
