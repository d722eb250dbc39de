/*
 * Drives the setup screen. It hosts SetupUI's two length counters and the sidebar, and keeps
 * FlatnessView in step with SetupModel through two reactions. A change to the type or to either
 * length redraws the whole layout and resyncs the counters. A change to the dimensions or circle
 * diameters refreshes only the value labels. Entering resyncs the counters and turns the orbit
 * camera and dimension fields on, and leaving turns them off.
 */
using System;
using UnityEngine;
using APP.Geometry.Models;
using UI.Elements;
using UniMob;

namespace APP.Geometry.Screens.Setup
{
    public class SetupScreen : Libraries.ScreenManager<ScreenType>.Screen
    {
        private Action[] _unBind;
        private SetupUI _setupUI;

        /// <summary>
        /// The grid follows the setup model: a new size or type redraws the 3D layout (SetupUI
        /// keeps only the measurements inside a size the user picks).
        /// </summary>
        public override void Initialize()
        {
            _setupUI = new SetupUI();
            _screenUI = _setupUI;
            _sidebarButtons = new[]
            {
                new ActionButton(() => ScreenManager.SetActive(ScreenType.Home),
                    Libraries.I18n.Current.common.sideBarCommon.BackBtn, ActionButton.Color.Blue, true, "", "Back", "buttons/", null, false),
                // A flange has no dimension fields to tap, so its diameters are reached from here.
                new ActionButton(() => ScreenManager.SetActive(ScreenType.Dimensions),
                    Libraries.I18n.Current.setup.sideBarSetup.DimensionsBtn, ActionButton.Color.Blue, true, "", "Dimensions", "buttons/", null, false)
            };

            var setup = SetupModel.Instance;
            // Each reaction's Deactivate is kept so that OnDestroy can stop it.
            _unBind = new Action[]
            {
                Atom.Reaction(setup.Lifetime, () => (setup.Type, setup.HorizontalLength, setup.VerticalLength), _ =>
                {
                    FlatnessView.Instance.RefreshLayout();
                    // Sync re-reads the horizontal bounds and both lengths, so the counters also
                    // follow lengths changed somewhere other than their own buttons.
                    _setupUI.Sync();
                }).Deactivate,
                Atom.Reaction(setup.Lifetime,
                    () => (setup.HorizontalDimensions, setup.VerticalDimensions, setup.MeasurementCircleDiameters),
                    _ => FlatnessView.Instance.RefreshDimensionValues()).Deactivate
            };
        }

        public override Cysharp.Threading.Tasks.UniTaskVoid OnScreenEnter()
        {
            // The counters are resynced on entry, so they show the model's current values even if
            // nothing changed since the last reaction.
            _setupUI.Sync();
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
            // The null check makes destruction before Initialize a no-op, and clearing the array
            // afterwards keeps a second call from running the actions again.
            foreach (var action in _unBind ?? Array.Empty<Action>())
            {
                action?.Invoke();
            }
            _unBind = null;
        }
    }
}
