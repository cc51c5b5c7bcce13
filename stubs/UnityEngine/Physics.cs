// Stand-in for the Unity engine: colliders, rigidbodies, joints, layers and physics queries (no solver).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] Names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table, while Unity reads them from the project's
            // Tags and Layers settings.
            string[] known =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece",
                "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox",
                "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net",
                "character_noenv", "vehicle", "smoke"
            };
            known.CopyTo(Names, 0);
        }

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        [field: SerializeField] public bool isTrigger { get; set; }

        // The shape in world space; null when it has none.
        internal virtual Shape WorldShape() => null;

        public Vector3 ClosestPoint(Vector3 position)
        {
            var s = WorldShape();
            return s == null ? position : s.Closest(position);
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override Shape WorldShape() => Shape.Box(transform, center, size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            var c = transform.TransformPoint(center);
            return new Shape { A = c, B = c, Radius = radius * scale };
        }
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        [field: SerializeField] public int direction { get; set; } = 1;
        internal override Shape WorldShape()
        {
            Vector3 s = transform.lossyScale;
            int d = Mathf.Clamp(direction, 0, 2);
            float along = Math.Abs(s[d]), across = Math.Max(Math.Abs(s[(d + 1) % 3]), Math.Abs(s[(d + 2) % 3]));
            float r = radius * across, half = Math.Max(0f, height * along * 0.5f - r);
            var axis = new Vector3();
            axis[d] = 1f;
            Vector3 c = transform.TransformPoint(center), a = transform.rotation * axis;
            return new Shape { A = c - a * half, B = c + a * half, Radius = r };
        }
    }

    public class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is only stored and changes no query, while in Unity it makes the collider use the
        /// mesh's convex hull.
        /// </summary>
        [field: SerializeField] public bool convex { get; set; }
        // The mesh is approximated by its bounding box.
        internal override Shape WorldShape() =>
            sharedMesh == null ? null : Shape.Box(transform, sharedMesh.bounds.center, sharedMesh.bounds.extents);
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Setting the position moves the transform at once, while Unity applies a new rigidbody
        /// position to the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Velocity, mass, damping and the other body settings are only stored and nothing moves
        /// the body by them, while Unity's physics step integrates them on each fixed update.
        /// </summary>
        [field: SerializeField] public Vector3 linearVelocity { get; set; }
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public float linearDamping { get; set; }
        [field: SerializeField] public float angularDamping { get; set; } = 0.05f;
        [field: SerializeField] public Vector3 centerOfMass { get; set; }
        [field: SerializeField] public bool isKinematic { get; set; }
    }

    public class Joint : Component
    {
        /// <summary>
        /// The joint only stores its settings and constrains no body, unlike Unity's joints.
        /// </summary>
        [field: SerializeField] public Rigidbody connectedBody { get; set; }
        [field: SerializeField] public Vector3 anchor { get; set; }
    }

    public class ConfigurableJoint : Joint { }

    // A world-space solid: a box (Center, Axes, Half) or, when Axes is null, a capsule A-B of Radius (a sphere when A == B).
    internal sealed class Shape
    {
        public Vector3 Center, A, B;
        public Vector3[] Axes;
        public Vector3 Half;
        public float Radius;

        public static Shape Box(Transform t, Vector3 center, Vector3 half)
        {
            Quaternion r = t.rotation;
            Vector3 s = t.lossyScale;
            return new Shape
            {
                Center = t.TransformPoint(center),
                Axes = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward },
                Half = new Vector3(Math.Abs(half.x * s.x), Math.Abs(half.y * s.y), Math.Abs(half.z * s.z))
            };
        }

        public Vector3 Closest(Vector3 p)
        {
            if (Axes != null)
            {
                Vector3 d = p - Center, q = Center;
                for (int i = 0; i < 3; i++) q += Axes[i] * Mathf.Clamp(Vector3.Dot(d, Axes[i]), -Half[i], Half[i]);
                return q;
            }
            Vector3 onSeg = ClosestOnSegment(A, B, p), off = p - onSeg;
            return off.magnitude <= Radius ? p : onSeg + off.normalized * Radius;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            return len2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        // Nearest entry of the ray into the solid (none when the origin is inside).
        public bool Ray(Vector3 o, Vector3 dir, out float dist, out Vector3 normal)
        {
            dist = 0f;
            normal = Vector3.zero;
            if ((Closest(o) - o).sqrMagnitude < 1e-10f) return false;
            if (Axes != null)
            {
                float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
                Vector3 d = o - Center;
                for (int i = 0; i < 3; i++)
                {
                    float od = Vector3.Dot(d, Axes[i]), dd = Vector3.Dot(dir, Axes[i]);
                    if (Math.Abs(dd) < 1e-9f)
                    {
                        if (Math.Abs(od) > Half[i]) return false;
                        continue;
                    }
                    float t1 = (-Half[i] - od) / dd, t2 = (Half[i] - od) / dd;
                    Vector3 n = Axes[i] * (dd > 0 ? -1f : 1f);
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tMin) { tMin = t1; normal = n; }
                    tMax = Math.Min(tMax, t2);
                    if (tMin > tMax) return false;
                }
                if (tMin < 0f) return false;
                dist = tMin;
                return true;
            }
            // Capsule: the nearest of the two end spheres and the cylinder between them.
            bool hit = false;
            dist = float.PositiveInfinity;
            foreach (var c in new[] { A, B })
            {
                Vector3 oc = o - c;
                float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - Radius * Radius, disc = b * b - cc;
                if (disc < 0f) continue;
                float t = -b - (float)Math.Sqrt(disc);
                if (t >= 0f && t < dist) { dist = t; hit = true; }
            }
            Vector3 axis = B - A;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                axis /= len;
                Vector3 ao = o - A, dp = dir - axis * Vector3.Dot(dir, axis), op = ao - axis * Vector3.Dot(ao, axis);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, op), qc = op.sqrMagnitude - Radius * Radius, disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / (2f * qa), along = Vector3.Dot(ao + dir * t, axis);
                    if (t >= 0f && t < dist && along >= 0f && along <= len) { dist = t; hit = true; }
                }
            }
            if (hit)
            {
                Vector3 p = o + dir * dist;
                normal = (p - ClosestOnSegment(A, B, p)).normalized;
            }
            return hit;
        }

        // Distance between this solid and a box, by alternating closest points (both are convex).
        public bool OverlapsBox(Shape box)
        {
            if (Axes != null && !SeparatedBoxes(this, box)) return true;
            if (Axes != null) return false;
            Vector3 p = ClosestOnSegment(A, B, box.Center);
            for (int i = 0; i < 16; i++)
            {
                Vector3 q = box.Closest(p);
                if ((q - p).sqrMagnitude <= Radius * Radius) return true;
                p = ClosestOnSegment(A, B, q);
            }
            return (box.Closest(p) - p).sqrMagnitude <= Radius * Radius + 1e-6f;
        }

        // Separating-axis test of two oriented boxes.
        static bool SeparatedBoxes(Shape a, Shape b)
        {
            var axes = new List<Vector3>(a.Axes);
            axes.AddRange(b.Axes);
            foreach (var u in a.Axes)
                foreach (var v in b.Axes)
                {
                    Vector3 c = Vector3.Cross(u, v);
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            Vector3 d = b.Center - a.Center;
            foreach (var ax in axes)
                if (Math.Abs(Vector3.Dot(d, ax)) > a.Extent(ax) + b.Extent(ax) + 1e-5f) return true;
            return false;
        }

        float Extent(Vector3 ax) =>
            Half.x * Math.Abs(Vector3.Dot(Axes[0], ax)) + Half.y * Math.Abs(Vector3.Dot(Axes[1], ax)) + Half.z * Math.Abs(Vector3.Dot(Axes[2], ax));
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers { get; set; } = true;
        // Bodies here do not collide with one another (only queries are answered), so there is nothing to ignore.
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }

        static IEnumerable<(Collider, Shape)> Candidates(int layerMask)
        {
            foreach (var c in Lifecycle.Colliders.ToArray())
            {
                if (c._destroyed || !c.enabled || (c.isTrigger && !queriesHitTriggers)) continue;
                var go = c.gameObject;
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                var s = c.WorldShape();
                if (s != null) yield return (c, s);
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f) return false;
            bool any = false;
            foreach (var (c, s) in Candidates(layerMask))
            {
                if (!s.Ray(origin, dir, out float d, out Vector3 n) || d > maxDistance || (any && d >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { collider = c, point = origin + dir * d, normal = n, distance = d };
                any = true;
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers) => Raycast(origin, direction, out _, maxDistance, layerMask);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0)
        {
            var list = new List<Collider>();
            foreach (var (c, s) in Candidates(layerMask))
                if ((s.Closest(position) - position).sqrMagnitude <= radius * radius) list.Add(c);
            return list.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = ~0) =>
            Fill(OverlapSphere(position, radius, layerMask), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results,
            Quaternion orientation, int mask = ~0)
        {
            var box = new Shape
            {
                Center = center,
                Axes = new[] { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward },
                Half = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z))
            };
            var list = new List<Collider>();
            foreach (var (c, s) in Candidates(mask))
                if (s.OverlapsBox(box)) list.Add(c);
            return Fill(list.ToArray(), results);
        }

        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
