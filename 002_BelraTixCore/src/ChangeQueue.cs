using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// Local edits waiting for the server, kept in a file so a restart or a dropped connection loses
/// none. They are posted in order, and only what the server took leaves the queue.
/// </summary>
public sealed class ChangeQueue
{
    private readonly object _lock = new();
    /// <summary>
    /// One post at a time, so two deliveries never post the same change twice.
    /// </summary>
    private readonly SemaphoreSlim _posting = new(1, 1);
    private readonly string _path;
    private readonly List<OutgoingChange> _pending;

    public ChangeQueue(string path)
    {
        _path = path;
        // A missing or damaged file is an empty queue.
        try { _pending = JsonSerializer.Deserialize<List<OutgoingChange>>(File.ReadAllBytes(path), Json.Options) ?? []; }
        catch { _pending = []; }
    }

    /// <summary>Keeps a batch of changes until the server has them.</summary>
    public void Add(IEnumerable<OutgoingChange> batch)
    {
        lock (_lock)
        {
            _pending.AddRange(batch);
            Save();
        }
    }

    /// <summary>
    /// Posts what is queued, in the background. A failure leaves the changes for the next connect.
    /// </summary>
    public async Task Deliver(SyncApi api, CancellationToken cancel)
    {
        try
        {
            await Post(api, cancel);
        }
        catch
        {
        }
    }

    /// <summary>Posts what is queued; a failure is passed to the caller.</summary>
    public Task Flush(SyncApi api) => Post(api, CancellationToken.None);

    private async Task Post(SyncApi api, CancellationToken cancel)
    {
        await _posting.WaitAsync(cancel);
        try
        {
            List<OutgoingChange> batch;
            lock (_lock)
            {
                batch = _pending.ToList();
            }
            if (batch.Count == 0)
            {
                return;
            }
            await api.Post(batch);
            lock (_lock)
            {
                // Changes are only appended while a post runs, so the posted ones are still the
                // first ones.
                _pending.RemoveRange(0, batch.Count);
                Save();
            }
        }
        finally
        {
            _posting.Release();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            Storage.WriteAtomic(_path, JsonSerializer.SerializeToUtf8Bytes(_pending, Json.Options));
        }
        catch (Exception ex)
        {
            // Kept in memory; the next save writes them all.
            CoreLog.Warning("Changes", $"Couldn't save the pending changes ({ex.Message}); kept in memory.");
        }
    }
}
