using System;
using UnityEngine;
using APP.Geometry.Models;
using UI.Elements;

namespace APP.Geometry.Screens.Setup
{
    /// <summary>
    /// Turns on orbit camera and dimension fields while the setup screen is active and off again on
    /// exit.
    /// </summary>
    public class SetupScreen : Libraries.ScreenManager<ScreenType>.Screen
    {
        private Action[] _unBind;
        public override Cysharp.Threading.Tasks.UniTaskVoid OnScreenEnter()
        {
            FlatnessView.Instance.SetActiveOrbitCamera(true);
            FlatnessView.Instance.SetActiveDimensionFields(true);

            return base.OnScreenEnter();
        }

        public override Cysharp.Threading.Tasks.UniTaskVoid OnScreenExit()
        {
            FlatnessView.Instance.SetActiveOrbitCamera(false);
            FlatnessView.Instance.SetActiveDimensionFields(false);

            return base.OnScreenExit();
        }

        private void OnDestroy()
        {
            // _unBind is never assigned here, so this loop only runs if something else fills the
            // array.
            foreach (var action in _unBind)
            {
                action?.Invoke();
            }
            _unBind = null;
        }
    }
}
