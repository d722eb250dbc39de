/*
 * Serializable containers in which Setup has one flat LockFeetHint entry and a SideBarSetup group,
 * created inline, with nine string entries; every string defaults to empty.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Setup
    {
        public SideBarSetup sideBarSetup = new();
        public string LockFeetHint = "";
    }

    [Serializable]
    public class SideBarSetup
    {
        public string DimensionsBtn = "";
        public string SoftFootBtn = "";
        public string MeasureBtn = "";
        public string TurnAroundBtn = "";
        public string TolerancesBtn = "";
        public string CouplingBtn = "";
        public string RpmBtn = "";
        public string ThermalBtn = "";
        public string ShaftRunoutBtn = "";
    }
}
