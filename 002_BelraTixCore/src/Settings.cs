using System.Text.Json;
using System.Text.Json.Serialization;


namespace BelraTix.Core;


// Small through-restarts state: link to this PC, switches, which space is on screen, saved window places.

public sealed class Settings
{
    public int ChangeSeq { get; set; }
    public bool DidPair { get; set; }

    // Upload intents that did not reach the server, in order.
    public List<Guid> Uploads { get; set; } = [];

    // Deleted while this PC had no link: the next link forgets these on the server.
    public List<Guid> ForgottenWhileSending { get; set; } = [];

    public bool Notify { get; set; } = true;
    public bool Shared { get; set; } = false;
    public DateTimeOffset? LastLive { get; set; }
    public bool AutoCopy { get; set; } = false;
    public string? PhotosFolder { get; set; }
    public bool ShowFilters { get; set; } = false;
    public bool AutoDelete { get; set; } = true;
    public int RetentionDays { get; set; } = 30;
    public bool ShortcutsOn { get; set; } = true;

    /// <summary>
    /// Never saved to the file. The same object for the instance's whole life, so Save and the
    /// hotkey reads and writes in Shortcuts wait for each other.
    /// </summary>
    [JsonIgnore] public object Sync { get; } = new();
    // Chosen combinations, per action. A missing entry means the standard one (see Shortcuts).
    public Dictionary<string, HotKey> HotKeys { get; set; } = [];
    public bool DesktopWidget { get; set; } = false;
    public string WidgetSize { get; set; } = "small";
    public string? WidgetSpace { get; set; }
    public double? WidgetLeft { get; set; }
    public double? WidgetTop { get; set; }
    public string? MemberName { get; set; }
    public string? AccountName { get; set; }
    public Guid? LinkedAccount { get; set; }
    public Guid? CurrentWorkspace { get; set; }

    /// <summary>
    /// Set only by Load. As a private field it is never written into the file.
    /// </summary>
    string _path = "";

    public static Settings Load(string path)   // any damage = starting fresh
    {
        Settings settings;
        // A missing file or bad JSON throws into the catch. A file holding just null gives null,
        // which also starts fresh.
        try { settings = JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(path), Json.Options) ?? new(); }
        catch { settings = new(); }
        settings._path = path;
        return settings;
    }

    public void Save()   // every write, one at a time, atomically: a crash cannot leave half a file
    {
        lock (Sync)
        {
            // On a first run the folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            Storage.WriteAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(this, Json.Options));
        }
    }
}


// The stored link, kept in a file of its own.

public sealed class FileCredentialStore : ICredentialStore
{
    readonly string path;
    public FileCredentialStore(string path) => this.path = path;

    public Credentials? Load()
    {
        try
        {
            // If the file holds null, the ! lets it through and reading ServerUrl then throws.
            // That, a bad URL and bad Base64 all end in the catch, so any unreadable file means no
            // link.
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), Json.Options)!;
            return new(new Uri(stored.ServerUrl), stored.SpaceId, stored.DeviceId,
                stored.Token, Convert.FromBase64String(stored.Key));
        }
        catch { return null; }
    }

    public void Save(Credentials c) => Storage.WriteAtomic(path, Serialize(c));
    /// <summary>
    /// A missing or locked file is ignored. Delete never throws.
    /// </summary>
    public void Delete() { try { File.Delete(path); } catch { } }

    public static byte[] Serialize(Credentials c) => JsonSerializer.SerializeToUtf8Bytes(new Stored(
        c.ServerUrl.ToString(), c.SpaceId, c.DeviceId, c.Token, Convert.ToBase64String(c.Key)), Json.Options);

    /// <summary>
    /// Unlike Load, this throws on bad data instead of returning null.
    /// </summary>
    public static Credentials Deserialize(byte[] data)
    {
        var stored = JsonSerializer.Deserialize<Stored>(data, Json.Options)!;
        return new(new Uri(stored.ServerUrl), stored.SpaceId, stored.DeviceId,
            stored.Token, Convert.FromBase64String(stored.Key));
    }

    /// <summary>
    /// Keeps the file's shape apart from Credentials. The key is stored as Base64 text.
    /// </summary>
    sealed record Stored(string ServerUrl, Guid SpaceId, Guid DeviceId, string Token, string Key);
}
