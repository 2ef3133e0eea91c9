// Stand-in for UnityEngine's physics types (queries, rigidbodies, colliders, joints): only what this plug-in calls, in plain form.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1 }
    public enum RigidbodyInterpolation { Interpolate = 1 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    /// <summary>Queries against the enabled colliders of active objects, by their shapes; nothing moves. As in Unity, a ray that starts inside a collider does not hit it; with no colliders on the asked layers nothing is hit.</summary>
    public static class Physics
    {
        /// <summary>
        /// Does nothing, unlike Unity, where the pair then stops colliding; this stub has no
        /// simulation that would make them collide.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return direction.sqrMagnitude >= 1e-12f && Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & 1 << c.gameObject.layer) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (c.Cast(ray, out float t, out Vector3 normal) && t <= maxDistance && (!any || t < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = normal, distance = t };
                    any = true;
                }
            }
            return any;
        }

        /// <summary>The first t > 0 where origin + t·dir (dir unit) enters the sphere; none when the ray starts inside.</summary>
        internal static bool SphereHit(Ray ray, Vector3 centre, float radius, out float t)
        {
            var m = ray.origin - centre;
            float b = Vector3.Dot(m, ray.direction), c = m.sqrMagnitude - radius * radius;
            t = 0f;
            if (c <= 0f || b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return true;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// The base Cast never hits, so only SphereCollider and CapsuleCollider can be hit by
        /// Raycast in this stub; in Unity, a box, mesh or any other enabled collider on the asked
        /// layers is hit as well.
        /// </summary>
        internal virtual bool Cast(Ray ray, out float t, out Vector3 normal) { t = 0f; normal = Vector3.zero; return false; }
        internal float MaxScale { get { var s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 WorldCentre => transform.TransformPoint(center);
        internal override bool Cast(Ray ray, out float t, out Vector3 normal)
        {
            var c = WorldCentre;
            bool hit = Physics.SphereHit(ray, c, radius * MaxScale, out t);
            normal = hit ? (ray.GetPoint(t) - c).normalized : Vector3.zero;
            return hit;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1, 2: the capsule lies along local x, y or z.</summary>
        public int direction { get; set; } = 1;
        Vector3 Axis => direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float along = Mathf.Abs(s[direction]), across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * across;
            float half = Mathf.Max(0f, height * along / 2f - r);
            var c = transform.TransformPoint(center); var axis = transform.TransformDirection(Axis);
            a = c - axis * half; b = c + axis * half;
        }
        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
        /// <summary>The nearest of the two end spheres and the side of the cylinder between them.</summary>
        internal override bool Cast(Ray ray, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out float r);
            t = float.MaxValue;
            if ((ray.origin - OnSegment(a, b, ray.origin)).sqrMagnitude <= r * r) { t = 0f; normal = Vector3.zero; return false; }
            if (Physics.SphereHit(ray, a, r, out float ta)) t = ta;
            if (Physics.SphereHit(ray, b, r, out float tb) && tb < t) t = tb;
            var axis = b - a; float len = axis.magnitude;
            if (len > 1e-6f)
            {
                axis /= len;
                Vector3 d = ray.direction - axis * Vector3.Dot(ray.direction, axis), m = ray.origin - a - axis * Vector3.Dot(ray.origin - a, axis);
                float qa = d.sqrMagnitude, qb = Vector3.Dot(m, d), qc = m.sqrMagnitude - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / qa, along = Vector3.Dot(ray.GetPoint(tc) - a, axis);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t) t = tc;
                }
            }
            if (t == float.MaxValue) { normal = Vector3.zero; t = 0f; return false; }
            var p = ray.GetPoint(t);
            normal = (p - OnSegment(a, b, p)).normalized;
            return true;
        }
    }

    /// <summary>
    /// Only holds the values set. Nothing moves the body, applies velocity, drag or gravity, or
    /// reads mass, unlike Unity, whose physics step does all of these.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
    }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    /// <summary>
    /// The connection and limits are stored but never enforced, unlike Unity, where the joint
    /// constrains the two bodies.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
    }

    public sealed class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public bool enableProjection { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; } = new SoftJointLimit { limit = -20f };
        public SoftJointLimit highTwistLimit { get; set; } = new SoftJointLimit { limit = 70f };
        public SoftJointLimit swing1Limit { get; set; } = new SoftJointLimit { limit = 40f };
        public SoftJointLimit swing2Limit { get; set; } = new SoftJointLimit { limit = 40f };
    }
}
