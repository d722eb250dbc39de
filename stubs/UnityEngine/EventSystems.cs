// Stand-in for Unity's scene event system (UnityEngine.EventSystems): pointer event data, raycast
// results and the pointer handler interfaces. There is no raycaster: the host delivers a tap on a
// GameObject with EventSystem.SendPointerClick, which calls OnPointerDown then OnPointerUp on the
// nearest object, from the target up through its parents, that has handlers (as Unity's
// ExecuteEvents.ExecuteHierarchy does).
using System;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public Vector3 worldPosition;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public class EventSystem : Behaviour
    {
        /// <summary>
        /// The host's tap on a 3D object: the hit is the target at a world position (its own position
        /// when none is given); the screen position comes from the main camera.
        /// </summary>
        public static void SendPointerClick(GameObject target, Vector3? worldPosition = null)
        {
            var world = worldPosition ?? target.transform.position;
            var camera = Camera.main;
            var data = new PointerEventData(null)
            {
                position = camera != null ? (Vector2)camera.WorldToScreenPoint(world) : Vector2.zero,
                pointerCurrentRaycast = new RaycastResult { gameObject = target, worldPosition = world },
            };
            EngineLoop.MarkInput();
            ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            ExecuteHierarchy<IPointerUpHandler>(target, h => h.OnPointerUp(data));
        }

        private static void ExecuteHierarchy<T>(GameObject target, Action<T> handle) where T : class
        {
            for (var t = target.transform; t != null; t = t.parent)
            {
                var handled = false;
                foreach (var handler in t.gameObject.GetComponents<T>())
                {
                    if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                    handle(handler);
                    handled = true;
                }
                if (handled) return;
            }
        }
    }
}
