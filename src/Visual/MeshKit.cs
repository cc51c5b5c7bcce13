using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarmingTools.Visual
{
    /// <summary>
    /// Accumulates vertices, normals, UVs and triangles for one mesh under a transform stack.
    /// </summary>
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);

        public bool IsEmpty => Triangles.Count == 0;

        public void SetBase(Matrix4x4 m)
        {
            // Skipping an unchanged base avoids inverting the matrix each time the part set
            // indexer is read.
            if (m == _base) return;
            _base = m;
            Recalc();
        }

        public void Push(Matrix4x4 m) { _stack.Push(_local); _local = _local * m; Recalc(); }
        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        /// <summary>
        /// Popping an empty stack resets to identity and does not throw.
        /// </summary>
        public void Pop() { _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; Recalc(); }

        private void Recalc()
        {
            _m = _base * _local;
            // For example, scale (2,1,1) stretches points by 2 on X, but normals must shrink by 2
            // on X to stay perpendicular to the surface.
            _n = _m.inverse.transpose;     // normal transform: exact under non-uniform scale
            _flip = _m.determinant < 0f;   // mirrored scale inverts winding; Tri handles it
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            Vertices.Add(_m.MultiplyPoint3x4(p));
            var ln = _n.MultiplyVector(n);
            float mag = ln.magnitude;
            // A normal that collapses to near zero falls back to up, which avoids NaN from
            // dividing by zero.
            Normals.Add(mag > 1e-8f ? ln / mag : Vector3.up);
            UVs.Add(uv);
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            // Swapping b and c keeps triangles facing outward after a mirrored transform.
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else       { Triangles.Add(b); Triangles.Add(c); }
        }

        /// <summary>
        /// The corners must run in order around the quad, a to b to c to d.
        /// </summary>
        public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        /// <summary>Tangents are recalculated so normal-mapped materials shade correctly.</summary>
        public Mesh ToMesh(string name)
        {
            var m = new Mesh { name = name };
            // 16-bit indices cannot address more than 65535 vertices.
            if (Vertices.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(Vertices);
            m.SetNormals(Normals);
            m.SetUVs(0, UVs);
            m.SetTriangles(Triangles, 0, calculateBounds: true);
            m.RecalculateTangents();
            return m;
        }

        public void Clear()
        {
            Vertices.Clear(); Normals.Clear(); UVs.Clear(); Triangles.Clear();
        }

        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _base = Matrix4x4.identity;
        private Matrix4x4 _local = Matrix4x4.identity;
        private Matrix4x4 _m = Matrix4x4.identity;
        private Matrix4x4 _n = Matrix4x4.identity;
        private bool _flip;
    }

    /// <summary>Builders grouped by material and emitted as child parts with the material's own name.</summary>
    internal sealed class PartSet
    {
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _current = Matrix4x4.identity;

        /// <summary>
        /// Materials are matched by reference, so two equal-looking copies get separate builders; a
        /// null material also gets its own builder.
        /// </summary>
        public MeshBuilder this[Material mat]
        {
            get
            {
                MeshBuilder b = null;
                for (int i = 0; i < _mats.Count; i++)
                    if (ReferenceEquals(_mats[i], mat)) { b = _builders[i]; break; }
                if (b == null)
                {
                    b = new MeshBuilder();
                    _mats.Add(mat);
                    _builders.Add(b);
                }
                // The builder picks up the current group transform.
                b.SetBase(_current);
                return b;
            }
        }

        public void Push(Matrix4x4 m)
        {
            _stack.Push(_current);
            _current = _current * m;
        }

        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) => Push(Matrix4x4.TRS(pos, rot, scale));
        /// <summary>
        /// As in MeshBuilder, an unbalanced Pop resets to identity.
        /// </summary>
        public void Pop() => _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;

        public void Emit(Transform parent, string name)
        {
            for (int i = 0; i < _builders.Count; i++)
            {
                var b = _builders[i];
                var mat = _mats[i];
                // Builders that got no triangles produce no child object.
                if (b.IsEmpty) continue;
                // A null material gives the suffix Mat; for example, the material FT_Rope produces
                // the child pouch_FT_Rope.
                string suffix = mat != null ? mat.name.Replace("Sled_", "") : "Mat";
                var go = new GameObject(name + "_" + suffix);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh(go.name);
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
            }
            // All state is reset, so the set can build the next model from a clean start.
            _mats.Clear();
            _builders.Clear();
            _stack.Clear();
            _current = Matrix4x4.identity;
        }
    }

    /// <summary>
    /// Closed, outward-facing primitives added to a MeshBuilder in its current frame: hard normals
    /// on flat faces, smooth ones on curved surfaces, UVs in metres times the given scale.
    /// </summary>
    internal static class MeshKit
    {
        // Profile corners sharper than 60 degrees get hard normals (split vertices).
        private const float SmoothDot = 0.5f;
        private const float Eps = 1e-7f;

        public static void Box(MeshBuilder b, Vector3 center, Vector3 size, Quaternion rot, float uvScale)
        {
            var h = size * 0.5f;
            for (int f = 0; f < 6; f++)
            {
                // Face axis n with in-plane axes u and v, chosen so that u x v = n.
                int ax = f % 3, au = (ax + 1) % 3, av = (ax + 2) % 3;
                float s = f < 3 ? 1f : -1f;
                Vector3 n = Axis(ax) * s, u = Axis(au), v = Axis(av) * s;
                float hn = Comp(h, ax), hu = Comp(h, au), hv = Comp(h, av);
                var idx = new int[4];
                for (int k = 0; k < 4; k++)
                {
                    // Corners in the order (-,-), (+,-), (+,+), (-,+) give outward winding.
                    float cu = k == 1 || k == 2 ? hu : -hu, cv = k >= 2 ? hv : -hv;
                    var p = n * hn + u * cu + v * cv;
                    idx[k] = b.Add(center + rot * p, rot * n, new Vector2(cu * uvScale, cv * uvScale));
                }
                b.Quad(idx[0], idx[1], idx[2], idx[3]);
            }
        }

        /// <summary>Straight cylinder; u runs around the rim in metres, v along the axis.</summary>
        public static void Cylinder(MeshBuilder b, Vector3 from, Vector3 to, float radius, int segments,
            bool caps = true, float uvScaleU = 1f, float uvScaleV = 1f)
            => Tube(b, from, to, radius, radius, segments, caps, caps, uvScaleU, uvScaleV);

        /// <summary>Tapered cylinder (a cone when one radius is zero).</summary>
        public static void Cylinder(MeshBuilder b, Vector3 from, Vector3 to, float radiusFrom, float radiusTo,
            int segments, bool capFrom, bool capTo)
            => Tube(b, from, to, radiusFrom, radiusTo, segments, capFrom, capTo, 1f, 1f);

        public static void Ellipsoid(MeshBuilder b, Vector3 center, Vector3 radii, Quaternion rot, int segments, int rings)
        {
            if (radii.x <= 0f || radii.y <= 0f || radii.z <= 0f) return;
            rings = Math.Max(rings, 2);
            var prof = new List<Vector2>(rings + 1);
            for (int i = 0; i <= rings; i++)
            {
                float a = Mathf.PI * i / rings;
                prof.Add(new Vector2(i == 0 || i == rings ? 0f : Mathf.Sin(a), -Mathf.Cos(a)));
            }
            // A unit sphere (its normals equal its points) scaled by radii; the builder's normal
            // matrix keeps the normals exact under the scale.
            b.Push(Matrix4x4.TRS(center, rot, radii));
            Revolve(b, prof, prof, false, segments, 1f, 1f / Mathf.PI);
            b.Pop();
        }

        /// <summary>Ring in the local XZ plane around local Y, then rotated by rot.</summary>
        public static void Torus(MeshBuilder b, Vector3 center, Quaternion rot, float majorRadius, float minorRadius,
            int segments, int sides)
        {
            if (majorRadius <= 0f || minorRadius <= 0f) return;
            sides = Math.Max(sides, 3);
            var prof = new List<Vector2>(sides);
            var nrm = new List<Vector2>(sides);
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                var n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                nrm.Add(n);
                prof.Add(new Vector2(majorRadius + n.x * minorRadius, n.y * minorRadius));
            }
            b.Push(Matrix4x4.TRS(center, rot, Vector3.one));
            Revolve(b, prof, nrm, true, segments, 2f * Mathf.PI * majorRadius, 1f);
            b.Pop();
        }

        /// <summary>
        /// Solid of revolution around Y from a profile (x = radius, y = height) that starts and ends
        /// on the axis. u counts repeats around (uvScaleU), v is metres along the profile times uvScaleV.
        /// </summary>
        public static void Lathe(MeshBuilder b, List<Vector2> profile, int segments, float uvScaleU, float uvScaleV)
        {
            if (profile == null || profile.Count < 2) return;
            // Revolve wants the outside on the profile's right, so a clockwise profile is reversed.
            float area = 0f;
            for (int i = 0; i < profile.Count; i++)
            {
                Vector2 p = profile[i], q = profile[(i + 1) % profile.Count];
                area += p.x * q.y - q.x * p.y;
            }
            var prof = new List<Vector2>(profile);
            if (area < 0f) prof.Reverse();
            Revolve(b, prof, null, false, segments, uvScaleU, uvScaleV);
        }

        /// <summary>
        /// Prism from a convex polygon in X/Z (either winding) extruded from y0 to y1, with caps.
        /// </summary>
        public static void ExtrudeXZ(MeshBuilder b, List<Vector2> sectionXZ, float y0, float y1, float uvScale)
        {
            if (sectionXZ == null || sectionXZ.Count < 3) return;
            if (y1 < y0) { float t = y0; y0 = y1; y1 = t; }
            var sec = new List<Vector2>(sectionXZ);
            float area = 0f;
            for (int i = 0; i < sec.Count; i++)
            {
                Vector2 p = sec[i], q = sec[(i + 1) % sec.Count];
                area += p.x * q.y - q.x * p.y;
            }
            // Counter-clockwise in (x, z) puts the outside on the right of each edge.
            if (area < 0f) sec.Reverse();
            int n = sec.Count;
            float run = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = sec[i], q = sec[(i + 1) % n];
                float len = (q - p).magnitude;
                var nrm = len > Eps ? new Vector3((q.y - p.y) / len, 0f, (p.x - q.x) / len) : Vector3.zero;
                float u0 = run * uvScale, u1 = (run + len) * uvScale;
                int pb = b.Add(new Vector3(p.x, y0, p.y), nrm, new Vector2(u0, y0 * uvScale));
                int pt = b.Add(new Vector3(p.x, y1, p.y), nrm, new Vector2(u0, y1 * uvScale));
                int qt = b.Add(new Vector3(q.x, y1, q.y), nrm, new Vector2(u1, y1 * uvScale));
                int qb = b.Add(new Vector3(q.x, y0, q.y), nrm, new Vector2(u1, y0 * uvScale));
                b.Quad(pb, pt, qt, qb);
                run += len;
            }
            // Caps: a fan from the first point, which covers any convex section.
            var bot = new int[n];
            var top = new int[n];
            for (int i = 0; i < n; i++)
            {
                var uv = new Vector2(sec[i].x * uvScale, sec[i].y * uvScale);
                bot[i] = b.Add(new Vector3(sec[i].x, y0, sec[i].y), Vector3.down, uv);
                top[i] = b.Add(new Vector3(sec[i].x, y1, sec[i].y), Vector3.up, uv);
            }
            for (int i = 1; i < n - 1; i++)
            {
                b.Tri(bot[0], bot[i], bot[i + 1]);
                b.Tri(top[0], top[i + 1], top[i]);
            }
        }

        /// <summary>A new empty child object with the parent's layer; returns its transform.</summary>
        public static Transform Child(Transform parent, string name, Vector3 localPos, Quaternion localRot)
        {
            var go = new GameObject(name);
            var t = go.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                go.layer = parent.gameObject.layer;
            }
            t.localPosition = localPos;
            t.localRotation = localRot;
            return t;
        }

        private static void Tube(MeshBuilder b, Vector3 from, Vector3 to, float r0, float r1, int segments,
            bool cap0, bool cap1, float uvU, float uvV)
        {
            var d = to - from;
            float len = d.magnitude;
            r0 = Mathf.Max(r0, 0f);
            r1 = Mathf.Max(r1, 0f);
            if (len < 1e-6f || r0 + r1 <= 0f) return;
            var prof = new List<Vector2>(4);
            if (cap0) prof.Add(new Vector2(0f, 0f));
            prof.Add(new Vector2(r0, 0f));
            prof.Add(new Vector2(r1, len));
            if (cap1) prof.Add(new Vector2(0f, len));
            // Built along local Y, then turned onto from-to.
            b.Push(Matrix4x4.TRS(from, Quaternion.FromToRotation(Vector3.up, d / len), Vector3.one));
            Revolve(b, prof, null, false, segments, uvU * 2f * Mathf.PI * Mathf.Max(r0, r1), uvV);
            b.Pop();
        }

        /// <summary>
        /// Revolves a profile (x = radius, y = height) around local Y, outside on the right of its
        /// direction, i.e. (dy, -dx). Normals are given per point, or taken from the edges and
        /// smoothed across gentle corners. Points on the axis close the surface with triangles.
        /// </summary>
        private static void Revolve(MeshBuilder b, List<Vector2> prof, List<Vector2> nrm, bool loop, int segments,
            float uScale, float vScale)
        {
            if (nrm == null)
            {
                // Repeated points would make edges without a direction.
                var clean = new List<Vector2>(prof.Count);
                foreach (var p in prof)
                    if (clean.Count == 0 || (p - clean[clean.Count - 1]).magnitude > Eps) clean.Add(p);
                if (loop && clean.Count > 1 && (clean[0] - clean[clean.Count - 1]).magnitude <= Eps)
                    clean.RemoveAt(clean.Count - 1);
                prof = clean;
            }
            int n = prof.Count, edges = loop ? n : n - 1;
            if (n < 2) return;
            segments = Math.Max(segments, 3);
            var en = new Vector2[edges];
            for (int e = 0; e < edges; e++)
            {
                var d = prof[(e + 1) % n] - prof[e];
                float l = Mathf.Max(d.magnitude, Eps);
                en[e] = new Vector2(d.y / l, -d.x / l);
            }
            var ring = new int[2, segments + 1];
            float v = 0f;
            for (int e = 0; e < edges; e++)
            {
                int j = (e + 1) % n;
                Vector2 p = prof[e], q = prof[j];
                float len = (q - p).magnitude;
                bool pAxis = Mathf.Abs(p.x) < Eps, qAxis = Mathf.Abs(q.x) < Eps;
                if (pAxis && qAxis) { v += len; continue; }
                Vector2 np = nrm != null ? nrm[e] : Blend(en, e, e - 1, loop);
                Vector2 nq = nrm != null ? nrm[j] : Blend(en, e, e + 1, loop);
                for (int s = 0; s <= segments; s++)
                {
                    float t = (float)s / segments, a = t * 2f * Mathf.PI, c = Mathf.Cos(a), sn = Mathf.Sin(a);
                    ring[0, s] = b.Add(new Vector3(p.x * c, p.y, p.x * sn), new Vector3(np.x * c, np.y, np.x * sn),
                        new Vector2(t * uScale, v * vScale));
                    ring[1, s] = b.Add(new Vector3(q.x * c, q.y, q.x * sn), new Vector3(nq.x * c, nq.y, nq.x * sn),
                        new Vector2(t * uScale, (v + len) * vScale));
                }
                v += len;
                for (int s = 0; s < segments; s++)
                {
                    int p0 = ring[0, s], p1 = ring[0, s + 1], q0 = ring[1, s], q1 = ring[1, s + 1];
                    if (pAxis) b.Tri(p0, q0, q1);
                    else if (qAxis) b.Tri(p0, q0, p1);
                    else b.Quad(p0, q0, q1, p1);
                }
            }
        }

        // Normal of edge e at its shared point with edge k: averaged when the corner is gentle.
        private static Vector2 Blend(Vector2[] en, int e, int k, bool loop)
        {
            if (loop) k = (k + en.Length) % en.Length;
            else if (k < 0 || k >= en.Length) return en[e];
            Vector2 a = en[e], c = en[k];
            return a.x * c.x + a.y * c.y > SmoothDot ? (a + c).normalized : a;
        }

        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

        private static float Comp(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
    }
}
