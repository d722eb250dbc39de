/*
 * Runs the soft-foot screen state. On entry it activates device rotation validation, sets the back
 * button, adds the confirm panel, switches to the soft-foot camera, fades in the foot markers and
 * binds reactions to the SoftFoot model; ExitState undoes these. Each frame, a click on a foot
 * marker can make that foot active. While a foot is active, the periodic angle refresh is
 * suspended through the handle kept in _periodicTasksSuspension. Reactions to the model's
 * ActiveFoot and Feet drive the markers and the confirm panel, and their deactivators are
 * collected for unbinding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using APP.BasicAlignment.Screens.Setup;
using APP.BasicAlignment.Screens.SoftFoot.Views;
using APP.BasicAlignment.Views.MeasuringInformation;
using Cinemachine;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.Cinemachine;
using Models;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Views.MeasuringStandView;

namespace APP.BasicAlignment.Screens.SoftFoot
{
    public partial class SoftFootScreen : Screen
    {
        /// <summary>
        /// Period of the angle refresh registered in RegisterPeriodicTasks.
        /// </summary>
        private static readonly TimeSpan ANGLE_REFRESH_INTERVAL = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Deactivate callbacks of the model reactions; BindSoftFootModel fills the list and
        /// UnBindSoftFootModel runs and clears it.
        /// </summary>
        private List<Action> _unBindModel = new List<Action>();

        [SerializeField]
        private SetupScreen _setupScreen;

        [SerializeField]
        private ValidateTargetDevicesRotation _validateTargetDevicesRotation;

        private Camera _mainCamera;
        private CameraBrainEvents _cameraBrainEvents;

        [Header("Views")]
        [SerializeField]
        private GameObject _views;
        private UnityEngine.UIElements.VisualElement _screenContentUI;
        private ConfirmSoftFoot _confirmSoftFoot;

        [Header("Feet corrections")]
        [SerializeField]
        private FeetCorrection[] _feetCorrections;
        [SerializeField]
        private LayerMask _layerFeetCorrection;

        private Coroutine _animateSceneOnEnter;

        /// <summary>
        /// Handle returned by SuspendPeriodicTasks while a foot is active;
        /// ReleasePeriodicTasksSuspension disposes it and sets it back to null.
        /// </summary>
        private IDisposable _periodicTasksSuspension;

        /// <summary>
        /// Read from the singleton on every access rather than cached.
        /// </summary>
        private static Models.SoftFoot Model
        {
            get { return PreAlignment.Instance.SoftFoot; }
        }
        

        private void Awake()
        {
            _mainCamera = Camera.main;
            
            _cameraBrainEvents = FindFirstObjectByType<CameraBrainEvents>();

            _screenContentUI = _ctx.UIDocument.rootVisualElement.Q("screen-content");

            // The confirm button clears the active foot; the second argument names the Resources
            // style sheet the panel loads.
            _confirmSoftFoot = new ConfirmSoftFoot(() =>
                                                   {
                                                       SetActiveFoot(null);
                                                   }, "ConfirmSoftFoot");
        }

        public override async UniTask EnterState()
        {
            // The exit callback makes the motor see-through only while no foot is selected.
            _validateTargetDevicesRotation.Activate(0,
                                                    10,
                                                    isBindingHeadsToDevices: true,
                                                    isTransparentMotor: true,
                                                    onExit: () => { MeasuringStandView.Instance.SetTransparentMotor(!Model.ActiveFoot.HasValue); });

            // Back deselects the foot when one is active and leaves for the setup screen only when
            // none is.
            _sidebarButtons = new[]
                              {
                                  new ActionButton(() =>
                                                   {
                                                       if (Model.ActiveFoot != null) { SetActiveFoot(null); }
                                                       else { AlignmentCtx.SwitchState(_setupScreen).Forget(); }
                                                   }, Libraries.I18n.Current.common.BackBtn, ActionButton.Color.Blue, iconName: "Back"),
                              };

            await base.EnterState();
            
            // The panel is added on each entry and removed in the exit camera callback, which is
            // why that callback checks Contains first.
            _screenContentUI.Add(_confirmSoftFoot);


            MeasuringStandView.Instance.CameraControl.SetActiveCamera(MeasuringStandView.Cameras.Type.SoftFoot, false);
            // The handle is kept so ExitState can stop a fade-in that has not finished.
            _animateSceneOnEnter = StartCoroutine(AnimateSceneOnEnter());

            BindSoftFootModel();
        }

        public override void ExitState()
        {
            _validateTargetDevicesRotation.Deactivate();
            
            if (_animateSceneOnEnter != null) { StopCoroutine(_animateSceneOnEnter); }

            // The marker is deactivated directly first, so the ActiveFoot reaction, which calls
            // SetActive only when IsActive differs, finds nothing left to change.
            if (Model.ActiveFoot != null)
            {
                _feetCorrections[Model.ActiveFoot.Value].SetActive(false);
                SetActiveFoot(null);
            }

            // Releases the suspension even if no foot was active.
            ReleasePeriodicTasksSuspension();
            
            DeviceMeasurementDataUI.Instance.Hide();
            _confirmSoftFoot.Hide();
            MeasuringStandView.Instance.SetTransparentMotor(false);
            MeasuringStandView.Instance.FeetsControl.HideInstallingPlates();

            foreach (FeetCorrection feetCorrection in _feetCorrections) { feetCorrection.Hide(); }
            
            UnBindSoftFootModel();

            // Hiding the views and removing the panel wait for the camera blend to finish, and are
            // skipped if the blend ends on the soft-foot camera again.
            _cameraBrainEvents.OnceEventListenerCameraFinished((prev, next) =>
            {
                if (next as CinemachineVirtualCamera != MeasuringStandView.Instance.CameraControl.GetCamera(MeasuringStandView.Cameras.Type.SoftFoot))
                {
                    _views.SetActive(false);
                    
                    if (_screenContentUI.Contains(_confirmSoftFoot) == true) { _screenContentUI.Remove(_confirmSoftFoot); }
                }
            });
        }

        public override void UpdateState()
        {
            HandleClickFootCorrection();
        }

        protected override void RegisterPeriodicTasks()
        {
            AddPeriodicTask(RefreshConnectedUnitsAngle, ANGLE_REFRESH_INTERVAL, true);
        }

        /// <summary>
        /// Refreshes both devices concurrently; a disconnected device is skipped.
        /// </summary>
        private static async UniTask RefreshConnectedUnitsAngle(CancellationToken cancellationToken)
        {
            Devices devices = Devices.Instance;
            DevicesRotationValidator rotationValidator = DevicesRotationValidator.Instance;
            
            await UniTask.WhenAll(RefreshDeviceAngle(devices.VLM, rotationValidator.IsRotationValidM),
                                  RefreshDeviceAngle(devices.VLS, rotationValidator.IsRotationValidS));
            
            async UniTask RefreshDeviceAngle(Device device, bool isRotationValid)
            {
                if (!device.IsConnected)
                {
                    return;
                }

                // The vibration filter level is applied only when that device's rotation is valid;
                // otherwise 0 is sent.
                await API.DeviceService.DeviceOperations.RefreshAngle(device,
                                                                      true,
                                                                      (uint)(isRotationValid ? (int)Settings.Instance.VibrationFilterLevel : 0),
                                                                      cancellationToken);
            }
        }
        
        private void HandleClickFootCorrection()
        {
            // No new foot can be picked while one is active; it must first be confirmed or backed
            // out of.
            if (Model.ActiveFoot != null) { return; }
            
            if (Pointer.current != null && Pointer.current.press.wasPressedThisFrame)
            {
                Vector2 mousePosition = Pointer.current.position.ReadValue();
                // The ray reaches at most 50 units and hits only the feet-correction layer; a hit
                // without a FeetCorrection component is ignored.
                if (Physics.Raycast(_mainCamera.ScreenPointToRay(mousePosition), out RaycastHit hit, 50, _layerFeetCorrection))
                {
                    FeetCorrection feetCorrection = hit.collider.GetComponent<FeetCorrection>();
                    if (feetCorrection == null) { return; }
                    
                    SetActiveFoot(feetCorrection.Index);
                }
            }
        }

        private void SetActiveFoot(int? footIndex)
        {
            // The suspension is taken before the model changes and only once, so switching from
            // one foot to another keeps the same handle.
            if (footIndex != null && _periodicTasksSuspension == null) { _periodicTasksSuspension = SuspendPeriodicTasks(); }
            
            Model.SetActiveFoot(footIndex);

            // Checks the model after the change, so release depends on the resulting state rather
            // than on the argument.
            if (Model.ActiveFoot == null)
            {
                ReleasePeriodicTasksSuspension();
            }
        }

        private void ReleasePeriodicTasksSuspension()
        {
            _periodicTasksSuspension?.Dispose();
            _periodicTasksSuspension = null;
        }

        /// <summary>
        /// Returns an array as long as feet that keeps only the largest reading of at least 0.06,
        /// with every other entry null. For [0.02, 0.10, null, 0.10], index 0 is below the
        /// threshold, index 1 is taken, and index 3 is not strictly greater, so the result is
        /// [null, 0.10, null, null]; if no reading qualifies, all entries are null.
        /// </summary>
        private float?[] FindCorrectionPlates(List<float?> feet)
        {
            int fieldIndex = -1;
            
            float? highest = null;
            for (int i = 0; i < feet.Count; i++)
            {
                if (feet[i].HasValue == false) { continue; }

                float next = feet[i].Value;
                
                if (next < 0.06f) { continue; }
                
                // The strict comparison keeps the earliest index when readings tie.
                if (highest.HasValue && !(next > highest.Value)) { continue; }

                highest = next;
                fieldIndex = i;
            }

            var result = new float?[feet.Count];
            if (fieldIndex >= 0)
            {
                result[fieldIndex] = highest;
            }

            return result;
        }

        /// <summary>
        /// Zooms the selected foot and shows the confirm panel while a foot is active, and writes
        /// each foot's reading into its marker.
        /// </summary>
        private void BindSoftFootModel()
        {
            // Only markers whose IsActive differs from the new selection get SetActive, so
            // unchanged markers do not restart their animations.
            _unBindModel.Add(UniMob.Atom.Reaction(Model.Lifetime, () => Model.ActiveFoot, activeFoot =>
            {
                foreach (FeetCorrection feetCorrection in _feetCorrections)
                {
                    bool isActive = feetCorrection.Index == activeFoot;
                    if (feetCorrection.IsActive != isActive) { feetCorrection.SetActive(isActive); }
                }

                if (activeFoot.HasValue) { _confirmSoftFoot.Show(); }
                else { _confirmSoftFoot.Hide(); }

                MeasuringStandView.Instance.SetTransparentMotor(!activeFoot.HasValue);
            }).Deactivate);

            // fireImmediately makes the markers show the current readings at once; Feet is indexed
            // by each marker's Index, so it needs an entry for every marker.
            _unBindModel.Add(UniMob.Atom.Reaction(Model.Lifetime, () => Model.Feet, feet =>
            {
                foreach (FeetCorrection feetCorrection in _feetCorrections)
                {
                    feetCorrection.SetValue(feet[feetCorrection.Index]);
                }
            }, fireImmediately: true).Deactivate);
        }

        private void UnBindSoftFootModel()
        {
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < _unBindModel.Count; i++) { _unBindModel[i](); }

            // Clearing makes a second unbind do nothing.
            _unBindModel.Clear();
        }

        /// <summary>
        /// Views and the see-through motor appear 0.5 s after entry, and the markers start fading
        /// in 0.7 s later, 1.2 s after entry.
        /// </summary>
        private IEnumerator AnimateSceneOnEnter()
        {
            yield return new WaitForSeconds(.5f);
            _views.SetActive(true);
            MeasuringStandView.Instance.SetTransparentMotor(true);

            yield return new WaitForSeconds(.7f);

            foreach (FeetCorrection feetCorrection in _feetCorrections) { feetCorrection.Show(); }
        }
    }
}
