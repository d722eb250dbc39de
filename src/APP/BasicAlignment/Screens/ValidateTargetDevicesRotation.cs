/*
 * While activated, watches DevicesRotationValidator and toggles an "entered" presentation as the
 * devices' rotation becomes invalid or valid. Enter clears the validator's accuracy, optionally
 * binds the heads and makes the motor transparent, raises the measurement camera's priority, shows
 * the pointer heads and calls onEnter. Exit reverses each of these. The IsEntered guards keep
 * Enter and Exit from running twice in a row. Deactivate unbinds the reaction, exits, drops the
 * callbacks and clears the validator's accuracy.
 */
using System;
using Cinemachine;
using Models;
using UI;
using UnityEngine;
using Views;
using Views.MeasuringStandView;

namespace APP.BasicAlignment.Screens
{
    public class ValidateTargetDevicesRotation : MonoBehaviour
    {
        public bool IsActivated { get; private set; }
        public bool IsEntered { get; private set; }
        /// <summary>
        /// Kept so Exit can restore the validator's accuracy that Enter cleared.
        /// </summary>
        int _permissibleBoundary;
        bool _IsBindingHeadsToDevices;
        bool _IsTransparentMotor;
        Action _onEnter;
        Action _onExit;
        Action _unbindReaction;

        /// <summary>
        /// Points the rotation check at targetRotation within permissibleBoundary degrees and
        /// enters or exits as the devices' rotation turns invalid or valid. Calling it again while
        /// activated replaces the target, the flags and the callbacks.
        /// </summary>
        public void Activate(float targetRotation, int permissibleBoundary,
            bool isBindingHeadsToDevices = false, bool isTransparentMotor = false,
            Action onEnter = null, Action onExit = null)
        {
            // Drops any earlier reaction before new settings take effect, so only one reaction
            // drives Enter and Exit.
            Unbind();

            IsActivated = true;
            _permissibleBoundary = permissibleBoundary;
            _IsBindingHeadsToDevices = isBindingHeadsToDevices;
            _IsTransparentMotor = isTransparentMotor;
            _onEnter = onEnter;
            _onExit = onExit;

            DevicesRotationValidator validator = DevicesRotationValidator.Instance;
            validator.SetAreaForMeasure(targetRotation, Measurement.Instance.CurrentMethod, hasPermissibleBoundary: true);
            validator.Accuracy = _permissibleBoundary;

            // Both flags are tracked, so a change in either reruns the handler, but only
            // IsRotationValidSM decides between Enter and Exit.
            _unbindReaction = UniMob.Atom.Reaction(validator.Lifetime,
                () => (validator.IsRotationValidSM, validator.IsRotationDifferenceValid),
                HandleRotationValidation, fireImmediately: true).Deactivate;
        }

        public void Deactivate()
        {
            if (!IsActivated)
            {
                return;
            }

            IsActivated = false;
            // Unbinds first so the reaction cannot re-enter during teardown. Exit then runs while
            // _onExit is still set.
            Unbind();
            Exit();

            _onExit = null;
            _onEnter = null;

            DevicesRotationValidator.Instance.ClearAccuracy(Measurement.Instance.CurrentMethod, false);
        }

        void Enter()
        {
            if (IsEntered)
            {
                return;
            }

            IsEntered = true;
            DevicesRotationValidator validator = DevicesRotationValidator.Instance;
            // Cleared with true here; Exit puts _permissibleBoundary back.
            validator.ClearAccuracy(Measurement.Instance.CurrentMethod, true);

            if (_IsBindingHeadsToDevices)
            {
                HeadsView.Instance.BindRotationHeadsToDevices();
            }

            _onEnter?.Invoke();

            if (_IsTransparentMotor)
            {
                MeasuringStandView.Instance.SetTransparentMotor(true);
            }

            ((CinemachineVirtualCameraBase)MeasuringStandView.Instance.CameraControl.GetCamera(
                MeasuringStandView.Cameras.Type.Measurement)).Priority = 5;

            HeadsView.Instance.ShowPointerHeads();
        }

        void Exit()
        {
            if (!IsEntered)
            {
                return;
            }

            // Restores the accuracy and drops the measurement camera from priority 5 back to 0,
            // undoing Enter.
            DevicesRotationValidator.Instance.Accuracy = _permissibleBoundary;
            ((CinemachineVirtualCameraBase)MeasuringStandView.Instance.CameraControl.GetCamera(
                MeasuringStandView.Cameras.Type.Measurement)).Priority = 0;

            if (_IsBindingHeadsToDevices)
            {
                HeadsView.Instance.UnBindRotationHeadsToDevices();
            }

            if (_IsTransparentMotor)
            {
                MeasuringStandView.Instance.SetTransparentMotor(false);
            }

            _onExit?.Invoke();

            HeadsView.Instance.HidePointerHeads();
            IsEntered = false;
        }

        /// <summary>
        /// An invalid rotation (first flag false) enters, a valid one exits; the second flag is
        /// ignored.
        /// </summary>
        void HandleRotationValidation((bool, bool) data)
        {
            if (!data.Item1)
            {
                Enter();
                return;
            }

            Exit();
        }

        /// <summary>
        /// Deactivates the current reaction, if any, and forgets it so a repeated call does
        /// nothing.
        /// </summary>
        void Unbind()
        {
            _unbindReaction?.Invoke();
            _unbindReaction = null;
        }
    }
}
