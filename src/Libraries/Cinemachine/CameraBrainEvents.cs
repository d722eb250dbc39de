/*
 * Re-publishes the CinemachineBrain's camera-activated callback as two events. The first is raised
 * as soon as a new camera goes live, and the second once the brain has stopped blending into it.
 * Both pass cameras in (from, to) order, the reverse of the brain callback's (new, previous)
 * arguments. A coroutine polls the blend every frame, and only the latest activation is tracked.
 * The once-helpers attach listeners that detach themselves on their first call.
 */
using System;
using System.Collections;
using Cinemachine;
using UnityEngine;

namespace Libraries.Cinemachine
{
    [RequireComponent(typeof(CinemachineBrain))]
    public class CameraBrainEvents: MonoBehaviour
    {
        public event Action<ICinemachineCamera, ICinemachineCamera> OnCameraStarted;
        public event Action<ICinemachineCamera, ICinemachineCamera> OnCameraFinished;
        
        private CinemachineBrain _cinemachineBrain;
        private Coroutine _trackingFinished;

        /// <summary>
        /// Valid only after Start has cached the brain; read earlier, it dereferences a null field.
        /// </summary>
        public bool IsTransition => _cinemachineBrain.IsBlending;

        private void Start()
        {
            _cinemachineBrain = GetComponent<CinemachineBrain>();
            // The listener is attached in Start, so activations before that point are not
            // reported.
            _cinemachineBrain.m_CameraActivatedEvent.AddListener(OnCameraActivated);
        }

        private void OnCameraActivated(ICinemachineCamera newCamera, ICinemachineCamera previousCamera)
        {
            // A new activation cancels the pending wait, so an interrupted blend never raises
            // OnCameraFinished for the earlier pair.
            if (_trackingFinished != null)
                StopCoroutine(_trackingFinished);
            
            OnCameraStarted?.Invoke(previousCamera, newCamera);
            
            _trackingFinished = StartCoroutine(WaitForCameraChangeCompletion(newCamera, previousCamera));
        }
        
        private IEnumerator WaitForCameraChangeCompletion(ICinemachineCamera newCamera, ICinemachineCamera previousCamera)
        {
            // If no blend is running, the loop is skipped and the finished event fires inside the
            // StartCoroutine call itself.
            while (IsTransition)
                yield return null;
            
            OnCameraFinished?.Invoke(previousCamera, newCamera);
            _trackingFinished = null;
        }

        public void OnceEventListenerCameraStarted(Action<ICinemachineCamera, ICinemachineCamera> onceAction)
        {
            Action<ICinemachineCamera, ICinemachineCamera> wrapperAction = null;
            
            // The wrapper variable is declared first so the lambda can refer to itself and
            // unsubscribe before running the caller's action, which keeps that action to a single
            // activation.
            wrapperAction = (ICinemachineCamera fromCamera, ICinemachineCamera toCamera) =>
            {
                OnCameraStarted -= wrapperAction;
                onceAction(fromCamera, toCamera);
            };

            OnCameraStarted += wrapperAction;
        }
        
        public void OnceEventListenerCameraFinished(Action<ICinemachineCamera, ICinemachineCamera> onceAction)
        {
            Action<ICinemachineCamera, ICinemachineCamera> wrapperAction = null;

            wrapperAction = (ICinemachineCamera fromCamera, ICinemachineCamera toCamera) =>
            {
                OnCameraFinished -= wrapperAction;
                onceAction(fromCamera, toCamera);
            };
            
            OnCameraFinished += wrapperAction;
        }
    }
}
