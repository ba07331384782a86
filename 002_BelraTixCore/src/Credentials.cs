namespace BelraTix.Core;

/// <summary>
/// What one device holds to work on one library: which relay serves it, which
/// library it is, whose it is, the credential the relay demands, and the key
/// that makes the copies worth something.
/// </summary>
public sealed record Credentials(
    Uri ServerUrl, Guid SpaceId, Guid DeviceId, string Token, byte[] Key);
