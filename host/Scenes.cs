using System;
using System.Collections.Generic;

namespace Host
{
    /// <summary>The scenes the host can build, one per app; each builder does what Unity's scene file would.</summary>
    public static partial class Scenes
    {
        private static readonly Dictionary<string, Action> _builders = new Dictionary<string, Action>
        {
            ["basic"] = BuildBasic,
            ["geometry"] = BuildGeometry,
            ["calibration"] = BuildCalibration,
        };

        public static bool Build(string app)
        {
            if (!_builders.TryGetValue(app, out var build)) return false;
            build();
            return true;
        }
    }
}
