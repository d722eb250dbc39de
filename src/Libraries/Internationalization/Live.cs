/*
 * Serializable string containers in which Live has flat entries plus two nested groups,
 * ValidationErrors and SideBarLive. Both groups are created inline with the object.
 */
using System;

namespace Libraries.Internationalization
{
    [Serializable]
    public class Live
    {
        public string NextBtn = "";
        public string LiveToControl = "";
        public string TransitionCheck = "";
        public string SuccessfulChecking = "";
        public string FailedChecking = "";
        public ValidationErrors ValidationErrors = new();
        public SideBarLive sideBarLive = new();
    }
    
    [Serializable]
    public class SideBarLive
    {
        public string ControlMeasureBtn = "";
    }

    /// <summary>
    /// Three string entries, a separate type from the Errors class in the same namespace.
    /// </summary>
    [Serializable]
    public class ValidationErrors
    {
        public string BlockAngleDeviation = "";
        public string BlockPositionInstability = "";
        public string SomethingWentWrong = "";
    }
}
