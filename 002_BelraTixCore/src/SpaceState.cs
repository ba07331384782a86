using System.Text.Json;

namespace BelraTix.Core;

// The workspace as this device knows it.
public sealed record WorkspaceInfo(
	Guid Id,
	string Name,
	DateTimeOffset? InviteExpiresAt,
	Guid MemberId,
	Guid DeviceId,
	MemberRole Role,
	List<WorkspaceMember> Members)
{
	public bool IsOwner => Role == MemberRole.Owner;

	public string? InviteSealed { get; init; }

	// Who may create invites: null when the server doesn't say, which
	// leaves it to the owner.
	public bool? CanInvite { get; init; }
	public bool? MembersCanInvite { get; init; }

	public bool MayInvite =>
		CanInvite ??
			IsOwner;

	/// <summary>
	/// Unlike MayInvite, an unspecified setting defaults to letting members invite.
	/// </summary>
	public bool MembersInvite => MembersCanInvite ?? true;

	public int? MaxMembers { get; init; }
	/// <summary>
	/// A server that sends no limit gets the default of 10.
	/// </summary>
	public int MemberLimit => MaxMembers ?? DefaultMaxMembers;

	public const int DefaultMaxMembers = 10;
	public const int MaxDevicesPerMember = 2;

	/// <summary>
	/// Null when MemberId isn't among Members.
	/// </summary>
	public WorkspaceMember? Me => Members.FirstOrDefault(m => m.Id == MemberId);

	// Who owns a device: names shown in sender colors, attribution in
	// notices and the inbox — a person, not the one of their devices
	// this client happens to hold credentials for.
	public string? MemberName(Guid device) =>
		Members.FirstOrDefault(m => m.Devices.Any(d => d.Id == device))?.Name;

	// The people: members sharing a name are one (case-insensitively,
	// ignoring surrounding spaces).
	public List<WorkspacePerson> People => Members
		.GroupBy(m => m.Name.Trim().ToLowerInvariant())
		.Select(g => new WorkspacePerson(
			g.First().Name,
			g.Select(m => m.Id).ToList(),
			g.SelectMany(m => m.Devices).ToList(),
			g.Any(m => m.Role == MemberRole.Owner),
			g.Any(m => m.Id == MemberId)))
		.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

	/// <summary>
	/// Counts merged people, not members: members named "Ann" and " ann " with no one else read as
	/// "Just you".
	/// </summary>
	public string PeopleText =>
		People.Count == 1 ? "Just you" : $"{People.Count} people";
}

// One person, possibly on several devices — the same person on a phone
// and a laptop is one member, two device entries.
public sealed record WorkspacePerson(
	string Name,
	List<Guid> MemberIds,
	List<WorkspaceDevice> Devices,
	bool IsOwner,
	bool IsMe)
{
	public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(7);

	// Seen within the window — unknown (never seen) counts as seen.
	public bool SeenRecently(DateTimeOffset now) =>
		IsMe || Devices.Count == 0 ||
		Devices.Any(d => d.LastSeenAt is { } t ? now - t <= RecentWindow : true);
}

public sealed record WorkspaceMember(Guid Id, string Name, MemberRole Role, List<WorkspaceDevice> Devices);

public sealed record WorkspaceDevice(Guid Id, string Name, DeviceRole Role)
{
	public DateTimeOffset? LastSeenAt { get; init; }
}

// A workspace this device has joined; Key holds the workspace secret.
public sealed class WorkspaceEntry
{
	public string ServerUrl { get; set; } = "";
	public Guid SpaceId { get; set; }
	public Guid DeviceId { get; set; }
	public string Token { get; set; } = "";
	public string Key { get; set; } = "";
	public string Name { get; set; } = "";

	public Guid MemberId { get; set; }

	public string? InviteSecret { get; set; }
	public bool AccountLinked { get; set; }

	/// <summary>
	/// Built anew on each read. Throws if ServerUrl isn't an absolute URI or Key isn't valid
	/// Base64.
	/// </summary>
	public Credentials Credentials => new(
		new Uri(ServerUrl), SpaceId, DeviceId, Token,
		Convert.FromBase64String(Key));

	public static WorkspaceEntry From(
		Credentials c,
		string name,
		Guid memberId,
		string? inviteSecret = null) => new()
	{
		ServerUrl = c.ServerUrl.ToString(),
		SpaceId = c.SpaceId,
		DeviceId = c.DeviceId,
		Token = c.Token,
		Key = Convert.ToBase64String(c.Key),
		Name = name,
		MemberId = memberId,
		InviteSecret = inviteSecret
	};
}

public sealed class FileWorkspaceStore(string path) : IWorkspaceStore
{
	public List<WorkspaceEntry> Load()
	{
		try
		{
			return JsonSerializer.Deserialize<List<WorkspaceEntry>>(File.ReadAllBytes(path), Json.Options)
				?? [];
		}
		catch
		{
			// Any failure, including a missing or malformed file, loads as no workspaces, and so
			// does a JSON null.
			return [];
		}
	}

	public void Save(List<WorkspaceEntry> entries) =>
		Storage.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(entries, Json.Options));
}
