/*
 * Serializable containers of string entries with empty defaults. Home holds its top-level entries
 * directly and reaches the Messages group through the messages field. That field is constructed
 * inline, so the group exists even if nothing fills it.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Home
    {
        public string ExpressBtn = "";
        public string NewAlignmentBtn = "";
        public string ContinueAlignmentBtn = "";
        public string DemoBtn = "";
        public string NewSearchBtn = "";
        public string ShutDownBtn = "";
        public string SettingsLbl = "";
        public string FromDate = "";
        public string SelectDevice = "";
        public string UserAgreement = "";
        public string AcceptUserAgreement = "";
        public string LastUpdated = "";
        public string Thanks = "";
        public Messages messages = new();
    }
    
    /// <summary>
    /// Its Connecting and Success entries are separate from the entries of the same names in
    /// AccessoryConnection and License.
    /// </summary>
    [Serializable]
    public class Messages
    {
        public string Scanning = "";
        public string Connecting = "";
        public string Success = "";
        public string Failed = "";
        public string GeolocationDisabled = "";
        public string BluetoothDisabled = "";
        public string RetryConnection = "";
    }
}
