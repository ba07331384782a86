namespace BelraTix.Core;

/// <summary>A device, as the space's roster lists it.</summary>
public sealed record DeviceInfo(Guid Id, Guid SpaceId, string Name, DeviceRole Role);
