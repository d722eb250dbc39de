/*
 * String containers in which Settings holds flat entries and four nested groups (units,
 * alignmentType, couplingType, bluetooth), each constructed inline with empty-string defaults.
 * Only Settings itself carries [Serializable]; the four nested classes do not.
 */
using System;

namespace Libraries.Internationalization
{

    [Serializable]
    public class Settings
    {
        public Units units = new();
        public AlignmentType alignmentType = new();
        public CouplingType couplingType = new();
        public string Precision = "";
        public string UserManual = "";
        public Bluetooth bluetooth = new();
        public string DevLogSwitchLbl = "";
        public string SoftwareVersionLbl = "";
        public string GyroscopeLbl = "";
    }

    /// <summary>
    /// Units, AlignmentType and CouplingType each start with a Label entry followed by option
    /// entries.
    /// </summary>
    public class Units
    {
        public string Label = "";
        public string Mm = "";
        public string Inch = "";
        public string Mils = "";
    }

    public class AlignmentType
    {
        public string Label = "";
        public string Plates = "";
        public string AdjustableFeet = "";
    }

    public class CouplingType
    {
        public string Label = "";
        public string Standard = "";
        public string SpacerShaft = "";
    }

    public class Bluetooth
    {
        public string Label = "";
        public string MyDevicesLbl = "";
        public string SearchDevicesBtn = "";
        public string StatusConnected = "";
        public string StatusDisconnected = "";
    }
}
