// Stand-in for Cinemachine 2 (namespace Cinemachine): virtual cameras keep their priority, lens and
// orbit axis as set, and the brain makes the highest-priority enabled virtual camera live (on a
// tie, the one enabled last), raising m_CameraActivatedEvent when that changes. Changes are cuts,
// so the brain never blends. Nothing is rendered.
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
        public bool IsComplete => true;
        public float BlendWeight => 1f;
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

        /// <summary>Always null: camera changes are cuts.</summary>
        public CinemachineBlend ActiveBlend => null;

        public bool IsBlending => ActiveBlend != null;

        private void LateUpdate()
        {
            CinemachineVirtualCameraBase live = null;
            foreach (var camera in CinemachineVirtualCameraBase.Enabled)
            {
                if (live == null || camera.Priority >= live.Priority) live = camera;
            }
            if (ReferenceEquals(live, ActiveVirtualCamera)) return;
            var previous = ActiveVirtualCamera;
            ActiveVirtualCamera = live;
            m_CameraActivatedEvent.Invoke(live, previous);
        }
    }
}
