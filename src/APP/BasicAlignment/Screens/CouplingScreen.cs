/*
 * Handles coupling entry. It keeps a single instance, shows the number pad and the coupling camera
 * on entry, and sends the formatted coupling text to the stand before moving to the setup screen.
 */
using System;
using UI.Elements;
using Views.MeasuringStandView;
using Cysharp.Threading.Tasks;
using Libraries;
using UnityEngine;

namespace APP.BasicAlignment.Screens
{
    public class CouplingScreen : Screen
    {
        public static CouplingScreen Instance { get; private set; }

        private void Awake()
        {
            // A second copy destroys its own game object, so the first Instance is kept.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private NumPadController _numPadController;

        private void OnEnable()
        {
            // Looked up on every enable, and EnterState uses it without a null check.
            _numPadController = FindFirstObjectByType<NumPadController>();
        }

        public override async UniTask EnterState()
        {
            _sidebarButtons = DimensionsScreen.SidebarMenu;
            await base.EnterState();
            _numPadController.Show().Forget();
            MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.Coupling);
        }

        public void HandleCouplingTextValueChanged()
        {
            MeasuringStandView.Instance.SetupControl.SetCouplingText(Models.MeasurementSetup.Instance.FormatCoupling());
            ScreenManager.Instance.SwitchSetupScreen();
        }

        /// <summary>
        /// The pad stays open when the next state is the dimensions or RPM screen and is hidden for
        /// any other state. If no controller was found, nothing is done.
        /// </summary>
        public override void ExitState()
        {
            if (_numPadController != null)
            {
                switch (AlignmentCtx.NextState)
                {
                    case DimensionsScreen:
                    case RpmScreen:
                        return;
                }
            }
            _numPadController?.Hide().Forget();
        }
    }
}
