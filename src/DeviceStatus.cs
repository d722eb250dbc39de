/// <summary>
/// Reports a device's health: fine, warning, error or not connected.
/// </summary>
public enum DeviceStatus
{
    OK,
    WARNING,
    ERROR,
    UNCONNECTED
}
