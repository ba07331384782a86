using System;
using System.Collections.Generic;

namespace BelraTix.Core;

/// <summary>What the server knows about the claimed account: its name, retention and the
/// workspaces it belongs to.
/// <para>
/// <see cref="Workspace.SealedKey"/> opens to the workspace's raw key under the personal key
/// through <see cref="SealedWorkspaceKey.Open"/>; a workspace without one cannot be joined this way.
/// </para>
/// </summary>
public sealed record AccountInfo(string Name, List<AccountInfo.Workspace> Workspaces)
{
    /// <summary>The retention window in days, or null when the server reports none.</summary>
    public int? KeepDays { get; init; }

    /// <summary>One workspace the account belongs to.</summary>
    public sealed record Workspace(Guid SpaceId, string Name, Guid MemberId,
                                   MemberRole Role, string? SealedKey, bool Joined);
}
