namespace BelraTix.Core;

/// <summary>
/// Collapses rapid bursts from one sender into a single notice.
///
/// Groups are per (space, sender): two people in one space still get a group each. An arrival
/// within the window of the group's latest one joins it; otherwise a new group starts.
///
/// Sits in front of the strings ReceivedNotice builds — it has nothing to say about what a
/// notice says, only about how many to send.
/// </summary>
public sealed class NoticeGrouper
{
    /// <summary>
    /// How long after an arrival the group stays open for another.
    ///
    /// It is measured off the latest item, not off the first.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    readonly Func<DateTimeOffset> _now;
    readonly Dictionary<string, Group> _open = new();

    public NoticeGrouper(Func<DateTimeOffset>? clock = null) => _now = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Fold an arrival into its sender's open group, or start a new one, dropping groups whose
    /// window has passed.
    /// </summary>
    public Group Add(string space, string sender, NoticeKind kind, Guid item)
    {
        var now = _now();
        // The newline separates space from sender in the key and tag.
        var key = space + "\n" + sender;
        // A gap of exactly Window still joins. Arrivals at 0s, 9s and 18s all share one group.
        if (!_open.TryGetValue(key, out var group) || now - group.Last > Window)
        {
            // Expired groups are swept only when a new group starts, so stale ones stay until
            // then.
            foreach (var (k, g) in _open.Where(p => now - p.Value.Last > Window).ToList())
                _open.Remove(k);
            group = new Group { Space = space, Sender = sender, Tag = TagFor(key) };
            _open[key] = group;
        }

        // A repeated item id isn't counted again but still refreshes Last. Kinds and Items stay in
        // step.
        if (!group.Items.Contains(item))
        {
            group.Kinds.Add(kind);
            group.Items.Add(item);
        }

        group.Last = now;

        // The returned group always holds at least one item, so Latest is safe to read.
        return group;
    }

    /// <summary>
    /// A stable tag per sender and space, so a group's re-posts land on the same notice.
    /// </summary>
    static string TagFor(string key)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
               System.Text.Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..16];

    public sealed class Group
    {
        public required string Space { get; init; }
        public required string Sender { get; init; }
        public required string Tag { get; init; }
        public List<NoticeKind> Kinds { get; } = new();
        public List<Guid> Items { get; } = new();
        public DateTimeOffset Last { get; set; }

        /// <summary>Which item the notice should open to — the newest of what it holds.</summary>
        public Guid Latest => Items[^1];

        /// <summary>
        /// What the notice says this instant, against every arrival so far.
        /// </summary>
        public string Body(string spaceName, string senderName, bool spanish)
            => ReceivedNotice.Body(senderName, Kinds, spaceName, spanish);
    }
}
