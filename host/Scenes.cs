using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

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

        /// <summary>Loads the app's scene through the SceneManager stand-in, which calls back here to build it (again when the app reloads it).</summary>
        public static bool Build(string app)
        {
            if (!_builders.ContainsKey(app)) return false;
            SceneManager.Builder = name => _builders[name]();
            SceneManager.LoadScene(app);
            return true;
        }
    }
}
