namespace BelraTix.Core;

/// <summary>
/// The kind of device taking part in a space.
/// </summary>
public enum DeviceRole
{
    /// <summary>
    /// Mac is zero, so an unset DeviceRole defaults to Mac.
    /// </summary>
    Mac,
    Phone,
}
