/*
 * Serializable string containers with empty-string defaults. Common nests a SideBarCommon that is
 * created along with it, so sideBarCommon is present unless something assigns null.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Common
    {
        public string Apply = "";
        public string Yes = "";
        public string No = "";
        public string DeleteBtn = "";
        public string CancelBtn = "";
        public string BackBtn = "";
        public string Stop = "";
        public string ContinueBtn = "";
        public string AddBtn = "";
        public string SaveBtn = "";
        public string Value = "";
        public string NoData = "";
        public string TestVersion = "";
        public SideBarCommon sideBarCommon = new();
        public string Alignment = "";
    }
    
    /// <summary>
    /// Has its own BackBtn entry, separate from Common.BackBtn.
    /// </summary>
    [Serializable]
    public class SideBarCommon
    {
        public string BackBtn = "";
        public string ReportBtn = "";
        public string SaveReportBtn = "";
        public string HomeBtn = "";
        public string SettingsBtn = "";
    }
}
