using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelraTix.Core;

/// <summary>
/// Keeps the link between the account and each workspace, in both directions.
/// <para>
/// <b>Push.</b> For every workspace on the account's server that is not yet linked, seal its raw
/// key under the account's personal key in that space's context and post the envelope with the
/// credential the device already holds. <b>Pull.</b> Ask the account what it belongs to and join
/// anything this installation does not hold, opening each sealed key with the same personal key.
/// </para>
/// <para>
/// Failure is reported for the next attempt rather than raised.
/// </para>
/// </summary>
public static class AccountSync
{
    /// <summary>What one run linked and joined.</summary>
    public sealed class Result
    {
        /// <summary>Workspaces the account named that this installation opened.</summary>
        public List<WorkspaceEntry> Joined { get; } = [];
        /// <summary>Workspaces whose key is now sealed under the account's key too.</summary>
        public List<WorkspaceEntry> Linked { get; } = [];
        /// <summary>True when every linkable workspace was linked; otherwise the next sweep tries
        /// again.</summary>
        public bool LinkedAll { get; set; } = true;
        public string? Name { get; set; }
        public int? KeepDays { get; set; }
    }

    /// <summary>Links and joins what the automatic path can. See <see cref="Result"/>.</summary>
    /// <param name="relinkAll">Re-post each workspace's sealed key even when the <c>AccountLinked</c>
    /// flag says the account already holds it.</param>
    public static async Task<Result> Run(Credentials personal, IReadOnlyList<WorkspaceEntry> entries,
                                         string deviceName, bool relinkAll = false)
    {
        var api = new SyncApi(personal);
        var result = new Result();
        // Only entries not yet linked (or all of them, with relinkAll) are tried, and only on the
        // personal credential's own server.
        foreach (var entry in entries.Where(e =>
                     (relinkAll || !e.AccountLinked)
                     && ServerAddress.SameServer(e.Credentials.ServerUrl, personal.ServerUrl)))
        {
            try
            {
                var sealed_ = SealedWorkspaceKey.Seal(entry.Credentials.Key, entry.SpaceId, personal.Key);
                // This is posted with the workspace's own credential, with the personal token
                // naming the account. The member id the server returns replaces the entry's.
                entry.MemberId = await new SyncApi(entry.Credentials).LinkAccount(personal.Token, sealed_);
                // This is set only after the server accepts, so a failed post leaves the entry for
                // the next sweep.
                entry.AccountLinked = true;
                result.Linked.Add(entry);
            }
            catch (HttpFailure e) when (e.Status is 403 or 404)
            {
                // The relay refused the link or does not know the workspace; this does not count
                // against LinkedAll.
            }
            catch
            {
                // Any other failure, including network errors, marks the run incomplete, but the
                // loop continues with the remaining entries.
                result.LinkedAll = false;
            }
        }
        // This call is not caught. An error here leaves Run after the entries above have already
        // been changed.
        var account = await api.Account();
        result.Name = account.Name;
        result.KeepDays = account.KeepDays;

        // Join what this installation does not hold yet.
        var have = entries.Select(e => e.SpaceId).ToHashSet();
        // have covers every entry, including those skipped above as linked or on another server,
        // so a held workspace is never joined again.
        foreach (var ws in account.Workspaces.Where(w => !have.Contains(w.SpaceId)))
        {
            // A workspace without a sealed key is passed over and does not affect LinkedAll.
            if (ws.SealedKey is not null)
            {
                try
                {
                    // The key is opened before joining, so a key that will not open never
                    // registers a device on the server.
                    var key = SealedWorkspaceKey.Open(ws.SealedKey, ws.SpaceId, personal.Key);
                    var joined = await api.JoinAsAccount(ws.SpaceId, deviceName);
                    // The account's own list names the workspace when the server has no name for it yet.
                    var joinedEntry = WorkspaceEntry.From(
                        new Credentials(personal.ServerUrl, joined.SpaceId, joined.DeviceId,
                                        joined.DeviceToken, key),
                        joined.Name ?? ws.Name, joined.MemberId);
                    // The account already holds this key, so marking the entry linked keeps the
                    // next push from re-posting it.
                    joinedEntry.AccountLinked = true;
                    result.Joined.Add(joinedEntry);
                }
                catch
                {
                    // A workspace that cannot be joined now is tried again on the next run.
                }
            }
        }
        return result;
    }

    /// <summary>Seals one workspace's key to the personal key, for posting beside the credential.
    /// Null when there is no personal key, it belongs to another server, or sealing fails.</summary>
    public static (string Token, string SealedKey)? For(Credentials? personal, Uri server,
                                                        Guid spaceId, byte[] workspaceKey)
    {
        if (personal is null || !ServerAddress.SameServer(personal.ServerUrl, server))
            return null;
        try
        {
            return (personal.Token, SealedWorkspaceKey.Seal(workspaceKey, spaceId, personal.Key));
        }
        catch
        {
            // Seal throws for a personal key that is not 32 bytes, and that also ends up as null
            // here.
            return null;
        }
    }
}
