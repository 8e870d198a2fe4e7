// Stand-in for UnityEngine physics: colliders, rigidbody, Physics queries, RaycastHit. There is no physics
// world: queries find nothing (the game uses them for visuals only).
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Rigidbody : Component
    {
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode) { }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) => 0;
    }

    public enum ForceMode { Force = 0, Impulse = 1 }
}
