// Stand-in for Unity's 2D colliders (stubs/Unity): only the members this project calls; world shapes answer point, overlap and line queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // One piece of a collider in world space: the points within r of a polyline, plus the inside when it is closed.
    internal struct Shape2D
    {
        public Vector2[] p; public bool closed; public float r;
        public Shape2D(Vector2[] p, bool closed, float r) { this.p = p; this.closed = closed; this.r = r; }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public bool usedByComposite { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public int shapeCount => Shapes().Count;

        // The pieces in the transform's local space (radius in local units).
        internal virtual void LocalShapes(List<Shape2D> into) { }

        internal virtual List<Shape2D> Shapes()
        {
            var list = new List<Shape2D>();
            LocalShapes(list);
            var s = transform.lossyScale;
            float k = Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            for (int i = 0; i < list.Count; i++)
            {
                var w = new Vector2[list[i].p.Length];
                for (int j = 0; j < w.Length; j++) w[j] = transform.TransformPoint(list[i].p[j]);
                list[i] = new Shape2D(w, list[i].closed, list[i].r * k);
            }
            return list;
        }

        internal bool Live { get { var b = attachedRigidbody; return isActiveAndEnabled && !usedByComposite && (b == null || b.simulated); } }

        public Bounds bounds
        {
            get
            {
                var (min, max) = Geo.Box(Shapes());
                if (min.x > max.x) min = max = transform.position;
                return new Bounds(new Vector3((min.x + max.x) / 2f, (min.y + max.y) / 2f, transform.position.z), max - min);
            }
        }

        public bool OverlapPoint(Vector2 point)
        {
            foreach (var sh in Shapes()) if (Geo.Contains(sh, point)) return true;
            return false;
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            Vector2 best = position; float bestD = float.MaxValue;
            foreach (var sh in Shapes())
            {
                if (Geo.Contains(sh, position)) return position;
                var c = Geo.Nearest(sh.p, sh.closed, position);
                float d = Vector2.Distance(c, position) - sh.r;
                if (d < bestD) { bestD = d; best = c + (position - c).normalized * sh.r; }
            }
            return best;
        }

        // Changes with the shape in the collider's own space, not with where the collider is.
        public uint GetShapeHash()
        {
            uint h = 2166136261;
            void Add(float f) { h = (h ^ (uint)Math.Round(f * 1000f)) * 16777619; }
            foreach (var sh in Shapes())
            {
                Add(sh.r); Add(sh.closed ? 1 : 2);
                foreach (var q in sh.p) { Vector2 l = transform.InverseTransformPoint(q); Add(l.x); Add(l.y); }
            }
            var s = transform.lossyScale; Add(s.x); Add(s.y);
            return h;
        }

        // Triangles of the solid pieces: relative to the attached body's pose, else in world space.
        public Mesh CreateMesh(bool useBodyPosition, bool useBodyRotation)
        {
            var body = attachedRigidbody;
            var map = body == null ? Matrix4x4.identity : Matrix4x4.TRS(useBodyPosition ? Vector3.zero : body.transform.position,
                useBodyRotation ? Quaternion.identity : body.transform.rotation, Vector3.one).inverse;
            var verts = new List<Vector3>(); var tris = new List<int>();
            foreach (var sh in Shapes())
            {
                var outline = Geo.Outline(sh);
                if (outline == null) continue;
                int b = verts.Count;
                foreach (var q in outline) verts.Add(map.MultiplyPoint3x4(q));
                foreach (var t in Geo.Triangulate(outline)) tris.Add(b + t);
            }
            var mesh = new Mesh();
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            return mesh;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override void LocalShapes(List<Shape2D> into)
        {
            var h = size / 2f; var o = offset;
            into.Add(new Shape2D(new[] { o + new Vector2(-h.x, -h.y), o + new Vector2(h.x, -h.y), o + h, o + new Vector2(-h.x, h.y) }, true, 0f));
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override void LocalShapes(List<Shape2D> into) => into.Add(new Shape2D(new[] { offset }, false, radius));
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        internal override void LocalShapes(List<Shape2D> into)
        {
            // The long side decides the direction; the short side is the diameter.
            float r = Math.Min(size.x, size.y) / 2f;
            // Unity takes the capsule's orientation from its direction property, which this stub
            // does not have; here the longer side of size decides it, so the default 0.5 by 1
            // capsule stands upright and a wider-than-tall one lies flat.
            var a = size.y >= size.x ? new Vector2(0f, size.y / 2f - r) : new Vector2(size.x / 2f - r, 0f);
            into.Add(new Shape2D(new[] { offset - a, offset + a }, false, r));
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        readonly List<Vector2[]> m_Paths = new List<Vector2[]>();
        public int pathCount
        {
            get => m_Paths.Count;
            set { while (m_Paths.Count < value) m_Paths.Add(new Vector2[0]); if (m_Paths.Count > value) m_Paths.RemoveRange(value, m_Paths.Count - value); }
        }
        public Vector2[] GetPath(int index) => (Vector2[])m_Paths[index].Clone();
        internal override void LocalShapes(List<Shape2D> into)
        {
            foreach (var path in m_Paths)
                if (path.Length > 0) into.Add(new Shape2D(Array.ConvertAll(path, q => q + offset), path.Length > 2, 0f));
        }
    }

    // Takes the shapes of the colliders below it marked usedByComposite (they are not merged, only gathered).
    public class CompositeCollider2D : Collider2D
    {
        /// <summary>
        /// Gathers from child objects through the hierarchy, whereas Unity's composite takes the
        /// colliders attached to its own Rigidbody2D.
        /// </summary>
        internal override List<Shape2D> Shapes()
        {
            var list = new List<Shape2D>();
            foreach (var c in GetComponentsInChildren<Collider2D>())
                if (c != this && c.usedByComposite && c.enabled) list.AddRange(c.Shapes());
            return list;
        }
    }

    internal static class Geo
    {
        public static (Vector2, Vector2) Box(List<Shape2D> shapes)
        {
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = -min;
            foreach (var sh in shapes)
                foreach (var q in sh.p) { min = Vector2.Min(min, q - Vector2.one * sh.r); max = Vector2.Max(max, q + Vector2.one * sh.r); }
            return (min, max);
        }

        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        public static Vector2 OnSegment(Vector2 a, Vector2 b, Vector2 q)
        {
            var d = b - a; float l = d.sqrMagnitude;
            return l < 1e-12f ? a : a + d * Mathf.Clamp01(Vector2.Dot(q - a, d) / l);
        }

        // The edges of a polyline; a single point is one edge of zero length.
        public static IEnumerable<(Vector2, Vector2)> Edges(Vector2[] p, bool closed)
        {
            if (p.Length == 1) yield return (p[0], p[0]);
            for (int i = 0; i + 1 < p.Length; i++) yield return (p[i], p[i + 1]);
            if (closed && p.Length > 2) yield return (p[p.Length - 1], p[0]);
        }

        public static Vector2 Nearest(Vector2[] p, bool closed, Vector2 q)
        {
            Vector2 best = p[0]; float bd = float.MaxValue;
            foreach (var (a, b) in Edges(p, closed)) { var c = OnSegment(a, b, q); float d = (c - q).sqrMagnitude; if (d < bd) { bd = d; best = c; } }
            return best;
        }

        public static bool InPolygon(Vector2[] p, Vector2 q)
        {
            bool inside = false;
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                if ((p[i].y > q.y) != (p[j].y > q.y) && q.x < (p[j].x - p[i].x) * (q.y - p[i].y) / (p[j].y - p[i].y) + p[i].x) inside = !inside;
            return inside;
        }

        public static bool Contains(Shape2D s, Vector2 q) =>
            (s.closed && InPolygon(s.p, q)) || Vector2.Distance(Nearest(s.p, s.closed, q), q) <= s.r + 1e-6f;

        // Where a segment a→b crosses c→d, as the fraction along a→b, or -1.
        public static float Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            Vector2 r = b - a, s = d - c; float den = Cross(r, s);
            if (Math.Abs(den) < 1e-12f) return -1f;
            float t = Cross(c - a, s) / den, u = Cross(c - a, r) / den;
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f ? t : -1f;
        }

        static float SegmentDistance(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            if (Cross(a, b, c, d) >= 0f) return 0f;
            return Math.Min(Math.Min(Vector2.Distance(OnSegment(c, d, a), a), Vector2.Distance(OnSegment(c, d, b), b)),
                Math.Min(Vector2.Distance(OnSegment(a, b, c), c), Vector2.Distance(OnSegment(a, b, d), d)));
        }

        public static bool Touch(Shape2D a, Shape2D b)
        {
            if ((a.closed && InPolygon(a.p, b.p[0])) || (b.closed && InPolygon(b.p, a.p[0]))) return true;
            foreach (var (p, q) in Edges(a.p, a.closed))
                foreach (var (c, d) in Edges(b.p, b.closed))
                    if (SegmentDistance(p, q, c, d) <= a.r + b.r) return true;
            return false;
        }

        // The shortest move that takes a out of b, both convex, by separating axes: the edges' normals and, for the
        // round parts, the ways from b's points to the nearest of a; zero when they do not overlap.
        public static Vector2 Push(Shape2D a, Shape2D b)
        {
            // Unity splits a concave polygon into convex pieces, but here each PolygonCollider2D
            // path stays one piece, so the push found from its edge normals can differ from the
            // one Unity would apply.
            var axes = new List<Vector2>();
            foreach (var s in new[] { a, b })
                foreach (var (p, q) in Edges(s.p, s.closed)) axes.Add(new Vector2(p.y - q.y, q.x - p.x).normalized);
            foreach (var q in b.p) axes.Add((Nearest(a.p, a.closed, q) - q).normalized);
            Vector2 best = Vector2.zero; float depth = float.MaxValue;
            foreach (var n in axes)
            {
                if (n == Vector2.zero) continue;
                var (alo, ahi) = Span(a, n); var (blo, bhi) = Span(b, n);
                float up = bhi - alo, down = ahi - blo;
                if (up <= 0f || down <= 0f) return Vector2.zero;
                if (up < depth) { depth = up; best = n * up; }
                if (down < depth) { depth = down; best = -n * down; }
            }
            return best;
        }

        static (float, float) Span(Shape2D s, Vector2 n)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var q in s.p) { float d = Vector2.Dot(q, n); lo = Math.Min(lo, d - s.r); hi = Math.Max(hi, d + s.r); }
            return (lo, hi);
        }

        static float CircleEntry(Vector2 a, Vector2 d, Vector2 c, float r)
        {
            var f = a - c; float A = Vector2.Dot(d, d), B = 2f * Vector2.Dot(f, d), C = Vector2.Dot(f, f) - r * r;
            float disc = B * B - 4f * A * C;
            if (A < 1e-12f || disc < 0f) return -1f;
            float t = (-B - (float)Math.Sqrt(disc)) / (2f * A);
            return t >= 0f && t <= 1f ? t : -1f;
        }

        // The fraction along a→b where the segment first enters the shape, or -1.
        public static float Entry(Shape2D s, Vector2 a, Vector2 b)
        {
            if (Contains(s, a)) return 0f;
            float best = 2f;
            void Take(float t) { if (t >= 0f && t < best) best = t; }
            foreach (var (p, q) in Edges(s.p, s.closed))
            {
                if (s.r <= 0f) { Take(Cross(a, b, p, q)); continue; }
                Take(CircleEntry(a, b - a, p, s.r));
                var n = (q - p).normalized; n = new Vector2(-n.y, n.x) * s.r;
                if (n.sqrMagnitude > 0f) { Take(Cross(a, b, p + n, q + n)); Take(Cross(a, b, p - n, q - n)); }
            }
            return best <= 1f ? best : -1f;
        }

        // The solid piece as one polygon, or null when it has no area.
        public static Vector2[] Outline(Shape2D s)
        {
            if (s.r <= 0f) return s.closed && s.p.Length > 2 ? s.p : null;
            if (s.p.Length > 2) return null;
            var a = s.p[0]; var b = s.p[s.p.Length - 1];
            float turn = (float)Math.Atan2(b.y - a.y, b.x - a.x);
            var list = new List<Vector2>();
            for (int i = 0; i <= 16; i++)
            {
                float t = turn + Mathf.PI / 2f + Mathf.PI * i / 16f;
                list.Add(a + new Vector2((float)Math.Cos(t), (float)Math.Sin(t)) * s.r);
            }
            for (int i = 0; i <= 16; i++)
            {
                float t = turn - Mathf.PI / 2f + Mathf.PI * i / 16f;
                list.Add(b + new Vector2((float)Math.Cos(t), (float)Math.Sin(t)) * s.r);
            }
            return list.ToArray();
        }

        // Ear clipping of a simple polygon, either winding.
        public static List<int> Triangulate(Vector2[] p)
        {
            var tris = new List<int>(); var idx = new List<int>();
            float area = 0f;
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++) area += Cross(p[j], p[i]);
            for (int i = 0; i < p.Length; i++) idx.Add(area >= 0f ? i : p.Length - 1 - i);
            for (int guard = 0; idx.Count > 3 && guard < p.Length * p.Length; guard++)
            {
                int n = idx.Count; bool cut = false;
                for (int i = 0; i < n && !cut; i++)
                {
                    int a = idx[(i + n - 1) % n], b = idx[i], c = idx[(i + 1) % n];
                    if (Cross(p[b] - p[a], p[c] - p[b]) <= 0f) continue;
                    bool ear = true;
                    foreach (int k in idx)
                        if (k != a && k != b && k != c && Cross(p[b] - p[a], p[k] - p[a]) >= 0f && Cross(p[c] - p[b], p[k] - p[b]) >= 0f && Cross(p[a] - p[c], p[k] - p[c]) >= 0f) { ear = false; break; }
                    if (!ear) continue;
                    tris.Add(a); tris.Add(b); tris.Add(c); idx.RemoveAt(i); cut = true;
                }
                if (!cut) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); idx.RemoveAt(1); }
            }
            if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); }
            return tris;
        }
    }
}
