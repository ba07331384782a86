namespace BelraTix.Core;

/// <summary>
/// Public metadata for one encrypted backup image. The bytes live in blob
/// storage; the relay stores and returns this row without understanding it.
/// </summary>
public sealed record PhotoMeta(Guid Id, int Seq, Guid DeviceId, long Size, DateTimeOffset CreatedAt);
