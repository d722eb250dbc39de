/*
 * Declares the connection states an accessory can report and the two reasons a disconnection can
 * have.
 */
namespace API.AccessoryService
{
    public enum AccessoryConnectionState
    {
        None,
        Scanning,
        Connecting,
        Connected,
        Subscribing,
        Subscribed,
        Disconnected
    }

    public enum AccessoryDisconnectionReason
    {
        Requested,
        ConnectionLost
    }
}
