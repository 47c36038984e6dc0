/*
 * Primitive generators for the procedural props: lathes about each axis, cylinders, tori,
 * ellipsoids, discs, boxes, board sectors, extruded outlines and twisted fins, all written into a
 * MeshBuilder, plus the small object helpers (Child, Part, CenterOnBounds) that Props and LogLine
 * use to hang the emitted meshes. Every triangle is wound so that its face points along the
 * outward normal it was made with; triangles that collapse (at a lathe's axis) are left out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KnotLog.Visual
{
    internal static class MeshKit
    {
        /// <summary>Turns a part built about +Y so its axis runs along +X, or along +Z.</summary>
        public static readonly Quaternion AlongX = Quaternion.Euler(0f, 0f, -90f);
        public static readonly Quaternion AlongZ = Quaternion.Euler(90f, 0f, 0f);

        // --- objects --------------------------------------------------------------------

        public static Transform Child(Transform parent, string name) => Child(parent, name, Vector3.zero, Quaternion.identity);

        public static Transform Child(Transform parent, string name, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            return go.transform;
        }

        /// <summary>A child with a mesh and material; viz says whether it casts shadows.</summary>
        public static MeshRenderer Part(Transform parent, string name, Mesh mesh, Material mat, bool viz)
        {
            var go = Child(parent, name).gameObject;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = viz ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return r;
        }

        /// <summary>Moves the root's children so the bounds of all its meshes centre on the root.</summary>
        public static void CenterOnBounds(GameObject root)
        {
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            bool any = false;
            Bounds b = new Bounds();
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Matrix4x4 m = toRoot * mf.transform.localToWorldMatrix;
                foreach (var v in mf.sharedMesh.vertices)
                {
                    Vector3 p = m.MultiplyPoint3x4(v);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            if (!any) return;
            for (int i = 0; i < root.transform.childCount; i++)
                root.transform.GetChild(i).localPosition -= b.center;
        }

        /// <summary>Whole texture tiles around a circle of this radius at the given tiles per metre.</summary>
        public static float Tiles(float radius, float perMetre) => Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * radius * perMetre));

        /// <summary>Direction of a board sector's radius at angle a (radians), hanging down from the apex.</summary>
        public static Vector3 SectorDir(float a) => new Vector3(Mathf.Sin(a), -Mathf.Cos(a), 0f);

        // --- lathes ---------------------------------------------------------------------

        /// <summary>
        /// Turns a (radius, height) profile about Y. The profile runs with the outside on its
        /// right, e.g. from the axis at the bottom outward and up; a repeated point makes a crease.
        /// capEnd closes an open last point to the axis.
        /// </summary>
        public static void Lathe(MeshBuilder mb, IList<Vector2> profile, int segs, float uTile, float vTile, Vector3? origin = null, bool capEnd = false)
        {
            var prof = new List<Vector2>(profile);
            Vector2 last = prof[prof.Count - 1];
            if (capEnd && last.x > 1e-6f) { prof.Add(last); prof.Add(new Vector2(0f, last.y)); }
            if (origin.HasValue) mb.Push(origin.Value, Quaternion.identity);
            Revolve(mb, prof, segs, uTile, vTile, false);
            if (origin.HasValue) mb.Pop();
        }

        public static void LatheX(MeshBuilder mb, Vector3 origin, IList<Vector2> profile, int segs, float uTile, float vTile, bool capEnd = false)
        {
            mb.Push(origin, AlongX);
            Lathe(mb, profile, segs, uTile, vTile, null, capEnd);
            mb.Pop();
        }

        public static void LatheZ(MeshBuilder mb, Vector3 origin, IList<Vector2> profile, int segs, float uTile, float vTile, bool capEnd = false)
        {
            mb.Push(origin, AlongZ);
            Lathe(mb, profile, segs, uTile, vTile, null, capEnd);
            mb.Pop();
        }

        private static void Revolve(MeshBuilder mb, List<Vector2> prof, int segs, float uTile, float vTile, bool flat)
        {
            int n = prof.Count;
            if (n < 2 || segs < 3) return;
            var segN = new Vector2[n - 1];
            var along = new float[n];
            for (int j = 0; j < n - 1; j++)
            {
                Vector2 d = prof[j + 1] - prof[j];
                along[j + 1] = along[j] + d.magnitude;
                segN[j] = d.sqrMagnitude > 0f ? new Vector2(d.y, -d.x).normalized : Vector2.zero;
            }
            float total = Mathf.Max(along[n - 1], 1e-6f);
            // Columns: angle, normal angle, u; flat shading gives each facet its own pair.
            var cols = new List<Vector3>();
            float step = 2f * Mathf.PI / segs;
            for (int k = 0; k < segs; k++)
            {
                if (flat) { cols.Add(new Vector3(k * step, (k + 0.5f) * step, k)); cols.Add(new Vector3((k + 1) * step, (k + 0.5f) * step, k + 1)); }
                else cols.Add(new Vector3(k * step, k * step, k));
            }
            if (!flat) cols.Add(new Vector3(segs * step, 0f, segs));
            var idx = new int[n, cols.Count];
            var pos = new Vector3[n, cols.Count];
            for (int j = 0; j < n; j++)
            {
                Vector2 nn = (j > 0 ? segN[j - 1] : Vector2.zero) + (j < n - 1 ? segN[j] : Vector2.zero);
                nn = nn.normalized;
                for (int c = 0; c < cols.Count; c++)
                {
                    float a = cols[c].x, an = cols[c].y;
                    var p = new Vector3(prof[j].x * Mathf.Cos(a), prof[j].y, prof[j].x * Mathf.Sin(a));
                    var nv = new Vector3(nn.x * Mathf.Cos(an), nn.y, nn.x * Mathf.Sin(an));
                    pos[j, c] = p;
                    idx[j, c] = mb.Add(p, nv, new Vector2(cols[c].z / segs * uTile, along[j] / total * vTile));
                }
            }
            for (int c = 0; c + 1 < cols.Count; c += flat ? 2 : 1)
            {
                float mid = (cols[c].x + cols[c + 1].x) * 0.5f;
                for (int j = 0; j < n - 1; j++)
                {
                    if (segN[j] == Vector2.zero) continue;
                    var outN = new Vector3(segN[j].x * Mathf.Cos(mid), segN[j].y, segN[j].x * Mathf.Sin(mid));
                    Tri(mb, idx[j, c], idx[j + 1, c], idx[j + 1, c + 1], pos[j, c], pos[j + 1, c], pos[j + 1, c + 1], outN);
                    Tri(mb, idx[j, c], idx[j + 1, c + 1], idx[j, c + 1], pos[j, c], pos[j + 1, c + 1], pos[j, c + 1], outN);
                }
            }
        }

        // --- round primitives -----------------------------------------------------------

        public static void Cylinder(MeshBuilder mb, Vector3 a, Vector3 b, float r, int segs, bool caps, float uTile, float vTile)
            => Cylinder(mb, a, b, r, r, segs, caps, caps, uTile, vTile, false);

        public static void Cylinder(MeshBuilder mb, Vector3 a, Vector3 b, float r0, float r1, int segs, bool caps)
            => Cylinder(mb, a, b, r0, r1, segs, caps, caps, 1f, 1f, false);

        /// <summary>A (tapered) tube from a to b; capA/capB close its ends, flat gives faceted sides.</summary>
        public static void Cylinder(MeshBuilder mb, Vector3 a, Vector3 b, float r0, float r1, int segs, bool capA, bool capB, float uTile, float vTile, bool flat)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 1e-7f) return;
            var prof = new List<Vector2>();
            if (capA) { prof.Add(Vector2.zero); prof.Add(new Vector2(r0, 0f)); }
            prof.Add(new Vector2(r0, 0f));
            prof.Add(new Vector2(r1, len));
            if (capB) { prof.Add(new Vector2(r1, len)); prof.Add(new Vector2(0f, len)); }
            mb.Push(a, Quaternion.FromToRotation(Vector3.up, d / len));
            Revolve(mb, prof, segs, uTile, vTile, flat);
            mb.Pop();
        }

        /// <summary>A ring of major radius R and tube radius r about the Y axis of rot.</summary>
        public static void Torus(MeshBuilder mb, Vector3 center, Quaternion rot, float R, float r, int segs, int sides, float uTile, float vTile)
        {
            var prof = new List<Vector2>();
            for (int i = 0; i <= sides; i++)
            {
                float p = i * 2f * Mathf.PI / sides;
                prof.Add(new Vector2(R + r * Mathf.Cos(p), r * Mathf.Sin(p)));
            }
            mb.Push(center, rot);
            Revolve(mb, prof, segs, uTile, vTile, false);
            mb.Pop();
        }

        public static void Ellipsoid(MeshBuilder mb, Vector3 center, Vector3 radii, Quaternion rot, int segs, int rings)
        {
            var prof = new List<Vector2>();
            for (int i = 0; i <= rings; i++)
            {
                float p = -0.5f * Mathf.PI + i * Mathf.PI / rings;
                prof.Add(new Vector2(Mathf.Cos(p), Mathf.Sin(p)));
            }
            prof[0] = new Vector2(0f, -1f);
            prof[rings] = new Vector2(0f, 1f);
            mb.Push(Matrix4x4.TRS(center, rot, radii));
            Revolve(mb, prof, segs, 1f, 1f, false);
            mb.Pop();
        }

        public static void Sphere(MeshBuilder mb, Vector3 center, float r, int segs, int rings)
            => Ellipsoid(mb, center, new Vector3(r, r, r), Quaternion.identity, segs, rings);

        /// <summary>A flat disc facing up; its UVs span uvRadius about (0.5, 0.5), turned by uvAngle degrees.</summary>
        public static void Disc(MeshBuilder mb, Vector3 center, float r, int segs, float uvRadius, float uvAngle)
        {
            int c = mb.Add(center, Vector3.up, new Vector2(0.5f, 0.5f));
            int first = -1, prev = -1;
            Vector3 pPrev = center;
            for (int k = 0; k <= segs; k++)
            {
                float a = k * 2f * Mathf.PI / segs, ua = a + uvAngle * Mathf.Deg2Rad;
                Vector3 p = center + new Vector3(r * Mathf.Cos(a), 0f, r * Mathf.Sin(a));
                int i = k == segs ? first : mb.Add(p, Vector3.up, new Vector2(0.5f + uvRadius * Mathf.Cos(ua), 0.5f + uvRadius * Mathf.Sin(ua)));
                if (k == 0) first = i;
                else Tri(mb, c, prev, i, center, pPrev, p, Vector3.up);
                prev = i;
                pPrev = p;
            }
        }

        // --- flat-faced primitives ------------------------------------------------------

        public static void Box(MeshBuilder mb, Vector3 center, Vector3 size, Quaternion rot, float uvScale)
        {
            mb.Push(center, rot);
            Vector3 h = size * 0.5f;
            for (int axis = 0; axis < 3; axis++)
            {
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 n = Vector3.zero; n[axis] = sign;
                    Vector3 u = Vector3.zero; u[(axis + 1) % 3] = 1f;
                    Vector3 v = Vector3.zero; v[(axis + 2) % 3] = 1f;
                    Vector3 c = Vector3.Scale(n, h), du = Vector3.Scale(u, h), dv = Vector3.Scale(v, h);
                    FlatQuad(mb, c - du - dv, c + du - dv, c + du + dv, c - du + dv, n, uvScale);
                }
            }
            mb.Pop();
        }

        /// <summary>
        /// A board shaped as a ring sector in the XY plane, hanging down from the origin between
        /// angles a0 and a1 (degrees), radii r0 to r1, thickness along Z centred on zero.
        /// </summary>
        public static void Sector(MeshBuilder mb, float r0, float r1, float a0, float a1, float thick, int segs, float uvScale)
        {
            Vector3 fz = new Vector3(0f, 0f, thick * 0.5f);
            float s0 = a0 * Mathf.Deg2Rad, s1 = a1 * Mathf.Deg2Rad;
            for (int k = 0; k < segs; k++)
            {
                float x0 = Mathf.Lerp(s0, s1, k / (float)segs), x1 = Mathf.Lerp(s0, s1, (k + 1) / (float)segs);
                Vector3 d0 = SectorDir(x0), d1 = SectorDir(x1), dm = SectorDir((x0 + x1) * 0.5f);
                Vector3 i0 = d0 * r0, i1 = d1 * r0, o0 = d0 * r1, o1 = d1 * r1;
                FlatQuad(mb, i0 + fz, o0 + fz, o1 + fz, i1 + fz, Vector3.forward, uvScale);
                FlatQuad(mb, i0 - fz, o0 - fz, o1 - fz, i1 - fz, Vector3.back, uvScale);
                FlatQuad(mb, o0 - fz, o1 - fz, o1 + fz, o0 + fz, dm, uvScale);
                if (r0 > 1e-6f) FlatQuad(mb, i0 - fz, i1 - fz, i1 + fz, i0 + fz, -dm, uvScale);
            }
            Vector3 e0 = SectorDir(s0), e1 = SectorDir(s1);
            FlatQuad(mb, e0 * r0 - fz, e0 * r1 - fz, e0 * r1 + fz, e0 * r0 + fz, -new Vector3(Mathf.Cos(s0), Mathf.Sin(s0), 0f), uvScale);
            FlatQuad(mb, e1 * r0 - fz, e1 * r1 - fz, e1 * r1 + fz, e1 * r0 + fz, new Vector3(Mathf.Cos(s1), Mathf.Sin(s1), 0f), uvScale);
        }

        /// <summary>An (x, z) outline, star-shaped about its centroid, extruded upward from y0 by height.</summary>
        public static void ExtrudeXZ(MeshBuilder mb, Vector2[] outline, float y0, float height, float uvScale)
        {
            Vector2 c = Vector2.zero;
            foreach (var p in outline) c += p;
            c /= outline.Length;
            Vector3 cb = new Vector3(c.x, y0, c.y), up = new Vector3(0f, height, 0f);
            for (int i = 0; i < outline.Length; i++)
            {
                Vector2 p = outline[i], q = outline[(i + 1) % outline.Length];
                Vector3 a = new Vector3(p.x, y0, p.y), b = new Vector3(q.x, y0, q.y);
                Vector3 side = new Vector3(q.y - p.y, 0f, p.x - q.x);
                if (Vector3.Dot(side, (a + b) * 0.5f - cb) < 0f) side = -side;
                FlatQuad(mb, a, b, b + up, a + up, side.normalized, uvScale);
                FlatTri(mb, cb, a, b, Vector3.down, uvScale);
                FlatTri(mb, cb + up, a + up, b + up, Vector3.up, uvScale);
            }
        }

        /// <summary>
        /// A twisted blade along Z from z0 to z1, reaching from rIn out to rOut0 tapering to rOut1,
        /// starting at angle a0 (degrees) and turning by twist degrees along its length.
        /// </summary>
        public static void HelicalFin(MeshBuilder mb, float z0, float z1, float rIn, float rOut0, float rOut1, float a0, float twist, float thick, int segs, float uvScale)
        {
            Vector3[] Corners(int s)
            {
                float t = s / (float)segs, a = (a0 + twist * t) * Mathf.Deg2Rad, z = Mathf.Lerp(z0, z1, t);
                Vector3 rad = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f), tan = new Vector3(-rad.y, rad.x, 0f) * (thick * 0.5f);
                Vector3 ci = rad * rIn + new Vector3(0f, 0f, z), co = rad * Mathf.Lerp(rOut0, rOut1, t) + new Vector3(0f, 0f, z);
                return new[] { ci - tan, co - tan, co + tan, ci + tan };
            }
            Vector3[] prev = Corners(0);
            FlatQuad(mb, prev[0], prev[1], prev[2], prev[3], Vector3.back, uvScale);
            for (int s = 1; s <= segs; s++)
            {
                Vector3[] cur = Corners(s);
                Vector3 centre = (prev[0] + prev[1] + prev[2] + prev[3] + cur[0] + cur[1] + cur[2] + cur[3]) * 0.125f;
                for (int e = 0; e < 4; e++)
                {
                    int f = (e + 1) % 4;
                    Vector3 mid = (prev[e] + prev[f] + cur[e] + cur[f]) * 0.25f;
                    FlatQuad(mb, prev[e], prev[f], cur[f], cur[e], mid - centre, uvScale);
                }
                prev = cur;
            }
            FlatQuad(mb, prev[0], prev[1], prev[2], prev[3], Vector3.forward, uvScale);
        }

        // --- faces ----------------------------------------------------------------------

        private static void FlatQuad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, float uvScale)
        {
            FlatTri(mb, a, b, c, n, uvScale);
            FlatTri(mb, a, c, d, n, uvScale);
        }

        private static void FlatTri(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 n, float uvScale)
        {
            Vector3 face = Vector3.Cross(b - a, c - a);
            if (face.sqrMagnitude < 1e-24f) return;
            face = Vector3.Dot(face, n) < 0f ? -face.normalized : face.normalized;
            Vector3 u = Vector3.Cross(face, Mathf.Abs(face.y) < 0.9f ? Vector3.up : Vector3.right).normalized, v = Vector3.Cross(face, u);
            Vector2 Uv(Vector3 p) => new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v)) * uvScale;
            Tri(mb, mb.Add(a, face, Uv(a)), mb.Add(b, face, Uv(b)), mb.Add(c, face, Uv(c)), a, b, c, face);
        }

        /// <summary>
        /// Adds a triangle wound to face along n, judged on the untransformed points (the builder
        /// itself turns the winding under a mirroring transform), unless it has no area.
        /// </summary>
        private static void Tri(MeshBuilder mb, int a, int b, int c, Vector3 pa, Vector3 pb, Vector3 pc, Vector3 n)
        {
            Vector3 face = Vector3.Cross(pb - pa, pc - pa);
            if (face.sqrMagnitude < 1e-24f) return;
            if (Vector3.Dot(face, n) >= 0f) mb.Tri(a, b, c);
            else mb.Tri(a, c, b);
        }
    }
}
