namespace BelraTix.Core;

/// <summary>
/// The ids of items someone has deleted, kept in a file so they are remembered across runs. Capped at a limit
/// (10,000 by default): past it, the oldest ids are dropped.
/// </summary>
public sealed class Tombstones
{
    public const int Limit = 10000;

    public const int ReadAttempts = 3;

    private static readonly TimeSpan ReadPause = TimeSpan.FromMilliseconds(50);

    private readonly object _lock = new();
    /// <summary>
    /// _order keeps insertion order so Trim drops the oldest. _ids answers lookups. Both change
    /// together under _lock.
    /// </summary>
    private readonly List<Guid> _order = [];
    private readonly HashSet<Guid> _ids = [];
    private readonly string _path;
    private readonly int _limit;
    private readonly TimeSpan _retryInterval;
    private bool _loaded;
    private DateTimeOffset _lastAttempt;

    public Tombstones(string path, int limit = Limit, TimeSpan? retryInterval = null)
    {
        _path = path;
        // A limit of zero or below becomes 1.
        _limit = Math.Max(1, limit);
        _retryInterval = retryInterval ?? TimeSpan.FromSeconds(5);
        // A failed read leaves _loaded false rather than throwing.
        lock (_lock) TryLoad(attempts: ReadAttempts);
    }

    /// <summary>
    /// Whether the saved list has been read. False means it existed but couldn't be read, so until a retry
    /// succeeds "not deleted" may be wrong.
    /// </summary>
    public bool IsLoaded { get { lock (_lock) return _loaded; } }

    /// <summary>
    /// Reads the saved list and merges in what's already been added since (those are kept, and the merged list
    /// is saved). Tries up to <paramref name="attempts"/> times, pausing longer each time, when the file is there
    /// but can't be read; a missing file is an empty list.
    /// </summary>
    void TryLoad(int attempts)
    {
        // Stamped before reading, so EnsureLoaded spaces out retries even when this attempt fails.
        _lastAttempt = DateTimeOffset.UtcNow;
        List<Guid> saved;
        if (!File.Exists(_path)) saved = [];
        else
        {
            byte[]? bytes = null;
            var missing = false;
            Exception? problem = null;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try { bytes = File.ReadAllBytes(_path); }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { missing = true; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    problem = ex;
                    // Pauses 50 ms, then 100 ms, for three attempts. There is no pause after the
                    // last.
                    if (attempt < attempts) Thread.Sleep(ReadPause * attempt);
                    continue;
                }
                break;
            }
            if (bytes is null && !missing)
            {
                CoreLog.Warning("Tombstones", $"Couldn't read {Path.GetFileName(_path)} ({problem!.GetType().Name}: {problem.Message}); left it as it is and will try again.");
                // The file and the ids held in memory are left untouched.
                return;
            }
            saved = bytes is null ? [] : Parse(bytes);
        }
        var existing = _order.ToList();
        _order.Clear();
        _ids.Clear();
        // Saved ids first, then ids added since, so in-memory ids count as newest and are trimmed
        // last. A duplicate keeps its saved position.
        foreach (var id in saved.Concat(existing)) if (_ids.Add(id)) _order.Add(id);
        Trim();
        _loaded = true;
        // A plain load doesn't rewrite the file. It is saved only when in-memory ids were merged
        // in.
        if (existing.Count > 0) Save();
    }

    private List<Guid> Parse(byte[] bytes)
    {
        // A file holding JSON null is treated as unparseable too.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(bytes, Json.Options) ?? throw new System.Text.Json.JsonException("null"); }
        catch (Exception ex)
        {
            // Unparseable means truncated, or nonsense: set it aside and start a new list.
            var kept = $"{_path}.corrupt-{DateTimeOffset.UtcNow:yyyyMMdd'T'HHmmss'Z'}";
            try
            {
                // The name is stamped to the second, so a second bad file in the same second
                // replaces the first.
                File.Move(_path, kept, overwrite: true);
                CoreLog.Warning("Tombstones", $"Couldn't parse {Path.GetFileName(_path)} ({ex.GetType().Name}: {ex.Message}); moved it to {Path.GetFileName(kept)} and started a new list.");
            }
            catch (Exception move)
            {
                CoreLog.Warning("Tombstones", $"Couldn't parse {Path.GetFileName(_path)} ({ex.GetType().Name}: {ex.Message}) nor move it aside ({move.Message}); starting a new list.");
            }
            return [];
        }
    }

    /// <summary>Tries once more to read a list that couldn't be read before, at most once per <c>_retryInterval</c>.</summary>
    void EnsureLoaded()
    {
        // Reads try again at most once per interval (5 s by default), with a single attempt.
        if (!_loaded && DateTimeOffset.UtcNow - _lastAttempt >= _retryInterval) TryLoad(attempts: 1);
    }

    public int Count { get { lock (_lock) { EnsureLoaded(); return _order.Count; } } }

    public bool Contains(Guid id)
    {
        lock (_lock) { EnsureLoaded(); return _ids.Contains(id); }
    }

    /// <summary>
    /// Yes/no when the list is known, else null: not among the ids held, but the saved list couldn't be read.
    /// </summary>
    public bool? Lookup(Guid id)
    {
        lock (_lock)
        {
            EnsureLoaded();
            // An id held in memory is true even while unloaded. Null only when it is absent and
            // the file couldn't be read.
            return _ids.Contains(id) ? true : !_loaded ? null : false;
        }
    }

    /// <summary>Remembers an id, dropping the oldest past the limit and saving the list.</summary>
    public void Add(Guid id) => Add(new[] { id });

    /// <summary>Remembers ids together, saving the list once for the lot (empty ids and those already remembered are skipped). While the saved list can't be read, they are kept in memory only.</summary>
    public void Add(IEnumerable<Guid> ids)
    {
        lock (_lock)
        {
            // Writers retry straight away, without waiting for the interval.
            if (!_loaded) TryLoad(attempts: 1);
            var added = false;
            foreach (var id in ids)
            {
                // Empty ids and repeats within the same batch are skipped as well.
                if (id == Guid.Empty || !_ids.Add(id)) continue;
                _order.Add(id);
                added = true;
            }
            if (!added) return;
            Trim();
            // An unloaded list isn't written over: the file still holds deletions that would be lost.
            if (_loaded) Save();
            else CoreLog.Warning("Tombstones", "Deleted items kept in memory: the saved list can't be read right now, so it isn't written over.");
        }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Failures are logged, not thrown. Ids stay in memory and the next save writes them
            // all.
            Storage.WriteAtomic(_path, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(_order, Json.Options));
        }
        catch (Exception ex) { CoreLog.Warning("Tombstones", $"Couldn't save deleted items ({ex.Message}); kept in memory, saved with the next delete."); }
    }

    void Trim()
    {
        var excess = _order.Count - _limit;
        if (excess <= 0) return;
        // Example: with limit 10000 and 10003 ids, the first three leave both collections.
        foreach (var removed in _order.Take(excess)) _ids.Remove(removed);
        _order.RemoveRange(0, excess);
    }
}
