using System;
using Cinemachine;
using Models;
using PrimeTween;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Views.MeasuringStandView
{
    public partial class MeasuringStandView
    {
        /// <summary>
        /// One virtual camera per screen view. The active one gets priority 1 and the others 0, so
        /// the field and foot cameras that raise themselves to 2 (and the rotation check's 5) win
        /// over it while they are on.
        /// </summary>
        [Serializable]
        public class Cameras
        {
            public enum Type
            {
                Setup,
                Coupling,
                RPM,
                ExpressSetup,
                Measurement,
                LiveVertical,
                LiveHorizontal,
                SoftFoot
            }

            [Serializable]
            public class Entry
            {
                public Type Type;
                public CinemachineVirtualCamera Camera;
            }

            private const int ACTIVE_PRIORITY = 1;

            [SerializeField]
            private Entry[] _cameras = Array.Empty<Entry>();

            /// <summary>
            /// Orbit value of the setup camera for the side view taken for the setup image.
            /// </summary>
            [SerializeField]
            private float _sideViewAxisValue;

            /// <summary>
            /// Degrees of orbit per pixel of drag.
            /// </summary>
            [SerializeField]
            private float _rotationSpeed = 0.2f;

            private Type _activeType = Type.Setup;

            /// <summary>
            /// With resetRotation the camera's orbit goes back to the start of its range for the
            /// current side (the minimum, or the maximum when turned around, as the turn-around
            /// sets it), dropping the user's drag.
            /// </summary>
            public void SetActiveCamera(Type type, bool resetRotation = true)
            {
                _activeType = type;
                foreach (Entry entry in _cameras)
                {
                    if (entry == null || !entry.Camera)
                    {
                        continue;
                    }

                    entry.Camera.Priority = entry.Type == type ? ACTIVE_PRIORITY : 0;
                }

                if (resetRotation)
                {
                    SetOrbit(GetOrbit(type), DefaultOrbitValue, true);
                }
            }

            public ICinemachineCamera GetCamera(Type type)
            {
                foreach (Entry entry in _cameras)
                {
                    if (entry != null && entry.Type == type && entry.Camera)
                    {
                        return entry.Camera;
                    }
                }

                return null;
            }

            /// <summary>
            /// Called every frame by the setup screen: a drag with the pointer pressed orbits the
            /// active camera within its range.
            /// </summary>
            public void RotateByControls()
            {
                Mouse mouse = Mouse.current;
                if (mouse == null || !mouse.leftButton.isPressed)
                {
                    return;
                }

                CinemachineOrbitalTransposer orbit = GetOrbit(_activeType);
                if (!orbit)
                {
                    return;
                }

                float delta = mouse.delta.ReadValue().x * _rotationSpeed;
                if (Mathf.Abs(delta) > 0)
                {
                    SetOrbit(orbit, axis => axis.Value + delta, true);
                }
            }

            public void RotateToSideView(bool immediately)
            {
                SetOrbit(GetOrbit(Type.Setup), _ => _sideViewAxisValue, immediately);
            }

            public void RotateToPresentationView(bool immediately)
            {
                SetOrbit(GetOrbit(Type.Setup), DefaultOrbitValue, immediately);
            }

            internal void SetOrthographic(Type type, bool isOrthographic)
            {
                if (GetCamera(type) is CinemachineVirtualCamera camera)
                {
                    camera.m_Lens.Orthographic = isOrthographic;
                }
            }

            private CinemachineOrbitalTransposer GetOrbit(Type type)
            {
                return (GetCamera(type) as CinemachineVirtualCamera)?.GetCinemachineComponent<CinemachineOrbitalTransposer>();
            }

            private static float DefaultOrbitValue(AxisState axis)
            {
                bool isTurnedAround = ViewSettings.Instance && ViewSettings.Instance.IsTurnedAround;
                return isTurnedAround ? axis.m_MaxValue : axis.m_MinValue;
            }

            private static void SetOrbit(CinemachineOrbitalTransposer orbit, Func<AxisState, float> target, bool immediately)
            {
                if (!orbit)
                {
                    return;
                }

                float end = Mathf.Clamp(target(orbit.m_XAxis), orbit.m_XAxis.m_MinValue, orbit.m_XAxis.m_MaxValue);
                if (immediately)
                {
                    orbit.m_XAxis.Value = end;
                    return;
                }

                Tween.Custom(orbit.m_XAxis.Value, end, 1f, value => { orbit.m_XAxis.Value = value; });
            }
        }
    }
}
