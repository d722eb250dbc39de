// Stand-in for Cinemachine 2 (namespace Cinemachine): virtual cameras keep their priority, lens and
// orbit axis as set, and the brain makes the highest-priority enabled virtual camera live (on a
// tie, the one enabled last), raising m_CameraActivatedEvent when that changes. A change from one
// live camera to another blends over Cinemachine's default blend time (2 s of game time; a change
// during a blend starts a new one); the first camera is a cut. Nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinemachine
{
    public interface ICinemachineCamera
    {
        string Name { get; }
        int Priority { get; set; }
    }

    public struct LensSettings
    {
        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float Dutch;
        public bool Orthographic;
    }

    public struct AxisState
    {
        public float Value;
        public float m_MinValue;
        public float m_MaxValue;
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        /// <summary>Enabled virtual cameras, in the order they were enabled.</summary>
        internal static readonly List<CinemachineVirtualCameraBase> Enabled = new List<CinemachineVirtualCameraBase>();

        public int m_Priority = 10;

        public string Name => name;

        public int Priority
        {
            get => m_Priority;
            set => m_Priority = value;
        }

        private void OnEnable()
        {
            Enabled.Remove(this);
            Enabled.Add(this);
        }

        private void OnDisable() => Enabled.Remove(this);
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public LensSettings m_Lens = new LensSettings { FieldOfView = 60f, OrthographicSize = 5f, NearClipPlane = 0.1f };

        /// <summary>The pipeline component of type T on this camera's object or its children.</summary>
        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase => GetComponentInChildren<T>(true);
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
    }

    public class CinemachineOrbitalTransposer : CinemachineComponentBase
    {
        public AxisState m_XAxis = new AxisState { m_MinValue = -180f, m_MaxValue = 180f };
    }

    public class CinemachineBlend
    {
        internal float Duration;
        internal float TimeInBlend;

        public bool IsComplete => TimeInBlend >= Duration;
        public float BlendWeight => Mathf.Clamp01(TimeInBlend / Duration);
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public class VcamActivatedEvent
        {
            private readonly List<Action<ICinemachineCamera, ICinemachineCamera>> _listeners = new List<Action<ICinemachineCamera, ICinemachineCamera>>();

            public void AddListener(Action<ICinemachineCamera, ICinemachineCamera> listener) => _listeners.Add(listener);

            public void RemoveListener(Action<ICinemachineCamera, ICinemachineCamera> listener) => _listeners.Remove(listener);

            public void Invoke(ICinemachineCamera incoming, ICinemachineCamera outgoing)
            {
                foreach (var listener in _listeners.ToArray()) listener(incoming, outgoing);
            }
        }

        public VcamActivatedEvent m_CameraActivatedEvent = new VcamActivatedEvent();

        public ICinemachineCamera ActiveVirtualCamera { get; private set; }

        /// <summary>Cinemachine's default blend time, in seconds.</summary>
        private const float DefaultBlendTime = 2f;
        private CinemachineBlend _blend;

        /// <summary>The blend to the live camera while it runs, else null.</summary>
        public CinemachineBlend ActiveBlend => _blend != null && !_blend.IsComplete ? _blend : null;

        public bool IsBlending => ActiveBlend != null;

        private void LateUpdate()
        {
            if (_blend != null) _blend.TimeInBlend += Time.deltaTime;
            CinemachineVirtualCameraBase live = null;
            foreach (var camera in CinemachineVirtualCameraBase.Enabled)
            {
                if (live == null || camera.Priority >= live.Priority) live = camera;
            }
            if (ReferenceEquals(live, ActiveVirtualCamera)) return;
            var previous = ActiveVirtualCamera;
            ActiveVirtualCamera = live;
            _blend = previous != null && live != null ? new CinemachineBlend { Duration = DefaultBlendTime } : null;
            m_CameraActivatedEvent.Invoke(live, previous);
        }
    }
}
