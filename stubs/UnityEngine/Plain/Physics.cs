// Stand-in for UnityEngine.Collider and its shapes, Rigidbody and Physics: colliders keep their shape settings;
// there is no physics world, so every ray test finds nothing.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public sealed class MeshCollider : Collider { }

    public sealed class Rigidbody : Component { }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => 0;
        public static void SyncTransforms() { }
    }
}
