/*
 * Serializable string holders in which Result keeps two flat entries and a SideBarResult group,
 * created inline, with four entries; all strings default to empty.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Result
    {
        public string VerticalLbl = "";
        public string HorizontalLbl = "";
        public SideBarResult sideBarResult = new();
    }

    [Serializable]
    public class SideBarResult
    {
        public string LiveAlignmentBtn = "";
        public string VirtualAlignmentBtn = "";
        public string BasePointsBtn = "";
        public string AutoBaseBtn = "";
    }
}
