using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// Joined is a record, so two results are equal when every field matches.
/// </summary>
public static class WorkspaceApi
{
    /// <summary>
    /// What `join` produced. Everything a caller needs to register the space on this device.
    /// </summary>
    public sealed record Joined(Guid SpaceId, Guid DeviceId, string DeviceToken, Guid MemberId, string Name, string MemberName);
}
