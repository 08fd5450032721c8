namespace Ixvitor.Core.Health;

/// <summary>
/// Only code 2 shows as Down. Code 14 shows as Alert, and every unlisted code, 4 included, shows as
/// Unknown.
/// </summary>
public static class DeviceHealthExtensions
{
    /// <summary>
    /// Maps a device's status and whether it's in an active alert to the
    /// halo's overlay. An Up device with an active alert shows as Alert; a
    /// missing status gives None.
    /// </summary>
    public static DeviceHealth ToHealth(this StatusInfo? status, bool alerted) => status?.Code switch
    {
        null => DeviceHealth.None,
        1 => alerted ? DeviceHealth.Alert : DeviceHealth.Up,
        2 => DeviceHealth.Down,
        3 or 14 or 15 or 19 => DeviceHealth.Alert,
        _ => DeviceHealth.Unknown,
    };
}
