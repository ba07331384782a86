using System.Buffers.Binary;
using System.Globalization;

namespace BelraTix.Relay;

// A stand-in for the relay server: personal spaces, their devices, and the items and change log
// every space keeps.

sealed partial class Relay
{
    void MapPersonal(WebApplication app)
    {
        app.MapPost("/v1/spaces", (ClaimBody b) =>
        {
            if (Missing(b.PairingSecret, b.DeviceName)) return Fail(400, "bad_request");
            lock (_gate)
            {
                var space = new Space(false) { Secret = b.PairingSecret, SecretExpiresAt = Now + PairingLifetime };
                _spaces[space.Id] = space;
                var pc = AddDevice(space, b.DeviceName!, b.Role ?? DeviceRole.Mac, null);
                return Results.Json(new
                {
                    spaceId = space.Id, deviceId = pc.Id, deviceToken = pc.Token,
                    pairingExpiresAt = space.SecretExpiresAt,
                });
            }
        });

        // The phone's own call: it joins the space with the secret its QR code carried.
        app.MapPost("/v1/spaces/{spaceId:guid}/devices", (Guid spaceId, ClaimBody b) =>
        {
            if (Missing(b.DeviceName)) return Fail(400, "bad_request");
            lock (_gate)
            {
                if (!_spaces.TryGetValue(spaceId, out var space) || space.IsWorkspace)
                    return Fail(404, "not_found");
                if (!space.SecretHolds(b.PairingSecret)) return Fail(403, "pairing_expired");
                // A pairing secret works once.
                space.Secret = null;
                var phone = AddDevice(space, b.DeviceName!, b.Role ?? DeviceRole.Phone, null);
                return Results.Json(new { deviceId = phone.Id, deviceToken = phone.Token });
            }
        });

        app.MapPut("/v1/pairing", (HttpContext c, SecretBody b) => AsAccount(c, space =>
        {
            if (Missing(b.Secret)) return Fail(400, "bad_request");
            space.Secret = b.Secret;
            space.SecretExpiresAt = Now + PairingLifetime;
            return Results.Json(new { pairingExpiresAt = space.SecretExpiresAt });
        }));

        app.MapGet("/v1/devices", (HttpContext c) => AsDevice(c, me => Results.Json(new
        {
            devices = me.Space.Devices
                .Select(d => new { id = d.Id, spaceId = d.Space.Id, name = d.Name, role = d.Role }).ToList(),
        })));

        app.MapDelete("/v1/devices/{id:guid}", (HttpContext c, Guid id) => AsAccount(c, space =>
        {
            if (space.Devices.FirstOrDefault(d => d.Id == id) is not { } device) return Fail(404, "not_found");
            Revoke(device);
            return Results.NoContent();
        }));
    }

    void MapItems(WebApplication app)
    {
        app.MapPut("/v1/photos/{id:guid}", async (HttpContext c, Guid id) =>
        {
            using var buffer = new MemoryStream();
            await c.Request.Body.CopyToAsync(buffer, c.RequestAborted);
            var envelope = buffer.ToArray();
            // No kind header means a photo; a video is a file to the log.
            ItemKind? kind = c.Request.Headers["X-Item-Kind"].ToString() switch
            {
                "" => ItemKind.Photo,
                "file" or "video" => ItemKind.File,
                _ => null,
            };
            DateTimeOffset? takenAt = DateTimeOffset.TryParse(c.Request.Headers["X-Taken-At"].ToString(),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var taken) ? taken : null;
            return AsDevice(c, me =>
            {
                if (kind is null) return Fail(400, "bad_kind");
                if (Split(envelope) is not { } parts) return Fail(400, "malformed");
                var item = ItemOf(me.Space, id);
                // A deleted item stays deleted: the upload is taken and dropped.
                if (item.Deleted) return Results.NoContent();
                (item.Thumb, item.Blob) = parts;
                item.TakenAt = takenAt ?? item.TakenAt;
                item.Kind = kind;
                // Uploading the same id again replaces its parts without a second add.
                if (item.From is null)
                {
                    item.From = me;
                    Append(me.Space, id, me, ChangeKind.Add);
                }
                return Results.NoContent();
            });
        });

        app.MapGet("/v1/photos/{id:guid}/thumb", (HttpContext c, Guid id) =>
            AsDevice(c, me => Part(me.Space, id, item => item.Thumb!)));

        app.MapGet("/v1/photos/{id:guid}/blob", (HttpContext c, Guid id) =>
            AsDevice(c, me => Part(me.Space, id, item => item.Blob!)));

        app.MapPost("/v1/photos/{id:guid}/received", (HttpContext c, Guid id) =>
            AsDevice(c, me => me.Space.Items.ContainsKey(id) ? Results.NoContent() : Fail(404, "not_found")));

        app.MapGet("/v1/changes", (HttpContext c, int? after, int? limit) => AsDevice(c, me => Results.Json(new
        {
            changes = me.Space.Changes.Where(ch => ch.Seq > (after ?? 0))
                .Take(Math.Clamp(limit ?? 200, 1, 1000))
                .Select(ch => Describe(me.Space, ch)).ToList(),
        })));

        app.MapPost("/v1/changes", (HttpContext c, ChangesBody b) => AsDevice(c, me =>
        {
            // Adds come from uploads only.
            if (b.Changes is null || b.Changes.Any(ch => ch.Kind == ChangeKind.Add)) return Fail(400, "bad_kind");
            foreach (var change in b.Changes)
            {
                var item = ItemOf(me.Space, change.PhotoId);
                if (change.Kind == ChangeKind.Delete)
                {
                    // In a workspace a member deletes only what their own devices sent, as the client
                    // does; other deletes are left out.
                    if (item.Deleted || !MayDelete(me, item)) continue;
                    item.Deleted = true;
                    item.Thumb = item.Blob = null;
                }
                else item.Archived = change.Kind == ChangeKind.Archive;
                Append(me.Space, change.PhotoId, me, change.Kind);
            }
            return Results.NoContent();
        }));
    }

    /// <summary>The envelope: a four-byte big-endian thumbnail length, the thumbnail, then the body.
    /// Null when it can't be one.</summary>
    static (byte[] Thumb, byte[] Body)? Split(byte[] envelope)
    {
        if (envelope.Length <= 4) return null;
        var length = BinaryPrimitives.ReadUInt32BigEndian(envelope);
        if (length == 0 || 4L + length >= envelope.Length) return null;
        return (envelope[4..(4 + (int)length)], envelope[(4 + (int)length)..]);
    }

    static Item ItemOf(Space space, Guid id)
    {
        if (!space.Items.TryGetValue(id, out var item)) space.Items[id] = item = new Item();
        return item;
    }

    static IResult Part(Space space, Guid id, Func<Item, byte[]> part) =>
        space.Items.TryGetValue(id, out var item) && item.Available
            ? Results.Bytes(part(item), "application/octet-stream")
            : Fail(404, "not_found");

    static bool MayDelete(Device me, Item item) =>
        !me.Space.IsWorkspace || me.Member!.Role == MemberRole.Owner ||
        item.From is null || item.From.Member == me.Member;

    /// <summary>Appends to the space's log and tells every device of the space.</summary>
    void Append(Space space, Guid photoId, Device from, ChangeKind kind)
    {
        var change = new Change(space.Changes.Count + 1, photoId, from.Id, kind);
        space.Changes.Add(change);
        Publish(space, "change", change.Seq.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>A log entry with the item's current state.</summary>
    static object Describe(Space space, Change change)
    {
        var item = space.Items[change.PhotoId];
        return new
        {
            seq = change.Seq, photoId = change.PhotoId, deviceId = change.DeviceId, kind = change.Kind,
            takenAt = item.TakenAt, available = item.Available, archived = item.Archived, itemKind = item.Kind,
        };
    }

    record ClaimBody(string? PairingSecret, string? DeviceName, DeviceRole? Role);
    record SecretBody(string? Secret);
    record OutgoingChange(Guid PhotoId, ChangeKind Kind);
    record ChangesBody(List<OutgoingChange>? Changes);
}
