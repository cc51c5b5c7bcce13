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
}
