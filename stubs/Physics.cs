// Stand-in for Unity's cameras and physics, which do not run here: an orthographic camera whose
// rays run along +z from the screen point (one pixel is one unit), and axis-aligned box colliders,
// 2D and 3D, centred on their object, that those rays hit.
namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public class Camera : Behaviour
    {
        /// <summary>The first active camera.</summary>
        public static Camera main => Object.FindFirstObjectByType<Camera>();

        public Ray ScreenPointToRay(Vector3 position)
        {
            return new Ray(new Vector3(position.x, position.y, transform.position.z), Vector3.forward);
        }
    }

    public class BoxCollider2D : Behaviour
    {
        public Vector2 size = new Vector2(1f, 1f);
    }

    public class BoxCollider : Behaviour
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public struct RaycastHit2D
    {
        public BoxCollider2D collider;
        public Transform transform => collider.transform;
    }

    public struct RaycastHit
    {
        public BoxCollider collider;
        public Transform transform => collider.transform;
    }

    public static class Physics2D
    {
        public static RaycastHit2D GetRayIntersection(Ray ray, float distance, int layerMask)
        {
            return new RaycastHit2D { collider = Physics.Nearest<BoxCollider2D>(ray, distance, layerMask, box => box.size) };
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit { collider = Nearest<BoxCollider>(ray, maxDistance, layerMask, box => box.size) };
            return hitInfo.collider != null;
        }

        // The nearest enabled box on an active object in the layer mask that the ray passes through.
        internal static T Nearest<T>(Ray ray, float maxDistance, int layerMask, System.Func<T, Vector3> size) where T : Behaviour
        {
            T nearest = null;
            float nearestDepth = float.PositiveInfinity;
            foreach (T box in Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                Vector3 centre = box.transform.position;
                Vector3 extent = size(box);
                float depth = centre.z - extent.z / 2f - ray.origin.z;
                bool hit = box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0 &&
                           System.Math.Abs(ray.origin.x - centre.x) <= extent.x / 2f &&
                           System.Math.Abs(ray.origin.y - centre.y) <= extent.y / 2f &&
                           centre.z + extent.z / 2f >= ray.origin.z && depth <= maxDistance;
                if (!hit || depth >= nearestDepth) continue;
                nearest = box;
                nearestDepth = depth;
            }

            return nearest;
        }
    }
}
