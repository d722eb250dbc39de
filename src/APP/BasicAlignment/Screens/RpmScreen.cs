/*
 * Runs the screen for entering machine speed on the number pad. On entry it shows
 * DimensionsScreen's static sidebar and the num pad and switches the stand view to the RPM camera.
 * HandleRpmTextValueChanged copies the model's RPM into the stand label, then goes to the setup
 * screen in express mode or to tolerances otherwise.
 */
using System;
using APP.BasicAlignment.Express;
using APP.BasicAlignment.Screens.Tolerances;
using Cysharp.Threading.Tasks;
using Libraries;
using Models;
using UnityEngine;
using UnityEngine.UIElements;
using Views.MeasuringStandView;
using Application = UnityEngine.Device.Application;

namespace APP.BasicAlignment.Screens
{
    public class RpmScreen : Screen
    {
        public static RpmScreen Instance { get; private set; }
        
        [Header("Screens")]
        [SerializeField] private TolerancesScreen _tolerancesState;
        private NumPadController _numPadController;
        
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }
        }
        
        private void OnEnable()
        {
            _numPadController = FindFirstObjectByType<NumPadController>();
        }

        public override async UniTask EnterState()
        {
            // SidebarMenu is built in DimensionsScreen.OnEnable; it is assigned before
            // base.EnterState so the base pushes it to the sidebar.
            _sidebarButtons = DimensionsScreen.SidebarMenu;

            await base.EnterState();
            
            _numPadController.Show().Forget();
            
            MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.RPM);
        }

        public void HandleRpmTextValueChanged()
        {
            MeasuringStandView.Instance.SetupControl.SetRpmText(MeasurementSetup.Instance.Rpm.ToString());
            
            if (ExpressService.IsEnabled)
                AlignmentCtx.SwitchSetupScreen();
            else
                AlignmentCtx.SwitchState(_tolerancesState).Forget();
        }

        public override void ExitState()
        {
            var nextState = AlignmentCtx.NextState;
            // The num pad stays shown when the next screen is DimensionsScreen or CouplingScreen,
            // which also take number input; otherwise it is hidden.
            if (_numPadController && nextState is DimensionsScreen or CouplingScreen)
            {
                
            }
            else
            {
                _numPadController?.Hide().Forget();
            }
        }
    }
}
