namespace BelraTix.Core;

/// <summary>
/// The words a device's notification carries when someone else sends something, built in one
/// place so every platform says the same thing.
/// </summary>
public static class ReceivedNotice
{
    public const string Title = "BelraTix";

    /// <summary>What a notice calls a space belonging to its own account.</summary>
    public const string PersonalSpace = "Personal";

    public static NoticeKind KindOf(LocalPhoto item)
    {
        // Anything not marked as a file is always a photo.
        if (!item.IsFile) return NoticeKind.Photo;
        // Without a display name, the file name from the path decides the kind.
        var name = item.DisplayName ?? Path.GetFileName(item.PhotoPath);
        // Notes are checked before videos.
        if (TextNote.IsText(name)) return NoticeKind.Note;

        // Videos are told apart from other files.
        return FileTransfer.IsVideo(name) ? NoticeKind.Video : NoticeKind.File;
    }

    public static string Body(string sender, IReadOnlyCollection<NoticeKind> kinds, string space, bool spanish)
    {
        // An empty list has no wording and is refused.
        if (kinds.Count == 0) throw new ArgumentException("Nothing to say.", nameof(kinds));

        // One item names its kind. Several photos say "sent 3 Photos"; any other mix says
        // "sent 3 items".
        if (kinds.Count == 1)
        {
            var it = kinds.First();
            // Any kind outside photo, video and file takes the note wording in Spanish.
            var kind = it switch
            {
                NoticeKind.Photo => "una foto",
                NoticeKind.Video => "un video",
                NoticeKind.File => "un archivo",
                _ => "una nota",
            };
            return spanish ? $"{sender} envió {kind} en {space}" : $"{sender} sent a {it} on {space}";
        }

        var sameKind = kinds.All(k => k == NoticeKind.Photo);
        return spanish
            ? $"{sender} envió {kinds.Count} {(sameKind ? "fotos" : "elementos")} en {space}"
            : $"{sender} sent {kinds.Count} {(sameKind ? "Photos" : "items")} on {space}";
    }

    /// <summary>
    /// "people" counts distinct senders while the count covers every item. Two people sending 5
    /// photos gives "2 people sent 5 Photos on X".
    /// </summary>
    public static string Summary(int people, IReadOnlyCollection<NoticeKind> kinds, string space, bool spanish)
    {
        var sameKind = kinds.All(k => k == NoticeKind.Photo);
        return spanish
            ? $"{people} personas enviaron {kinds.Count} {(sameKind ? "fotos" : "elementos")} en {space}"
            : $"{people} people sent {kinds.Count} {(sameKind ? "Photos" : "items")} on {space}";
    }
}

/// <summary>
/// One notice per space that can hold a whole burst — across senders, not just one sender's run.
///
/// Items are held per space; when the burst is taken, a single sender gets that sender's own
/// wording, while several senders get a summary naming how many people sent how much.
/// </summary>
public sealed class NoticeBurst
{

    /// <summary>
    /// How long after the latest item of a burst before its notice is shown.
    /// </summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// The longest anything waits, measured from the first item held.
    /// </summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// What gets posted: the words, the notice tag, how many items it covers, the newest item
    /// to open on, and whether a single person sent everything.
    /// </summary>
    public sealed record Banner(string Body, string Tag, int Count, Guid Latest, bool OneSender);

    readonly Func<DateTimeOffset> _now;
    readonly Dictionary<string, Pending> _pending = new();

    sealed class Pending
    {
        public DateTimeOffset First;
        public readonly List<NoticeGrouper.Group> Groups = [];
        public readonly List<(Guid Item, NoticeKind Kind)> Items = [];
    }

    public NoticeBurst(Func<DateTimeOffset>? clock = null)
        => _now = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Hold one item and return how long to wait before the notice can be shown.
    ///
    /// MaxWait is measured against when the burst started, not against now, so a sender that
    /// keeps going can't hold the notice back forever.
    /// </summary>
    public TimeSpan Add(string space, NoticeGrouper.Group group, NoticeKind kind, Guid item)
    {
        var now = _now();
        // The first item held for a space sets First. It stays until Take removes the entry.
        if (!_pending.TryGetValue(space, out var p)) _pending[space] = p = new Pending { First = now };

        // Groups are class instances, so Contains matches the same group object.
        if (!p.Groups.Contains(group)) p.Groups.Add(group);
        // A repeated item id is held once.
        if (p.Items.All(i => i.Item != item)) p.Items.Add((item, kind));

        // The due time is the earlier of now + Quiet and First + MaxWait. With First at 0s and an
        // item at 4s, it's due at 5s, so 1s is returned; an item at 6s returns zero.
        var due = now + Quiet < p.First + MaxWait ? now + Quiet : p.First + MaxWait;
        return due > now ? due - now : TimeSpan.Zero;
    }

    /// <summary>
    /// Take what has built up into one notice, or null if nothing had. Removes it — a second
    /// timer for the same burst finds nothing.
    /// </summary>
    /// <remarks>
    /// With one sender the notice uses that sender's latest group: its wording, tag, count and
    /// newest item. With several, it summarises every held item under a per-space tag and opens
    /// on the newest item.
    /// </remarks>
    public Banner? Take(string space, string spaceName, bool spanish)
    {
        // Removing before building means a second Take for the same burst returns null.
        if (!_pending.Remove(space, out var p) || p.Items.Count == 0) return null;

        var people = p.Groups.Select(g => g.Sender).Distinct().Count();
        if (people == 1)
        {
            // The group added last supplies the wording, tag and count.
            var g = p.Groups[^1];
            return new Banner(
                g.Body(spaceName, g.Sender, spanish), g.Tag, g.Items.Count, g.Latest, OneSender: true);
        }

        var body = ReceivedNotice.Summary(people, p.Items.Select(i => i.Kind).ToList(), spaceName, spanish);
        // The tag hashes "burst\n" plus the space and keeps 16 hex characters (8 bytes). The
        // prefix keeps its input distinct from the grouper's space-and-sender keys.
        return new Banner(body, TagFor(space), p.Items.Count, p.Items[^1].Item, OneSender: false);
    }

    /// <summary>
    /// A stable tag per space, so every burst in it posts under the same key.
    /// </summary>
    static string TagFor(string space)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
               System.Text.Encoding.UTF8.GetBytes("burst\n" + space))).ToLowerInvariant()[..16];
}
