/*
 * Drives the express setup screen as a single scene instance. On entry it switches the measuring
 * stand view to the express setup camera, shows the setup UI, builds the dimension field tabs and
 * adds both control buttons. It then runs the base entry and finally sets the measurement method
 * to SmartSpin. On exit it hides and removes both buttons, and it hides the setup UI after a short
 * delay unless the next state is the dimensions, RPM, coupling or tolerances screen. OnEnable must
 * run before EnterState, because the buttons are added to the screen content that OnEnable caches.
 */
using API;
using APP.BasicAlignment.Express.UI;
using Cysharp.Threading.Tasks;
using Libraries;
using UI.Elements;
using Views.MeasuringStandView;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Express
{
    public class ExpressSetupScreen : Screens.Screen
    {
        private static ExpressSetupScreen _instance;
        private VisualElement _screenContent;
        private ContinueButton _continueButton;
        private UpdateSmartDistanceBtn _updateSmartDistanceBtn;

        public static ExpressSetupScreen Instance
        {
            get
            {
                // Try to find an existing instance in the scene if not already set.
                if (_instance == null)
                {
                    // FindObjectsInactive.Include lets a disabled screen object be found as well.
                    _instance = FindFirstObjectByType<ExpressSetupScreen>(FindObjectsInactive.Include);
                }

                return _instance;
            }

            private set
            {
                _instance = value;
            }
        }

        private void OnEnable()
        {
            _screenContent = _ctx.ScreenContentUI;
        }

        public override async UniTask EnterState()
        {
            var measuringStandView = MeasuringStandView.Instance;
            measuringStandView.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.ExpressSetup, false);
            measuringStandView.SetupControl.ShowUI();
            DimensionFieldTabsController.Instance.CreateUI();

            EnsureControlButtons();
            await base.EnterState();
            var measurementInstance = Models.Measurement.Instance;
            measurementInstance.SetMethod(Models.MeasurementMethodType.SmartSpin);
        }

        public override void ExitState()
        {
            HideContinueButton();

            // These next screens keep the setup UI visible, so its hide is skipped; the buttons
            // above are still hidden.
            if (AlignmentCtx.NextState is Screens.DimensionsScreen or
                Screens.RpmScreen or Screens.CouplingScreen or Screens.Tolerances.TolerancesScreen)
            {
                return;
            }

            // This hide is neither awaited nor cancelled, so it runs 50 ms later whatever happens
            // in the meantime.
            UniTask.Delay(50).ContinueWith(MeasuringStandView.Instance.SetupControl.HideUI);
        }

        private void Awake()
        {
            // A second copy destroys its own GameObject and leaves the first copy as the instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);

                return;
            }

            Instance = this;
        }

        private void EnsureControlButtons()
        {
            if (_continueButton == null)
            {
                // Clicking the button switches to the measurement screen.
                _continueButton = new ContinueButton(Screens.Measurements.MeasurementScreen.Instance.SwitchScreen);
                _screenContent.Add(_continueButton);
            }

            if (_updateSmartDistanceBtn == null)
            {
                _updateSmartDistanceBtn = new UpdateSmartDistanceBtn();
                _screenContent.Add(_updateSmartDistanceBtn);
            }

            _continueButton.Show();
            _updateSmartDistanceBtn.Show();
        }

        private void HideContinueButton()
        {
            if (_continueButton != null)
            {
                // Removal waits for the hide animation; the field is cleared at once so the
                // next EnsureControlButtons builds a fresh button.
                var continueButton = _continueButton;
                _continueButton = null;
                continueButton.Hide().ContinueWith(() =>
                {
                    continueButton.RemoveFromHierarchy();
                });
            }

            // The smart distance button follows the same pattern of detaching first and removing
            // later.
            if (_updateSmartDistanceBtn != null)
            {
                var updateSmartDistanceBtn = _updateSmartDistanceBtn;
                _updateSmartDistanceBtn = null;
                updateSmartDistanceBtn.Hide().ContinueWith(() =>
                {
                    updateSmartDistanceBtn.RemoveFromHierarchy();
                });
            }
        }
    }
}
