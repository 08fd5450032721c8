namespace Ixvitor.Core.Health;

public enum DeviceHealth
{
    None = 0,
    Up = 1,
    Alert = 2,
    Down = 3,
    Unknown = 4,
}
