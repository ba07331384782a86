namespace BelraTix.Relay;

// A stand-in for the relay server: workspaces (members, invites, six-digit codes, device codes) and
// the account, which is a personal space named by any of its device tokens.

sealed partial class Relay
{
    void MapWorkspaces(WebApplication app)
    {
        app.MapPost("/v1/workspaces", (WorkspaceBody b) =>
        {
            if (Missing(b.Name, b.MemberName, b.DeviceName, b.InviteSecret)) return Fail(400, "bad_request");
            lock (_gate)
            {
                var ws = new Space(true)
                {
                    Name = b.Name!, Secret = b.InviteSecret, SecretExpiresAt = Now + InviteLifetime,
                };
                _spaces[ws.Id] = ws;
                var owner = new Member(b.MemberName!, MemberRole.Owner);
                ws.Members.Add(owner);
                return Results.Json(Joined(AddDevice(ws, b.DeviceName!, b.Role ?? DeviceRole.Mac, owner)));
            }
        });

        app.MapPost("/v1/workspaces/{spaceId:guid}/join", (HttpContext c, Guid spaceId, WorkspaceBody b) =>
        {
            if (Missing(b.MemberName, b.DeviceName)) return Fail(400, "bad_request");
            lock (_gate)
            {
                // A bearer token here is the account joining.
                Space? account = null;
                if (c.Request.Headers.Authorization.Count > 0)
                {
                    if (Caller(c) is not { } me) return Fail(401, "unauthorized");
                    if (me.Space.IsWorkspace) return Fail(403, "not_account");
                    account = me.Space;
                }
                if (!_spaces.TryGetValue(spaceId, out var ws) || !ws.IsWorkspace) return Fail(404, "not_found");
                if (!ws.SecretHolds(b.InviteSecret)) return Fail(403, "invite_expired");
                // The account's member there takes the device; anyone else becomes a new member.
                var member = account is null ? null : ws.Members.FirstOrDefault(m => m.Account == account);
                if (member is null)
                {
                    if (ws.Members.Count >= MaxMembers) return Fail(409, "full");
                    member = new Member(account?.AccountName ?? b.MemberName!, MemberRole.Member) { Account = account };
                    ws.Members.Add(member);
                }
                else if (ws.DevicesOf(member).Count() >= MaxDevicesPerMember) return Fail(409, "device_limit");
                if (account is not null)
                {
                    member.SealedKey = b.SealedKey ?? member.SealedKey;
                    account.AccountName ??= member.Name;
                    Publish(account, "account");
                }
                var device = AddDevice(ws, b.DeviceName!, b.Role ?? DeviceRole.Mac, member);
                Publish(ws, "members");
                return Results.Json(Joined(device));
            }
        });

        // A device code: a new device joins as the member who made the code.
        app.MapPost("/v1/workspaces/{spaceId:guid}/devices", (Guid spaceId, ClaimBody b) =>
        {
            if (Missing(b.DeviceName)) return Fail(400, "bad_request");
            lock (_gate)
            {
                if (!_spaces.TryGetValue(spaceId, out var ws) || !ws.IsWorkspace) return Fail(404, "not_found");
                if (CodeHolder(ws, b.PairingSecret) is not { } member) return Fail(403, "code_expired");
                if (ws.DevicesOf(member).Count() >= MaxDevicesPerMember) return Fail(409, "device_limit");
                member.DeviceSecret = null;
                var device = AddDevice(ws, b.DeviceName!, b.Role ?? DeviceRole.Mac, member);
                Publish(ws, "members");
                return Results.Json(Joined(device));
            }
        });

        app.MapGet("/v1/workspace", (HttpContext c) => InWorkspace(c, (me, ws, member) => Results.Json(new
        {
            id = ws.Id,
            name = ws.Name,
            inviteExpiresAt = ws.Secret is null ? (DateTimeOffset?)null : ws.SecretExpiresAt,
            memberId = member.Id,
            deviceId = me.Id,
            role = member.Role,
            members = ws.Members.Select(m => new
            {
                id = m.Id, name = m.Name, role = m.Role,
                devices = ws.DevicesOf(m)
                    .Select(d => new { id = d.Id, name = d.Name, role = d.Role, lastSeenAt = d.LastSeenAt }).ToList(),
            }).ToList(),
            inviteSealed = ws.InviteSealed,
            canInvite = MayInvite(ws, member),
            membersCanInvite = ws.MembersCanInvite,
            maxMembers = MaxMembers,
        })));

        app.MapPut("/v1/workspace/invite", (HttpContext c, InviteBody b) => InWorkspace(c, (_, ws, member) =>
        {
            if (Missing(b.InviteSecret)) return Fail(400, "bad_request");
            if (!MayInvite(ws, member)) return Fail(403, "not_allowed");
            ws.Secret = b.InviteSecret;
            ws.SecretExpiresAt = Now + InviteLifetime;
            // The sealed copy lets other members share this invite; it goes with the secret it seals.
            ws.InviteSealed = b.Sealed;
            Publish(ws, "members");
            return Results.Json(new { inviteExpiresAt = ws.SecretExpiresAt });
        }));

        app.MapPut("/v1/workspace/invite-settings", (HttpContext c, InviteSettingsBody b) =>
            InWorkspace(c, (_, ws, member) =>
            {
                if (member.Role != MemberRole.Owner) return Fail(403, "not_owner");
                ws.MembersCanInvite = b.MembersCanInvite;
                Publish(ws, "members");
                return Results.NoContent();
            }));

        app.MapPut("/v1/workspace/invite-code", (HttpContext c, CodeBody b) => InWorkspace(c, (_, ws, member) =>
        {
            if (Missing(b.Id, b.Blob)) return Fail(400, "bad_request");
            if (!MayInvite(ws, member)) return Fail(403, "not_allowed");
            // A code lives as long as the invite it opens.
            if (ws.Secret is null || ws.SecretExpiresAt <= Now) return Fail(409, "no_invite");
            if (_codes.TryGetValue(b.Id!, out var held) && held.Workspace != ws && held.ExpiresAt > Now)
                return Fail(409, "code_taken");
            _codes[b.Id!] = new CodeEntry(ws, b.Blob!, ws.SecretExpiresAt);
            return Results.NoContent();
        }));

        app.MapGet("/v1/invite-codes/{lookup}", (string lookup) =>
        {
            lock (_gate)
                return _codes.TryGetValue(lookup, out var code) && code.ExpiresAt > Now
                    ? Results.Json(new { blob = code.Blob })
                    : Fail(404, "unknown_code");
        });

        app.MapPut("/v1/workspace/device-pairing", (HttpContext c, SecretBody b) => InWorkspace(c, (_, ws, member) =>
        {
            if (Missing(b.Secret)) return Fail(400, "bad_request");
            if (ws.DevicesOf(member).Count() >= MaxDevicesPerMember) return Fail(409, "device_limit");
            member.DeviceSecret = b.Secret;
            member.DeviceSecretExpiresAt = Now + DeviceCodeLifetime;
            return Results.Json(new { expiresAt = member.DeviceSecretExpiresAt });
        }));

        // A device already in the workspace under another member moves to the member who made the code.
        app.MapPut("/v1/workspace/member-link", (HttpContext c, SecretBody b) => InWorkspace(c, (me, ws, member) =>
        {
            if (CodeHolder(ws, b.Secret) is not { } target) return Fail(403, "code_expired");
            if (target != member)
            {
                if (member.Role == MemberRole.Owner) return Fail(409, "owner_cannot_move");
                if (ws.DevicesOf(target).Count() >= MaxDevicesPerMember) return Fail(409, "device_limit");
                me.Member = target;
                // A member left without devices is gone; its account link goes with the device.
                if (!ws.DevicesOf(member).Any())
                {
                    ws.Members.Remove(member);
                    if (target.Account is null)
                        (target.Account, target.SealedKey) = (member.Account, member.SealedKey);
                    if (member.Account is { } linked) Publish(linked, "account");
                }
                Publish(ws, "members");
            }
            target.DeviceSecret = null;
            return Results.Json(new { memberId = target.Id, memberName = target.Name });
        }));

        app.MapPut("/v1/workspace/name", (HttpContext c, NameBody b) => InWorkspace(c, (_, ws, member) =>
        {
            if (Missing(b.Name)) return Fail(400, "bad_request");
            if (member.Role != MemberRole.Owner) return Fail(403, "not_owner");
            ws.Name = b.Name!;
            Publish(ws, "members");
            foreach (var account in AccountsOf(ws)) Publish(account, "account");
            return Results.NoContent();
        }));

        app.MapDelete("/v1/workspace/members/{memberId:guid}", (HttpContext c, Guid memberId) =>
            InWorkspace(c, (_, ws, member) =>
            {
                if (ws.Members.FirstOrDefault(m => m.Id == memberId) is not { } target) return Fail(404, "not_found");
                if (target != member && member.Role != MemberRole.Owner) return Fail(403, "not_owner");
                // The owner leaving deletes the workspace for everyone, as the panel's confirmation says.
                if (target.Role == MemberRole.Owner) End(ws);
                else
                {
                    foreach (var device in ws.DevicesOf(target).ToList()) Revoke(device);
                    ws.Members.Remove(target);
                    Publish(ws, "members");
                    if (target.Account is { } account) Publish(account, "account");
                }
                return Results.NoContent();
            }));

        app.MapDelete("/v1/workspace", (HttpContext c) => InWorkspace(c, (_, ws, member) =>
        {
            if (member.Role != MemberRole.Owner) return Fail(403, "not_owner");
            End(ws);
            return Results.NoContent();
        }));

        // Links the caller's member to the account the personal token names, with the workspace key
        // sealed for it.
        app.MapPut("/v1/workspace/account", (HttpContext c, LinkBody b) => InWorkspace(c, (_, ws, member) =>
        {
            if (Missing(b.Account, b.SealedKey)) return Fail(400, "bad_request");
            if (!_tokens.TryGetValue(b.Account!, out var holder) || holder.Space.IsWorkspace)
                return Fail(403, "not_account");
            var account = holder.Space;
            var keep = member;
            // Another member the account already has here is merged with this one; the owner is kept.
            if (ws.Members.FirstOrDefault(m => m.Account == account && m != member) is { } other)
            {
                if (ws.DevicesOf(member).Count() + ws.DevicesOf(other).Count() > MaxDevicesPerMember)
                    return Fail(409, "device_limit");
                var drop = member.Role == MemberRole.Owner ? other : member;
                keep = drop == member ? other : member;
                foreach (var device in ws.DevicesOf(drop).ToList()) device.Member = keep;
                ws.Members.Remove(drop);
            }
            keep.Account = account;
            keep.SealedKey = b.SealedKey;
            // One name for the account: the member takes the account's, or gives the account its own.
            if (account.AccountName is { } name) keep.Name = name;
            else account.AccountName = keep.Name;
            Publish(ws, "members");
            Publish(account, "account");
            return Results.Json(new { memberId = keep.Id });
        }));
    }

    void MapAccount(WebApplication app)
    {
        app.MapGet("/v1/account", (HttpContext c) => AsAccount(c, account => Results.Json(new
        {
            name = account.AccountName,
            workspaces = Workspaces()
                .SelectMany(ws => ws.Members.Where(m => m.Account == account).Select(m => new
                {
                    spaceId = ws.Id, name = ws.Name, memberId = m.Id, role = m.Role,
                    sealedKey = m.SealedKey, joined = ws.DevicesOf(m).Any(),
                })).ToList(),
            keepDays = account.KeepDays,
        })));

        app.MapPut("/v1/account/name", (HttpContext c, NameBody b) => AsAccount(c, account =>
        {
            if (Missing(b.Name)) return Fail(400, "bad_request");
            account.AccountName = b.Name;
            // The account's member in every workspace carries its name.
            foreach (var ws in Workspaces())
                foreach (var member in ws.Members.Where(m => m.Account == account))
                {
                    member.Name = b.Name!;
                    Publish(ws, "members");
                }
            Publish(account, "account");
            return Results.NoContent();
        }));

        app.MapPut("/v1/account/keep-days", (HttpContext c, DaysBody b) => AsAccount(c, account =>
        {
            // Zero turns auto-delete off.
            if (b.Days < 0) return Fail(400, "bad_request");
            account.KeepDays = b.Days;
            Publish(account, "account");
            return Results.NoContent();
        }));

        // Another device of the account joins, as the account's member, a workspace the account is in.
        app.MapPost("/v1/account/workspaces/{spaceId:guid}/devices", (HttpContext c, Guid spaceId, ClaimBody b) =>
            AsAccount(c, account =>
            {
                if (Missing(b.DeviceName)) return Fail(400, "bad_request");
                if (!_spaces.TryGetValue(spaceId, out var ws) || !ws.IsWorkspace ||
                    ws.Members.FirstOrDefault(m => m.Account == account) is not { } member)
                    return Fail(404, "not_found");
                if (ws.DevicesOf(member).Count() >= MaxDevicesPerMember) return Fail(409, "device_limit");
                var device = AddDevice(ws, b.DeviceName!, b.Role ?? DeviceRole.Mac, member);
                Publish(ws, "members");
                return Results.Json(Joined(device));
            }));
    }

    IEnumerable<Space> Workspaces() => _spaces.Values.Where(s => s.IsWorkspace);

    IEnumerable<Space> AccountsOf(Space ws) => ws.Members.Select(m => m.Account).OfType<Space>().Distinct();

    static bool MayInvite(Space ws, Member member) => member.Role == MemberRole.Owner || ws.MembersCanInvite;

    /// <summary>The member whose device code this is, while it holds.</summary>
    static Member? CodeHolder(Space ws, string? secret) => ws.Members.FirstOrDefault(m =>
        m.DeviceSecret is not null && m.DeviceSecret == secret && m.DeviceSecretExpiresAt > Now);

    /// <summary>The workspace ends for everyone: every device hears of it, then loses its token.</summary>
    void End(Space ws)
    {
        Publish(ws, "members");
        foreach (var device in ws.Devices.ToList()) Revoke(device);
        _spaces.Remove(ws.Id);
        foreach (var account in AccountsOf(ws)) Publish(account, "account");
        foreach (var lookup in _codes.Where(e => e.Value.Workspace == ws).Select(e => e.Key).ToList())
            _codes.Remove(lookup);
    }

    static object Joined(Device device) => new
    {
        spaceId = device.Space.Id, deviceId = device.Id, deviceToken = device.Token,
        memberId = device.Member!.Id, name = device.Space.Name, memberName = device.Member.Name,
    };

    record WorkspaceBody(string? Name, string? MemberName, string? DeviceName, DeviceRole? Role,
        string? InviteSecret, string? SealedKey);
    record InviteBody(string? InviteSecret, string? Sealed);
    record InviteSettingsBody(bool MembersCanInvite);
    record CodeBody(string? Id, string? Blob);
    record NameBody(string? Name);
    record LinkBody(string? Account, string? SealedKey);
    record DaysBody(int Days);
}
