/*
 * Single flat serializable class of twenty-three string entries, each initialised to an empty
 * string, with no nested groups and no methods. Because the defaults are empty strings rather than
 * null, any entry can be read or concatenated before something assigns it.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class License
    {
        public string Key = "";
        public string Button = "";
        public string Info = "";
        public string MyPlan = "";
        public string MainFeatures = "";
        public string PlusFeatures = "";
        public string Update = "";
        public string RequiredDevices = "";
        public string ScanQR = "";
        public string SelectPhoto = "";
        public string CameraUnavailable = "";
        public string CurrentDevice = "";
        public string OtherDevices = "";
        public string NoDevices = "";
        public string ClearHistory = "";
        public string RequiredKey = "";
        public string RequiredVlmId = "";
        public string RequiredVlsId = "";
        public string ManualInput = "";
        public string ManualKeyInput = "";
        public string DefaultKey = "";
        public string Success = "";
        public string Error = "";
    }
}
