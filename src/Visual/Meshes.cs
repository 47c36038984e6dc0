/*
 * Turns procedural geometry into one Unity mesh per material, using a two-level transform system.
 * PartSet holds one MeshBuilder per material, matched by reference, plus a transform stack.
 * Fetching a builder through the indexer stamps the PartSet's current matrix onto it as its base.
 * Each builder composes its own local stack on top of that base, transforms vertices and normals
 * as they are added, and reverses triangle winding under mirroring. Emit makes each non-empty
 * builder into a child object with a mesh and renderer, then resets the PartSet for reuse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KnotLog.Visual
{
    // Accumulates raw geometry per material; an assembly renders into several of these and emits
    // one Unity mesh per material.
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);

        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _base = Matrix4x4.identity;
        private Matrix4x4 _local = Matrix4x4.identity;
        private Matrix4x4 _m = Matrix4x4.identity;
        private Matrix4x4 _n = Matrix4x4.identity; // normal matrix = inverse-transpose of _m
        /// <summary>
        /// True when the combined matrix mirrors geometry, i.e. its determinant is negative.
        /// </summary>
        private bool _flip;

        public bool IsEmpty => Triangles.Count == 0;

        // Cheap setters, so a builder untouched since the last part keeps its transform.
        public void SetBase(Matrix4x4 m)
        {
            // Skips the matrix inverse in Recalc when the base has not changed.
            if (m == _base) return;
            _base = m;
            Recalc();
        }

        /// <summary>
        /// A new matrix composes on the right, so it applies inside the frame of earlier pushes:
        /// push a translation, then a rotation, and geometry rotates about the translated point.
        /// </summary>
        public void Push(Matrix4x4 m) { _stack.Push(_local); _local = _local * m; Recalc(); }
        public void Push(Vector3 pos, Quaternion rot) { Push(Matrix4x4.TRS(pos, rot, Vector3.one)); }

        public void Pop()
        {
            // A Pop with nothing pushed resets to identity instead of throwing.
            _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;
            Recalc();
        }

        private void Recalc()
        {
            _m = _base * _local;
            // The inverse-transpose keeps normals perpendicular under non-uniform scale: with
            // scale (2,1,1), normal (1,1,0) becomes (0.5,1,0) before normalising.
            _n = _m.inverse.transpose;
            _flip = _m.determinant < 0f;
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            Vertices.Add(_m.MultiplyPoint3x4(p));
            Vector3 tn = _n.MultiplyVector(n);
            float tm = tn.magnitude;
            // A near-zero normal, whether from the input or a collapsing transform, becomes
            // straight up.
            Normals.Add(tm > 1e-8f ? tn / tm : Vector3.up);
            UVs.Add(uv);
            // The returned index is the one Tri and Quad expect; it is local to this builder.
            return Vertices.Count - 1;
        }

        // _flip inverts winding under a mirroring transform.
        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else { Triangles.Add(b); Triangles.Add(c); }
        }

        /// <summary>
        /// Splits the quad along the a–c diagonal, so the four indices must run around its edge in
        /// order.
        /// </summary>
        public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

        public Mesh ToMesh(string name)
        {
            Mesh mesh = new Mesh { name = name };
            // 16-bit indices reach at most 65535, so larger vertex counts switch to 32-bit
            // indices.
            if (Vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            // The final argument makes Unity recalculate the mesh bounds.
            mesh.SetTriangles(Triangles, 0, true);
            mesh.RecalculateTangents();
            return mesh;
        }

        public void Clear()
        {
            Vertices.Clear(); Normals.Clear(); UVs.Clear(); Triangles.Clear();
        }
    }

    // One builder per material; everything goes through this so a submesh keeps its source's
    // material and emits once.
    internal sealed class PartSet
    {
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _current = Matrix4x4.identity;

        public MeshBuilder this[Material mat]
        {
            get
            {
                // A linear search by reference: two distinct materials with equal names get
                // separate builders, and null gets a builder of its own.
                MeshBuilder b = null;
                for (int i = 0; i < _mats.Count; i++)
                    if (ReferenceEquals(_mats[i], mat)) { b = _builders[i]; break; }
                if (b == null) { b = new MeshBuilder(); _mats.Add(mat); _builders.Add(b); }
                // The base is set on every lookup, so geometry lands in the PartSet's frame at
                // fetch time; a PartSet Push made after fetching has no effect until the builder
                // is fetched again.
                b.SetBase(_current);
                return b;
            }
        }

        public void Push(Matrix4x4 m) { _stack.Push(_current); _current = _current * m; }
        public void Push(Vector3 pos, Quaternion rot) { Push(Matrix4x4.TRS(pos, rot, Vector3.one)); }
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) { Push(Matrix4x4.TRS(pos, rot, scale)); }

        public void Pop() { _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; }

        public void Emit(Transform parent, string name)
        {
            for (int i = 0; i < _builders.Count; i++)
            {
                MeshBuilder b = _builders[i];
                Material m = _mats[i];
                if (b.IsEmpty) continue;
                // The child is named after the part plus the material name without its prefix,
                // e.g. part "Body" with KnotLog_Wood gives "Body_Wood".
                string matName = m != null ? m.name.Replace("KnotLog_", "") : "Mat";
                GameObject go = new GameObject(name + "_" + matName);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh(go.name);
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                // Glass casts no shadows; the test compares against the current Mats.Glass by
                // reference.
                mr.shadowCastingMode = m == Mats.Glass ? ShadowCastingMode.Off : ShadowCastingMode.On;
                mr.receiveShadows = true;
            }
            // Builders are dropped rather than cleared, so meshes already created keep their data
            // and the next assembly starts empty.
            _mats.Clear();
            _builders.Clear();
            _stack.Clear();
            _current = Matrix4x4.identity;
        }
    }
}
