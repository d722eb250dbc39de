using System;
using Cinemachine;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Views.MeasuringStandView
{
    public partial class MeasuringStandView
    {
        /// <summary>
        /// The shaft runout points on the stand, indexed like ShaftRunoutField: an anchor for the
        /// label of each point, a close-up camera and a marker shown while that point is measured.
        /// </summary>
        [Serializable]
        public class ShaftRunout
        {
            private const int FOCUS_PRIORITY = 2;

            [SerializeField]
            private GameObject _root;

            [SerializeField]
            private Transform[] _anchors = Array.Empty<Transform>();

            [SerializeField]
            private CinemachineVirtualCamera[] _focusCameras = Array.Empty<CinemachineVirtualCamera>();

            [SerializeField]
            private GameObject[] _runningMarkers = Array.Empty<GameObject>();

            public void Enter()
            {
                if (_root)
                {
                    _root.SetActive(true);
                }

                SetFocus(-1);
            }

            public void Exit()
            {
                SetFocus(-1);
                for (int i = 0; i < _runningMarkers.Length; i++)
                {
                    SetMeasurementRunning(i, false);
                }

                if (_root)
                {
                    _root.SetActive(false);
                }
            }

            /// <summary>
            /// Screen pixels of each anchor (origin bottom left, as the camera gives them); an
            /// anchor that is missing reads as zero.
            /// </summary>
            public Vector2[] GetAnchorScreenPositions(Camera camera)
            {
                var positions = new Vector2[_anchors.Length];
                for (int i = 0; i < _anchors.Length; i++)
                {
                    if (camera && _anchors[i])
                    {
                        positions[i] = camera.WorldToScreenPoint(_anchors[i].position);
                    }
                }

                return positions;
            }

            public void Focus(int position)
            {
                SetFocus(position);
            }

            public UniTask ShowOverview()
            {
                SetFocus(-1);
                return UniTask.CompletedTask;
            }

            public void SetMeasurementRunning(int position, bool isRunning)
            {
                if (position >= 0 && position < _runningMarkers.Length && _runningMarkers[position])
                {
                    _runningMarkers[position].SetActive(isRunning);
                }
            }

            /// <summary>
            /// -1 leaves every close-up camera off, so the stand camera shows the overview.
            /// </summary>
            private void SetFocus(int position)
            {
                for (int i = 0; i < _focusCameras.Length; i++)
                {
                    if (_focusCameras[i])
                    {
                        _focusCameras[i].Priority = i == position ? FOCUS_PRIORITY : 0;
                    }
                }
            }
        }
    }
}
