/*
 * Plain serializable container of string entries with no behavior. Each entry defaults to an empty
 * string, so an unassigned entry reads as "" rather than null.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class AccessoryConnection
    {
        public string RequiredTitle = "";
        public string AvailableDevices = "";
        public string Searching = "";
        public string NewDevice = "";
        public string Disconnected = "";
        public string Connecting = "";
        public string Connected = "";
        public string DialIndicator = "";
        public string ShaftRunoutDescription = "";
        public string ReconnectInProgressNotification = "";
        public string ReconnectSucceededNotification = "";
        public string ReconnectFailedNotification = "";
    }
}
