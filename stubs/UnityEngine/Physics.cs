// Stand-in for Unity's physics queries (UnityEngine.Physics, Collider, BoxCollider, MeshCollider,
// CapsuleCollider, RaycastHit). There is no geometry: a raycast hits only the collider the host named
// as the target of a tap (SetTapTarget), in the frame after the tap, when the collider is enabled
// and its layer is in the ray's mask.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider { }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class CapsuleCollider : Collider { }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static Collider _tapTarget;
        private static int _tapFrame = -1;

        /// <summary>
        /// The host's tap on a 3D object: raycasts in the next frame hit this collider (the first one
        /// whose mask takes its layer uses it up). The host presses the pointer for the same frame.
        /// </summary>
        public static void SetTapTarget(Collider target)
        {
            _tapTarget = target;
            _tapFrame = Time.frameCount + 1;
            EngineLoop.MarkInput();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            var target = _tapTarget;
            if (target == null || _tapFrame != Time.frameCount || !target.enabled || !target.gameObject.activeInHierarchy)
                return false;
            if ((layerMask & (1 << target.gameObject.layer)) == 0) return false;
            _tapTarget = null;
            hitInfo = new RaycastHit { collider = target, point = target.transform.position };
            return true;
        }
    }
}
