using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using BelraTix.Relay;
using Microsoft.AspNetCore.Builder;
using ImageMagick;

namespace BelraTix.Core.Tests;

// What the tests stand on: the relay stand-in started in-process, a PC as App joins one, and the
// phone, which this project doesn't contain, played with the project's own SyncApi and ciphers.

static class Home
{
    // Workspace folders go under the user's Pictures: the whole run gets a home of its own.
    [ModuleInitializer]
    internal static void Isolate()
    {
        var home = Directory.CreateTempSubdirectory("belratix-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        // Made here, since a Pictures folder that doesn't exist is named as "" and the folders would land in the working folder.
        Directory.CreateDirectory(Path.Combine(home, "Pictures"));
    }
}

/// <summary>The relay stand-in on a free loopback port.</summary>
sealed class RelayHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    public Uri Url { get; }

    private RelayHost(WebApplication app)
    {
        _app = app;
        Url = new Uri(app.Urls.Single());
    }

    public static async Task<RelayHost> Start()
    {
        var app = RelayServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return new RelayHost(app);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>A PC: the personal engine and its Spaces over a data folder, as App creates them.</summary>
sealed class Pc : IDisposable
{
    public string Data { get; }
    public SyncEngine Engine { get; }
    public Spaces Spaces { get; }

    public Pc(Uri server, string name = "Test PC", string? data = null)
    {
        Data = data ?? Directory.CreateTempSubdirectory("belratix-pc-").FullName;
        var settings = Settings.Load(Path.Combine(Data, "settings.json"));
        settings.PhotosFolder ??= Path.Combine(Data, "Photos");
        settings.Save();
        Engine = new SyncEngine(Data, new FileCredentialStore(Path.Combine(Data, "pairing.json")), server, name);
        Spaces = new Spaces(Engine, Data, new FileWorkspaceStore(Path.Combine(Data, "workspaces.json")), server, name);
    }

    public void Dispose()
    {
        foreach (var engine in Spaces.All.ToList()) engine.ShutDown();
    }
}

/// <summary>The phone: claims the personal space with the pairing code's secret, then talks SyncApi.</summary>
sealed class Phone
{
    public SyncApi Api { get; }
    public PhotoCipher Cipher { get; }
    public Guid DeviceId { get; }

    private Phone(SyncApi api, PhotoCipher cipher, Guid deviceId) => (Api, Cipher, DeviceId) = (api, cipher, deviceId);

    public static async Task<Phone> Pair(string pairingCode, string name = "Test Phone")
    {
        var code = PairingPayload.Parse(pairingCode);
        using var http = new HttpClient { BaseAddress = code.Server };
        var reply = await http.PostAsJsonAsync($"v1/spaces/{code.SpaceId}/devices",
            new { pairingSecret = code.Secret, deviceName = name, role = "phone" });
        reply.EnsureSuccessStatusCode();
        var claimed = (await reply.Content.ReadFromJsonAsync<Claimed>())!;
        return new Phone(new SyncApi(code.Server, claimed.DeviceToken), new PhotoCipher(code.Key), claimed.DeviceId);
    }

    /// <summary>Starts the PC as App does and pairs a phone with it; returns once the PC is Ready.</summary>
    public static async Task<Phone> PairWith(Pc pc, string name = "Test Phone")
    {
        await pc.Spaces.StartAll();
        var phone = await Pair(pc.Engine.PairingCode!, name);
        await Wait.Until(() => pc.Engine.Phase == Phase.Ready, "the PC to see the phone");
        return phone;
    }

    public async Task<Guid> SendPhoto(byte[] jpeg)
    {
        var id = Guid.NewGuid();
        var envelope = Envelope.Encode(Cipher.Seal(jpeg, id, PhotoKind.Thumb), Cipher.Seal(jpeg, id, PhotoKind.Photo));
        await Api.Upload(id, envelope, DateTimeOffset.UtcNow);
        return id;
    }

    public async Task<Guid> SendFile(string name, byte[] content)
    {
        var id = Guid.NewGuid();
        var (manifest, sealedContent) = FileTransfer.Seal(Cipher, name, content, id);
        await Api.Upload(id, Envelope.Encode(manifest, sealedContent), DateTimeOffset.UtcNow, ItemKind.File,
            video: FileTransfer.IsVideo(name));
        return id;
    }

    private sealed record Claimed(Guid DeviceId, string DeviceToken);
}

static class Wait
{
    /// <summary>Polls until the condition holds, failing after the timeout.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"Timed out waiting for {what}.");
            await Task.Delay(50);
        }
    }

    /// <summary>The same for a condition that asks the relay.</summary>
    public static async Task Until(Func<Task<bool>> condition, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException($"Timed out waiting for {what}.");
            await Task.Delay(50);
        }
    }
}

static class Sample
{
    /// <summary>A small real JPEG, different for each seed.</summary>
    public static byte[] Jpeg(byte seed = 0)
    {
        using var image = new MagickImage(new MagickColor(seed, (byte)(255 - seed), 128), 32, 24);
        image.Format = MagickFormat.Jpeg;
        return image.ToByteArray();
    }
}
