// Stand-in for Unity's physics queries: colliders are axis-aligned boxes (BoxCollider, with a
// center and size scaled by the transform), and rays and spheres are tested against them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // The size is scaled but not rotated, so a rotated box keeps its unrotated
                // extents, whereas Unity's bounds grow to enclose the rotated box.
                return new Bounds(transform.TransformPoint(center), new Vector3(Mathf.Abs(s.x * size.x), Mathf.Abs(s.y * size.y), Mathf.Abs(s.z * size.z)));
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Active()
        {
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Active())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                float t;
                // A ray that starts inside a box hits it at distance 0, unlike Unity, whose
                // raycasts skip colliders that contain the origin.
                if (Slab(c.bounds, origin, d, out t) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            return Active().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c =>
                {
                    Bounds b = c.bounds;
                    Vector3 q = Vector3.Max(b.min, Vector3.Min(position, b.max));
                    return Vector3.Distance(q, position) <= radius;
                }).ToArray();
        }

        // Ray against an axis-aligned box: the distance where the ray enters it (0 when inside).
        static bool Slab(Bounds b, Vector3 o, Vector3 d, out float t)
        {
            float near = 0f, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ds[i]) < 1e-8f) { if (os[i] < lo[i] || os[i] > hi[i]) return false; continue; }
                float a = (lo[i] - os[i]) / ds[i], c = (hi[i] - os[i]) / ds[i];
                if (a > c) { float s = a; a = c; c = s; }
                near = Mathf.Max(near, a);
                far = Mathf.Min(far, c);
                if (near > far) return false;
            }
            t = near;
            return true;
        }
    }
}
