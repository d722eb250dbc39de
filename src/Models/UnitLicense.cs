/*
 * Serializable record that ties two id strings to a LicenseType and a key.
 */
using System;
using API;

namespace Models
{
    [Serializable]
    public struct UnitLicense
    {
        public string VlmId;
        public string VlsId;
        public LicenseType Type;
        public string Key;
    }
}
