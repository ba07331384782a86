using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// Incoming changes set aside because applying them failed, kept in a file so they are tried
/// again after a restart. Each is tried at most a given number of times, then dropped with a
/// warning.
/// </summary>
public sealed class RetryLater
{
    private readonly object _lock = new();
    private readonly string _path;
    private readonly int _tries;
    private List<Entry> _entries;

    public RetryLater(string path, int tries)
    {
        _path = path;
        _tries = tries;
        // A missing or damaged file is an empty list.
        try { _entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(path), Json.Options) ?? []; }
        catch { _entries = []; }
    }

    /// <summary>The changes set aside, oldest first.</summary>
    public IReadOnlyList<LibraryChange> Items
    {
        get { lock (_lock) return _entries.Select(e => e.Change).ToList(); }
    }

    /// <summary>Sets a change aside after its first failed try.</summary>
    public void Add(LibraryChange change)
    {
        lock (_lock)
        {
            // One entry per item: a later change for it takes the older one's place.
            _entries.RemoveAll(e => e.Change.PhotoId == change.PhotoId);
            _entries.Add(new Entry(change, 1));
            Save();
        }
    }

    /// <summary>
    /// Counts one more failed try for every change still set aside; those out of tries are
    /// dropped.
    /// </summary>
    public void Tried()
    {
        lock (_lock)
        {
            if (_entries.Count == 0)
            {
                return;
            }
            var kept = new List<Entry>();
            foreach (var entry in _entries)
            {
                var tries = entry.Tries + 1;
                if (tries < _tries)
                {
                    kept.Add(entry with { Tries = tries });
                    continue;
                }
                CoreLog.Warning("Sync", $"Gave up on change {entry.Change.Seq} ({entry.Change.Kind} of {entry.Change.PhotoId}) after {tries} tries.");
            }
            _entries = kept;
            Save();
        }
    }

    /// <summary>Forgets whatever is set aside for this item.</summary>
    public void Done(Guid photoId)
    {
        lock (_lock)
        {
            if (_entries.RemoveAll(e => e.Change.PhotoId == photoId) > 0)
            {
                Save();
            }
        }
    }

    /// <summary>Forgets everything set aside.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _entries.Clear();
            Save();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            Storage.WriteAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(_entries, Json.Options));
        }
        catch (Exception ex)
        {
            CoreLog.Warning("Sync", $"Couldn't save the changes set aside ({ex.Message}); kept in memory.");
        }
    }

    /// <summary>A change and how many times it has been tried.</summary>
    private sealed record Entry(LibraryChange Change, int Tries);
}
