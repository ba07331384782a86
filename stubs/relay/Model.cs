using System.Threading.Channels;

namespace BelraTix.Relay;

// A stand-in for the relay server: what it keeps in memory. The enums mirror the core's, which
// travel as camelCase strings.

enum DeviceRole { Mac, Phone }

enum MemberRole { Owner, Member }

enum ChangeKind { Add, Delete, Archive, Unarchive }

enum ItemKind { Photo, File }

/// <summary>A personal space or a workspace. A personal space is also the account.</summary>
sealed class Space(bool workspace)
{
    public Guid Id { get; } = Guid.NewGuid();
    public bool IsWorkspace { get; } = workspace;
    public List<Device> Devices { get; } = [];
    public List<Change> Changes { get; } = [];
    public Dictionary<Guid, Item> Items { get; } = [];
    public List<Listener> Listeners { get; } = [];

    /// <summary>The pairing secret of a personal space, or the invite secret of a workspace.</summary>
    public string? Secret { get; set; }
    public DateTimeOffset SecretExpiresAt { get; set; }

    // Workspaces only.
    public string Name { get; set; } = "";
    public List<Member> Members { get; } = [];
    public string? InviteSealed { get; set; }
    public bool MembersCanInvite { get; set; } = true;

    // Personal spaces only: the account.
    public string? AccountName { get; set; }
    public int? KeepDays { get; set; }

    public bool SecretHolds(string? secret) =>
        Secret is not null && secret == Secret && SecretExpiresAt > DateTimeOffset.UtcNow;

    public IEnumerable<Device> DevicesOf(Member member) => Devices.Where(d => d.Member == member);
}

sealed class Device(Space space, string name, DeviceRole role, Member? member)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Space Space { get; } = space;
    public string Name { get; } = name;
    public DeviceRole Role { get; } = role;
    public string Token { get; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    /// <summary>The member it belongs to in a workspace; null in a personal space.</summary>
    public Member? Member { get; set; } = member;
    public DateTimeOffset? LastSeenAt { get; set; }
}

sealed class Member(string name, MemberRole role)
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; } = name;
    public MemberRole Role { get; } = role;
    /// <summary>The personal space of the account linked to this member, with the workspace key
    /// sealed for it.</summary>
    public Space? Account { get; set; }
    public string? SealedKey { get; set; }
    /// <summary>The single-use secret of a device code for this member.</summary>
    public string? DeviceSecret { get; set; }
    public DateTimeOffset DeviceSecretExpiresAt { get; set; }
}

/// <summary>An item's current state: the two sealed parts of its envelope and its metadata.</summary>
sealed class Item
{
    public byte[]? Thumb { get; set; }
    public byte[]? Blob { get; set; }
    public DateTimeOffset? TakenAt { get; set; }
    public ItemKind? Kind { get; set; }
    public bool Archived { get; set; }
    public bool Deleted { get; set; }
    /// <summary>The device that uploaded it; null until it is uploaded.</summary>
    public Device? From { get; set; }
    public bool Available => Blob is not null && !Deleted;
}

sealed record Change(int Seq, Guid PhotoId, Guid DeviceId, ChangeKind Kind);

/// <summary>A six-digit code's sealed invite link, held for as long as the invite.</summary>
sealed record CodeEntry(Space Workspace, string Blob, DateTimeOffset ExpiresAt);

/// <summary>One open event stream of one device.</summary>
sealed class Listener(Device device)
{
    public Device Device { get; } = device;
    public Channel<(string Name, string Data)> Queue { get; } = Channel.CreateUnbounded<(string, string)>();
}
