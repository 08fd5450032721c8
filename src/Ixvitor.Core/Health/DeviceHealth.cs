namespace Ixvitor.Core.Health;

/// <summary>
/// Health overlay for a device's halo.
/// </summary>
public enum DeviceHealth
{
    /// <summary>
    /// No status at all, as opposed to Unknown, which is a status code with no mapping.
    /// </summary>
    None,
    Up,
    Alert,
    Down,
    Unknown
}
